/*
 * Holds the per-test measurements in three nested serializable containers: one with a static size
 * and minimum duration, and two with a value for each Side, holding sizes and maximum velocities.
 * The PPT, DVA and GST properties create a container on first access when its field is null, so
 * callers can read through them without null checks. Average builds a new TestData from a list by
 * averaging, field by field, only the six values the constructor accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Solvira;

[Serializable]
public class TestData
{
    #region Subclasses
    /// <summary>
    /// Angular side used to orientate a test.
    /// </summary>
    public enum Side
    {
        Left,
        Right,
        Top,
        Bottom,
        LTilt,
        RTilt
    }

    /// <summary>
    /// Test data relative to PPT.
    /// </summary>
    [Serializable]
    public class PPT_Data
    {
        public float static_size;
        public float min_duration;
    }

    /// <summary>
    /// Test data relative to DVA.
    /// </summary>
    [Serializable]
    public class DVA_Data
    {
        public float dynamic_size_left;
        public float dynamic_size_right;
        public float dynamic_size_top;
        public float dynamic_size_bottom;
        public float dynamic_size_lTilt;
        public float dynamic_size_rTilt;

        /// <summary>
        /// Get the size of the test for a certain side.
        /// </summary>
        public float Get(Side side)
        {
            switch (side)
            {
                case Side.Left:
                    return dynamic_size_left;
                case Side.Right:
                    return dynamic_size_right;
                case Side.Top:
                    return dynamic_size_top;
                case Side.Bottom:
                    return dynamic_size_bottom;
                case Side.LTilt:
                    return dynamic_size_lTilt;
                case Side.RTilt:
                    return dynamic_size_rTilt;
            }

            // Reached only for a Side value outside the six named members, for example an integer
            // cast to Side. Callers get -1 instead of an exception.
            return -1;
        }

        /// <summary>
        /// Sets the size of the test for a certain side.
        /// </summary>
        public void Set(Side side, float value)
        {
            // A Side value outside the six named members matches no case, so the call changes
            // nothing and reports no error.
            switch (side)
            {
                case Side.Left:
                    dynamic_size_left = value;
                    break;
                case Side.Right:
                    dynamic_size_right = value;
                    break;
                case Side.Top:
                    dynamic_size_top = value;
                    break;
                case Side.Bottom:
                    dynamic_size_bottom = value;
                    break;
                case Side.LTilt:
                    dynamic_size_lTilt = value;
                    break;
                case Side.RTilt:
                    dynamic_size_rTilt = value;
                    break;
            }
        }
    }

    /// <summary>
    /// Test data relative to GST.
    /// </summary>
    [Serializable]
    public class GST_Data
    {
        public float max_velocity_left;
        public float max_velocity_right;
        public float max_velocity_top;
        public float max_velocity_bottom;
        public float max_velocity_lTilt;
        public float max_velocity_rTilt;

        /// <summary>
        /// Get the max velocity of the test for a certain side.
        /// </summary>
        public float Get(Side side)
        {
            switch (side)
            {
                case Side.Left:
                    return max_velocity_left;
                case Side.Right:
                    return max_velocity_right;
                case Side.Top:
                    return max_velocity_top;
                case Side.Bottom:
                    return max_velocity_bottom;
                case Side.LTilt:
                    return max_velocity_lTilt;
                case Side.RTilt:
                    return max_velocity_rTilt;
            }

            // Same -1 sentinel as the size lookup, returned only for an unnamed Side value.
            return -1;
        }

        /// <summary>
        /// Sets the max velocity of the test for a certain side.
        /// </summary>
        public void Set(Side side, float value)
        {
            switch (side)
            {
                case Side.Left:
                    max_velocity_left = value;
                    break;
                case Side.Right:
                    max_velocity_right = value;
                    break;
                case Side.Top:
                    max_velocity_top = value;
                    break;
                case Side.Bottom:
                    max_velocity_bottom = value;
                    break;
                case Side.LTilt:
                    max_velocity_lTilt = value;
                    break;
                case Side.RTilt:
                    max_velocity_rTilt = value;
                    break;
            }
        }
    }
    #endregion

    #region Properties
    /// <summary>
    /// These public fields are what gets serialized and may be null. Read through the properties
    /// below unless null is acceptable.
    /// </summary>
    public PPT_Data _ppt;
    public DVA_Data _dva;
    public GST_Data _gst;

    public PPT_Data PPT
    {
        get
        {
            // Lazy creation means the first read of PPT on an instance with a null field also
            // writes a new container into the field.
            if (_ppt == null)
                _ppt = new PPT_Data();
            return _ppt;
        }
    }

    public DVA_Data DVA
    {
        get
        {
            if (_dva == null)
                _dva = new DVA_Data();
            return _dva;
        }
    }

    public GST_Data GST
    {
        get
        {
            if (_gst == null)
                _gst = new GST_Data();
            return _gst;
        }
    }

    #endregion

    /// <summary>
    /// Only the left and right sides are filled here. Top, bottom and both tilt values in the new
    /// DVA and GST containers keep the float default of 0.
    /// </summary>
    public TestData(float static_size, float min_duration,
        float dynamic_size_left, float dynamic_size_right,
        float max_velocity_left, float max_velocity_right)
    {
        _ppt = new PPT_Data { static_size = static_size, min_duration = min_duration };
        _dva = new DVA_Data { dynamic_size_left = dynamic_size_left, dynamic_size_right = dynamic_size_right };
        _gst = new GST_Data { max_velocity_left = max_velocity_left, max_velocity_right = max_velocity_right };
    }

    public float GetEasyStaticSize()
    {
        // Adds a fixed 0.2 to the stored size, so a static_size of 0.5 yields 0.7.
        return PPT.static_size + 0.2f; // 2/10e, being an easy test
    }

    /// <summary>
    /// Every element is read through the properties, so an element with a null container gets one
    /// created and contributes 0. Top, bottom and tilt values are not averaged and come out as 0.
    /// An empty list gives NaN for every field through the 0/0 float division below.
    /// </summary>
    public static TestData Average(List<TestData> list)
    {
        float p_ppt = Average(list.Select(x => x.PPT.static_size).ToList());
        float d_ppt = Average(list.Select(x => x.PPT.min_duration).ToList());
        float left_dva = Average(list.Select(x => x.DVA.dynamic_size_left).ToList());
        float right_dva = Average(list.Select(x => x.DVA.dynamic_size_right).ToList());
        float left_gst = Average(list.Select(x => x.GST.max_velocity_left).ToList());
        float right_gst = Average(list.Select(x => x.GST.max_velocity_right).ToList());

        return new TestData(p_ppt, d_ppt, left_dva, right_dva, left_gst, right_gst);
    }

    private static float Average(List<float> list)
    {
        // Plain arithmetic mean: for [0.4, 0.6] the sum is 1.0 and the count is 2, giving 0.5.
        float sum = 0;
        foreach (var item in list)
            sum += item;
        return sum / list.Count;
    }
}
