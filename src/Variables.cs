/*
 * Holds the settings and results for four tests, named SVA, PTT, GST and DVA, in a persistent
 * singleton. Static properties read and write named parameters through PatientManager.GPv3,
 * passing a fallback value on each read. Values groups each test's summary numbers with its list
 * of per-trial raw results. GST and DVA each reduce their trials for a pair of directions through
 * ComputeRawData. When PatientManager.Communication raises OnInitialization, Awake's listener
 * builds a fresh Values from stored parameters, or from fixed numbers in automatic mode, and
 * writes starting results.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Solvira;
using PatientManager = Solvira.PatientManager;
using UnityEngine;

/// <summary>
/// The static values property reaches the instance through
/// PersistentSingleton&lt;Variables&gt;.Instance, so the instance fields are shared by every static
/// caller.
/// </summary>
public class Variables : PersistentSingleton<Variables>
{
    /// <summary>
    /// Each nested test class pairs its summary fields with a rawResults list that is created empty
    /// at construction, so trials can be added without a null check.
    /// </summary>
    [Serializable]
    public class Values
    {
        [Serializable]
        public class SVA
        {
            /// <summary>
            /// One SVA trial. IsSucess just returns result.
            /// </summary>
            [Serializable]
            public class RawResult
            {
                public bool result;
                public int rotation;
                public float visualAcuity;
                public float distanceToScreen;
                public bool IsSucess()
                {
                    return result;
                }
                public override string ToString()
                {
                    // For example, result true, visualAcuity 0.3 and rotation 90 give "{True, 0.3
                    // logMAR, 90°}", using the current culture's number format.
                    return "{" + result.ToString() + ", " + visualAcuity.ToString() + " logMAR, " + rotation.ToString() + "°}";
                }
            }
            /// <summary>
            /// Seeded in Awake: 0.3 in automatic mode, otherwise the sva_visualAcuity parameter
            /// with 0.3 as the fallback.
            /// </summary>
            public float visualAcuity;
            public List<RawResult> rawResults = new List<RawResult>();
        }

        [Serializable]
        public class PTT
        {
            [Serializable]
            public class RawResult
            {
                public bool result;
                public int rotation;
                public float visualAcuity;
                public float distanceToScreen;
                /// <summary>
                /// Starts at 150 for each trial until it is assigned.
                /// </summary>
                public int visualProcessingTime = 150;
                public bool IsSucess()
                {
                    return result;
                }
                public override string ToString()
                {
                    // For example, "{False, 150 ms, 0.2 logMAR, 180°}".
                    return "{" + result.ToString() + ", " + visualProcessingTime.ToString() + " ms, " + visualAcuity.ToString() + " logMAR, " + rotation.ToString() + "°}";
                }
            }
            /// <summary>
            /// Seeded in Awake from ptt_visualProcessingTime, or 150 in automatic mode.
            /// </summary>
            public int visualProcessingTime;
            public List<RawResult> rawResults = new List<RawResult>();
        }

        [Serializable]
        public class GST
        {
            [Serializable]
            public class RawResult
            {
                public bool result;
                public float visualAcuity;
                public int targetVelocity;
                public float achievedVelocity;
                public int rotation;
                /// <summary>
                /// Holds a ProtocolManager.Direction cast to int. ComputeRawData matches it against
                /// (int)dirA and (int)dirB, so both must use the same enum numbering.
                /// </summary>
                public int direction;
                public float distanceToScreen;
                public bool IsSuccess()
                {
                    return result;
                }
                public override string ToString()
                {
                    return "{" + result.ToString() + ", " + targetVelocity.ToString() + " °/s, " + achievedVelocity.ToString() + " °/s}";
                }
            }

            /// <summary>
            /// The four direction velocities and the two tilt velocities are set in Awake: 0 in
            /// automatic mode, otherwise the matching gst_ parameter with 0 as the fallback.
            /// </summary>
            public float upVelocity;
            public float downVelocity;
            public float leftVelocity;
            public float rightVelocity;

            public float leftTiltVelocity;
            public float rightTiltVelocity;
            public List<RawResult> rawResults = new List<RawResult>();

            /// <summary>
            /// Uses only successful trials for dirA and dirB. For each direction it returns the
            /// average of the three largest-magnitude achievedVelocity values, then the share of
            /// that direction's trials that succeeded. The tuple order is (dirA average, dirA
            /// share, dirB average, dirB share).
            /// </summary>
            public (float, float, float, float) ComputeRawData(ProtocolManager.Direction dirA, ProtocolManager.Direction dirB)
            {
                List<RawResult> upLostListAscending = this.rawResults.FindAll(x => x.direction == (int)dirA && x.result);
                // The comparator compares y to x, so the largest absolute velocity comes first.
                upLostListAscending.Sort((x, y) => Mathf.Abs(y.achievedVelocity).CompareTo(Mathf.Abs(x.achievedVelocity)));
                List<RawResult> downLostListAscending = this.rawResults.FindAll(x => x.direction == (int)dirB && x.result);
                downLostListAscending.Sort((x, y) => Mathf.Abs(y.achievedVelocity).CompareTo(Mathf.Abs(x.achievedVelocity)));

                // The average uses signed values. For example, successes of -60, 40, 80 and 20
                // sort to 80, -60, 40, 20, and the top three average to (80 - 60 + 40) / 3 = 20.
                // With fewer than three successes, all of them are averaged. With none, the result
                // is 0.
                float upLost = upLostListAscending.Count > 0 ? upLostListAscending.GetRange(0, Mathf.Min(3, upLostListAscending.Count)).Select(x => x.achievedVelocity).Average() : 0;
                // For example, 4 successes out of 6 dirA trials give 0.667. The zero guard comes
                // first, and any success means the denominator is at least 1, so the division
                // never becomes 0/0.
                float upLossSymmetry = upLostListAscending.Count == 0 ? 0 : (float)upLostListAscending.Count / this.rawResults.FindAll(x => x.direction == (int)dirA).Count;
                float downLost = downLostListAscending.Count == 0 ? 0 : downLostListAscending.GetRange(0, Mathf.Min(3, downLostListAscending.Count)).Select(x => x.achievedVelocity).Average();
                float downLossSymmetry = downLostListAscending.Count == 0 ? 0 : (float)downLostListAscending.Count / this.rawResults.FindAll(x => x.direction == (int)dirB).Count;

                return (upLost, upLossSymmetry, downLost, downLossSymmetry);
            }
        }

        [Serializable]
        public class DVA
        {
            [Serializable]
            public class RawResult
            {
                public bool result;
                public float visualAcuity;
                public int targetVelocity;
                public int rotation;
                public int direction;
                public float distanceToScreen;
                public bool IsSuccess()
                {
                    return result;
                }
                public override string ToString()
                {
                    return "{" + result.ToString() + ", direction: " + direction.ToString() + ", " + targetVelocity.ToString() + " °/s, " + visualAcuity.ToString() + " logMAR}";
                }
            }
            /// <summary>
            /// The 100 defaults only last until Awake's listener replaces the whole DVA object,
            /// which sets each of these fields to 0 or to its dva_ parameter.
            /// </summary>
            public float leftVisualAcuity = 100f;
            public float rightVisualAcuity = 100f;
            public float downVisualAcuity = 100f;
            public float upVisualAcuity = 100f;
            public float leftTiltVisualAcuity = 100f;
            public float rightTiltVisualAcuity = 100f;
            public List<RawResult> rawResults = new List<RawResult>();
            /// <summary>
            /// Returns the smallest visualAcuity among successful trials for dirA and for dirB, or
            /// 0 for a direction with no successes. The second and fourth slots are always -1, so
            /// this tuple carries no symmetry figures, unlike GST's.
            /// </summary>
            public (float, float, float, float) ComputeRawData(ProtocolManager.Direction dirA, ProtocolManager.Direction dirB)
            {
                List<RawResult> upLostListAscending = this.rawResults.FindAll(x => x.direction == (int)dirA && x.result);
                upLostListAscending.Sort((x, y) => Mathf.Abs(y.visualAcuity).CompareTo(Mathf.Abs(x.visualAcuity)));
                List<RawResult> downLostListAscending = this.rawResults.FindAll(x => x.direction == (int)dirB && x.result);
                downLostListAscending.Sort((x, y) => Mathf.Abs(y.visualAcuity).CompareTo(Mathf.Abs(x.visualAcuity)));

                // For example, successes at 0.4, 0.2 and 0.3 give 0.2.
                float leftVa = upLostListAscending.Count != 0 ? Mathf.Min(upLostListAscending.Select(x => x.visualAcuity).ToArray()) : 0;
                float rightVa = downLostListAscending.Count == 0 ? 0 : Mathf.Min(downLostListAscending.Select(x => x.visualAcuity).ToArray());

                return (leftVa, -1, rightVa, -1);
            }

        }

        public SVA sva;
        public PTT ptt;
        public GST gst;
        public DVA dva;
    }

    /// <summary>
    /// The backing field behind the static values property. Awake's listener replaces it wholesale,
    /// so any references taken before initialization point to the old object.
    /// </summary>
    public Values _values;

    /// <summary>
    /// Unlike the properties below, these are plain static fields and are not read from or written
    /// to GPv3 parameters.
    /// </summary>
    public static float calibratedPixelSize = 300;
    public static float calibratedMillimetersSize = 84;
    /// <summary>
    /// Read-only. It is evaluated on every access, so it follows the current value of the
    /// dual_screen_mode parameter.
    /// </summary>
    public static bool dualScreen { get { return (PatientManager.GPv3.TryGetParameter<bool>("dual_screen_mode", false)); } }
    public static bool automaticTest { get { return (PatientManager.GPv3.TryGetParameter<bool>("automatic_mode", false)); } }
    /// <summary>
    /// Stored as an int, so the getter casts the int back to the enum, with 0 as the fallback.
    /// </summary>
    public static OptotypeManager.OptotypeType optotypeChoice { get { return (OptotypeManager.OptotypeType)PatientManager.GPv3.TryGetParameter<int>("optotype_choice", 0); } set { PatientManager.GPv3.TrySetParameter<int>("optotype_choice", (int)value); } }
    /// <summary>
    /// Gives static access to the singleton's _values. The setter replaces the whole object rather
    /// than individual fields.
    /// </summary>
    public static Values values
    {
        get { return PersistentSingleton<Variables>.Instance._values; }
        set { PersistentSingleton<Variables>.Instance._values = value; }
    }

    //sva
    public static bool enable_sva { get { return (PatientManager.GPv3.TryGetParameter<bool>("enable_sva", true)); } set { PatientManager.GPv3.TrySetParameter<bool>("enable_sva", value); } }
    
    //ptt
    public static bool enable_ptt { get { return (PatientManager.GPv3.TryGetParameter<bool>("enable_ptt", true)); } set { PatientManager.GPv3.TrySetParameter<bool>("enable_ptt", value); } }
    /// <summary>
    /// Each of these properties wraps one GPv3 parameter whose key matches the property name. Reads
    /// pass a fallback value, and writes go straight through TrySetParameter.
    /// </summary>
    public static float ptt_visualAcuity { 
        get { return (PatientManager.GPv3.TryGetParameter<float>("ptt_visualAcuity", 0)); }
        set { PatientManager.GPv3.TrySetParameter<float>("ptt_visualAcuity", value); }
    }

    //gst
    public static bool enable_gst { get { return (PatientManager.GPv3.TryGetParameter<bool>("enable_gst", true)); } set { PatientManager.GPv3.TrySetParameter<bool>("enable_gst", value); } }
    /// <summary>
    /// The key keeps the property's own spelling, so the stored parameter must use
    /// "gst_intialVelocity". The fallback is 50, and the increment below falls back to 20.
    /// </summary>
    public static int gst_intialVelocity
    {
        get { return (PatientManager.GPv3.TryGetParameter<int>("gst_intialVelocity", 50)); }
        set { PatientManager.GPv3.TrySetParameter<int>("gst_intialVelocity", value); }
    }
    public static int gst_velocityIncrement
    {
        get { return (PatientManager.GPv3.TryGetParameter<int>("gst_velocityIncrement", 20)); }
        set { PatientManager.GPv3.TrySetParameter<int>("gst_velocityIncrement", value); }
    }
    /// <summary>
    /// Stored under "gst_movement" rather than the property name. The int is cast to MovementType,
    /// with 4 as the fallback.
    /// </summary>
    public static ProtocolManager.MovementType gst_intialMovement
    {
        get { return (ProtocolManager.MovementType)PatientManager.GPv3.TryGetParameter<int>("gst_movement", 4); }
        set { PatientManager.GPv3.TrySetParameter<int>("gst_movement", (int)value); }
    }
    public static float gst_visualAcuity
    {
        get { return (PatientManager.GPv3.TryGetParameter<float>("gst_visualAcuity", 0)); }
        set { PatientManager.GPv3.TrySetParameter<float>("gst_visualAcuity", value); }
    }
    public static int gst_visualProcessingTime
    {
        get { return (PatientManager.GPv3.TryGetParameter<int>("gst_visualProcessingTime", 150)); }
        set { PatientManager.GPv3.TrySetParameter<int>("gst_visualProcessingTime", value); }
    }

    //dva
    public static bool enable_dva { get { return (PatientManager.GPv3.TryGetParameter<bool>("enable_dva", true)); } set { PatientManager.GPv3.TrySetParameter<bool>("enable_dva", value); } }
    /// <summary>
    /// Stored under "dva_movement" and cast from int, with 4 as the fallback, just like the GST
    /// movement.
    /// </summary>
    public static ProtocolManager.MovementType dva_intialMovement
    {
        get { return (ProtocolManager.MovementType)PatientManager.GPv3.TryGetParameter<int>("dva_movement", 4); }
        set { PatientManager.GPv3.TrySetParameter<int>("dva_movement", (int)value); }
    }
    public static float dva_visualAcuity
    {
        get { return (PatientManager.GPv3.TryGetParameter<float>("dva_visualAcuity", 0)); }
        set { PatientManager.GPv3.TrySetParameter<float>("dva_visualAcuity", value); }
    }
    public static int dva_visualProcessingTime
    {
        get { return (PatientManager.GPv3.TryGetParameter<int>("dva_visualProcessingTime", 150)); }
        set { PatientManager.GPv3.TrySetParameter<int>("dva_visualProcessingTime", value); }
    }
    public static bool dva_forceDisplayCenter
    {
        get { return (PatientManager.GPv3.TryGetParameter<bool>("dva_forceDisplayCenter", false)); }
        set { PatientManager.GPv3.TrySetParameter<bool>("dva_forceDisplayCenter", value); }
    }

    //PERFORMANCE
    public static bool highPerformances
    {
        // The key is "highPerformances", and the fallback is false.
        get { return (PatientManager.GPv3.TryGetParameter<bool>("highPerformances", false)); }
        set { PatientManager.GPv3.TrySetParameter<bool>("highPerformances", value); }
    }

    /// <summary>
    /// Each of these six velocity parameters falls back to 85. They are separate from the velocity
    /// fields inside Values.GST.
    /// </summary>
    public static float dva_leftVelocity
    {
        get { return (PatientManager.GPv3.TryGetParameter<float>("dva_leftVelocity", 85)); }
        set { PatientManager.GPv3.TrySetParameter<float>("dva_leftVelocity", value); }
    }
    public static float dva_rightVelocity
    {
        get { return (PatientManager.GPv3.TryGetParameter<float>("dva_rightVelocity", 85)); }
        set { PatientManager.GPv3.TrySetParameter<float>("dva_rightVelocity", value); }
    }
    public static float dva_leftTiltVelocity
    {
        get { return (PatientManager.GPv3.TryGetParameter<float>("dva_leftTiltVelocity", 85)); }
        set { PatientManager.GPv3.TrySetParameter<float>("dva_leftTiltVelocity", value); }
    }
    public static float dva_rightTiltVelocity
    {
        get { return (PatientManager.GPv3.TryGetParameter<float>("dva_rightTiltVelocity", 85)); }
        set { PatientManager.GPv3.TrySetParameter<float>("dva_rightTiltVelocity", value); }
    }
    public static float dva_upVelocity
    {
        get { return (PatientManager.GPv3.TryGetParameter<float>("dva_upVelocity", 85)); }
        set { PatientManager.GPv3.TrySetParameter<float>("dva_upVelocity", value); }
    }
    public static float dva_downVelocity
    {
        get { return (PatientManager.GPv3.TryGetParameter<float>("dva_downVelocity", 85)); }
        set { PatientManager.GPv3.TrySetParameter<float>("dva_downVelocity", value); }
    }

    //global
    public static bool enable_tilts { get { return (PatientManager.GPv3.TryGetParameter<bool>("enable_tilts", false)); } set { PatientManager.GPv3.TrySetParameter<bool>("enable_tilts", value); } }
    /// <summary>
    /// Falls back to -1 when read. Each trial also records its own distanceToScreen in its
    /// RawResult.
    /// </summary>
    public static float distanceToScreen
    {
        get { return (PatientManager.GPv3.TryGetParameter<float>("distanceToScreen", -1)); }
        set { PatientManager.GPv3.TrySetParameter<float>("distanceToScreen", value); }
    }
    /// <summary>
    /// An instance field that defaults to true, unlike the static settings above.
    /// </summary>
    public bool saveResults = true;

    /// <summary>
    /// Calls base.Awake before subscribing, so the base class's own setup runs first.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        // The Values object is built only when OnInitialization fires. Until then, the static
        // values property still returns whatever _values held before.
        PatientManager.Communication.OnInitialization.AddListener(() =>
        {
            Debug.Log("[Variables] GPv3 intialized");
            // In automatic mode every stored parameter is ignored: SVA gets 0.3, PTT gets 150, and
            // each GST velocity and DVA acuity is 0. Otherwise each field reads its parameter, and
            // the GST and DVA fallbacks are 0.
            values = new Values()
            {
                sva = new Values.SVA()
                {
                    visualAcuity = automaticTest ? .3f : PatientManager.GPv3.TryGetParameter<float>("sva_visualAcuity", .3f)
                },
                ptt = new Values.PTT()
                {
                    visualProcessingTime = automaticTest ? 150 : PatientManager.GPv3.TryGetParameter<int>("ptt_visualProcessingTime", 150)
                },
                gst =new Values.GST()
                {
                    leftVelocity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("gst_leftVelocity", 0f),
                    rightVelocity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("gst_rightVelocity", 0f),
                    downVelocity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("gst_downVelocity", 0f),
                    upVelocity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("gst_upVelocity", 0f),
                    leftTiltVelocity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("gst_leftTiltVelocity", 0f),
                    rightTiltVelocity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("gst_rightTiltVelocity", 0f)
                },
                dva = new Values.DVA()
                {
                    leftVisualAcuity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("dva_leftVisualAcuity", 0f),
                    rightVisualAcuity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("dva_rightVisualAcuity", 0f),
                    downVisualAcuity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("dva_downVisualAcuity", 0f),
                    upVisualAcuity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("dva_upVisualAcuity", 0f),
                    leftTiltVisualAcuity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("dva_leftTiltVisualAcuity", 0f),
                    rightTiltVisualAcuity = automaticTest?0f : PatientManager.GPv3.TryGetParameter<float>("dva_rightTiltVisualAcuity", 0f),
                }
            };
            // Writes starting results before any test runs. Each dva_ loss result starts at -100.
            PatientManager.GPv3.TrySetResult("dva_upLoss", -100f);
            PatientManager.GPv3.TrySetResult("dva_downLoss", -100f);
            PatientManager.GPv3.TrySetResult("dva_leftLoss", -100f);
            PatientManager.GPv3.TrySetResult("dva_rightLoss", -100f);
            PatientManager.GPv3.TrySetResult("dva_leftTiltLoss", -100f);
            PatientManager.GPv3.TrySetResult("dva_rightTiltLoss", -100f);
            // The three symmetry results start at 0.
            PatientManager.GPv3.TrySetResult("dva_verticalLossSymmetry", 0f);
            PatientManager.GPv3.TrySetResult("dva_horizontalLossSymmetry", 0f);
            PatientManager.GPv3.TrySetResult("dva_tiltLossSymmetry", 0f);
        });
    }
}
