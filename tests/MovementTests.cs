/*
 * Drives the running program through the harness to check head tracking and the tests that need a
 * moving head. Each test starts a session with chosen parameters. It feeds keys, clicks, tracker
 * counts and head sweeps as operator commands and steps frames in real time. Between commands it
 * waits, with time limits, for panels, states or the pause on an optotype. Results are then read
 * from the stored raw trials, from the computed result tuples, and from the result tables by their
 * cell names.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static Harness;

/// <summary>Jobs 3, 6, 7, 8, 9 and 14: the head's trackers, and the tests that go on only when the head moves.</summary>
public class MovementTests
{
    [Fact]
    public void Job3_HeadCalibrationThenAnglesAndSpeedFollowTheHead()
    {
        Start(new { skip_tutorials_mode = true });
        Do("key R");
        Assert.True(Shown("head_calibration_panel"));
        // After 1.5 s the fill is near one half and calibration is not yet done; it must finish
        // within another 2.5 s.
        Wait(1.5);
        Assert.InRange(Find("head_calibration_target").GetComponent<UnityEngine.UI.Image>().fillAmount, 0.4f, 0.6f);
        Assert.False(HeadMovements.Instance.calibrationDone);
        Until(() => HeadMovements.Instance.calibrationDone, 2.5, "the head calibration");
        Step();
        Assert.False(Shown("head_calibration_panel"));

        // The 170–190 °/s window holds 2π × 30 / 1 ≈ 188 °/s, the same rule that gives the 63 °/s
        // of the "30 3" sweep further down.
        Do("head Y 30 1");
        // One second lets the sweep get going, then 1.2 s of sampling keeps the largest angle and
        // speed seen.
        Wait(1);
        float angle = 0, speed = 0;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < 1.2)
        {
            Step();
            angle = Math.Max(angle, Math.Abs(HeadMovements.Instance.GetHeadAngle(ProtocolManager.MovementType.Y)));
            speed = Math.Max(speed, Math.Abs(HeadMovements.Instance.GetAngluarVelocity(ProtocolManager.MovementType.Y)));
        }
        Console.WriteLine($"angle {angle} speed {speed}");
        Assert.InRange(angle, 29, 30.5f);
        Assert.InRange(speed, 170, 190);
        // Only Y moves, so X stays within a degree.
        Assert.InRange(Math.Abs(HeadMovements.Instance.GetHeadAngle(ProtocolManager.MovementType.X)), 0, 1);

        Do("trackers 1");
        Assert.True(Shown("trackers_popup"));
        // One tracker is seen of the two expected.
        Assert.Contains("1/2", TextOf("trackers_popup_label"));
        Do("trackers 2 1300");
        Assert.False(Shown("trackers_popup"));
        Assert.True(Shown("low_distance_popup"));
        // The threshold for the low-distance popup lies between 1450 and 1500: 1300 and 1450 show
        // it, 1500 hides it.
        Do("trackers 2 1450");
        Assert.True(Shown("low_distance_popup"));
        Do("trackers 2 1500");
        Assert.False(Shown("low_distance_popup"));
    }

    /// <summary>Waits for the optotype's pause after a head crossing, then answers it.</summary>
    private static void Answer(string key)
    {
        // Allows up to 8 s for the head to cross and the optotype's pause to begin, so the key
        // lands on a shown optotype.
        Until(() => ProtocolManager.Instance._state == ProtocolManager.State.Paused, 8, "an optotype on a head crossing");
        Do("key " + key);
    }

    /// <summary>
    /// Looks up a computed result by key; First throws if no tuple has that key.
    /// </summary>
    private static float Result(string key) => Convert.ToSingle(Solvira.PatientManager.GPv3.GetResultTuples().First(p => p.Key == key).Value);

    [Fact]
    public void Job6_GstRaisesAndLowersTheTargetVelocityPerDirection()
    {
        Start(new { skip_tutorials_mode = true, enable_sva = false, enable_ptt = false, enable_dva = false, gst_movement = 2 });
        Steps(2);
        Do("key Space");
        // The head stays still: after the 5 s lead-in and 10 s of training, the low-speed popup offers to reduce.
        Until(() => Shown("low_speed_popup"), 20, "the low-speed popup");
        Assert.Equal(ProtocolManager.State.Playing, ProtocolManager.Instance._state);
        // Reducing sets the left-side target velocity to 10.
        Do("click low_speed_reduce_button");
        Assert.False(Shown("low_speed_popup"));
        Assert.Equal(10, ProtocolManager.Instance.gst_targetVelocity_0);

        Do("head Y 30 1");
        var training = System.Diagnostics.Stopwatch.StartNew();
        // The stopwatch starts with the sweep, so its elapsed time bounds how long validation
        // took.
        Until(() => TrainingManager.Instance.IsTrainingValid(), 6, "a valid training");
        // Past the lead-in, the training is valid after three seconds at the target velocity.
        Assert.True(training.Elapsed.TotalSeconds >= 2.9, "valid after " + training.Elapsed.TotalSeconds + " s");
        // After a success at 10, the left target is 90 and the right one 50.
        Answer("Return");
        Assert.Equal(90, ProtocolManager.Instance.gst_targetVelocity_0);
        Assert.Equal(50, ProtocolManager.Instance.gst_targetVelocity_1);
        // Four failures step the left target down through 90, 70, 50 and 30, then hand over to the
        // right side.
        foreach (string key in new[] { "Backspace", "Backspace", "Backspace", "Backspace" }) Answer(key);
        Assert.Equal(ProtocolManager.Direction.Right, ProtocolManager.Instance.gst_direction);
        // One failure on the right drops its target from 50 to 10, where the last three failures
        // stay.
        Answer("Backspace");
        Assert.Equal(10, ProtocolManager.Instance.gst_targetVelocity_1);
        foreach (string key in new[] { "Backspace", "Backspace", "Backspace" }) Answer(key);
        Steps(3);

        var raw = Variables.values.gst.rawResults;
        // Joins the trials into one string: the five left trials, a bar, then the four right ones.
        Assert.Equal("10,90,70,50,30|50,10,10,10", string.Join(",", raw.Take(5).Select(r => r.targetVelocity)) + "|" + string.Join(",", raw.Skip(5).Select(r => r.targetVelocity)));
        Assert.All(raw.Take(5), r => Assert.Equal((int)ProtocolManager.Direction.Left, r.direction));
        // The optotype shows only when the head crosses the centre the tested way: leftwards negative, rightwards positive.
        Assert.All(raw, r => Assert.True(r.direction == (int)ProtocolManager.Direction.Left ? r.achievedVelocity < -150 : r.achievedVelocity > 150));
        // Only the left side reached a speed, so its velocity is the first trial's achieved speed,
        // the right one is 0 and the horizontal symmetry is -1.
        Assert.Equal(Math.Abs(raw[0].achievedVelocity), Result("gst_leftVelocity"), 3);
        Assert.Equal(0f, Result("gst_rightVelocity"));
        Assert.Equal(-1f, Result("gst_horizontalSymmetry"), 4);
        Assert.Equal(0f, Result("gst_verticalSymmetry"));
        // text_0_0 holds the side label; a green cell is a reached speed and a red X a failed
        // trial.
        Assert.Equal("Left", TextOf("table_0", "text_0_0"));
        Assert.Equal("<color=#00A000>" + Math.Abs(Mathf.RoundToInt(raw[0].achievedVelocity)) + "</color>", TextOf("table_0", "text_1_1"));
        Assert.Equal("<color=#880000>X</color>", TextOf("table_1", "text_1_5"));
        // After the last trial the program quits on its own within 3 s.
        Until(() => PlayerLoop.Quitted, 3, "the quit after the last test");
    }

    /// <summary>Starts the only test and waits out the head calibration with the head still.</summary>
    private static void StartAndCalibrate()
    {
        // Two frames pass before Space launches the test; the head stays still so its calibration
        // completes.
        Steps(2);
        Do("key Space");
        Until(() => HeadMovements.Instance.calibrationDone, 5, "the head calibration");
    }

    [Fact]
    public void Job7_DvaTargetFillingHoldSweepAndAcuities()
    {
        Start(new { skip_tutorials_mode = true, enable_sva = false, enable_ptt = false, enable_gst = false, dva_movement = 2 });
        StartAndCalibrate();
        // A slow sweep (about 63 °/s) fills the reticle but stays under the direction's 85 °/s: "faster".
        Do("head Y 30 3");
        float fill = 0;
        var faster = Find("dva_faster_text").GetComponent<UnityEngine.UI.Text>();
        // Keeps the highest reticle fill until the faster text appears, so the check shows the
        // fill was full by then.
        Until(() => { fill = Math.Max(fill, Find("dva_reticle_filling").GetComponent<UnityEngine.UI.Image>().fillAmount); return faster.enabled; }, 8, "the faster text");
        Assert.Equal(1f, fill);
        Assert.Equal(ProtocolManager.State.Playing, ProtocolManager.Instance._state);

        // A 60° swing over 1.6 s peaks near 2π × 60 / 1.6 ≈ 236 °/s, above the 85 °/s, so the
        // optotype comes and the faster text goes.
        Do("head Y 60 1.6");
        Answer("Return");
        Assert.False(faster.enabled);
        // The success at 0.0 moves the left target one step, to -0.1.
        Assert.Equal(-0.1f, ProtocolManager.Instance.dva_targetVisualAcuity_0, 4);
        // Left side: a failure at -0.1, a success at 0.0, a failure, then the third success at
        // 0.0.
        foreach (string key in new[] { "Backspace", "Return", "Backspace", "Return" }) Answer(key);
        Assert.Equal(ProtocolManager.Direction.Right, ProtocolManager.Instance.dva_direction);
        // Each failure on the right moves its target 0.1 up.
        foreach (string key in new[] { "Backspace", "Backspace", "Backspace", "Backspace" }) Answer(key);
        Steps(3);

        var raw = Variables.values.dva.rawResults;
        // Three successes at one acuity end the left side; four failures in the last five end the right one.
        Assert.Equal("0.0,-0.1,0.0,-0.1,0.0|0.0,0.1,0.2,0.3", string.Join(",", raw.Take(5).Select(r => r.visualAcuity.ToString("0.0"))) + "|" + string.Join(",", raw.Skip(5).Select(r => r.visualAcuity.ToString("0.0"))));
        Assert.Equal("True,False,True,False,True|False,False,False,False", string.Join(",", raw.Take(5).Select(r => r.result)) + "|" + string.Join(",", raw.Skip(5).Select(r => r.result)));
        // Both sides settle at 0.0 with an equal loss of 0.3, so the horizontal loss symmetry is
        // 0.
        Assert.Equal(0f, Result("dva_leftVisualAcuity"), 4);
        Assert.Equal(0f, Result("dva_rightVisualAcuity"), 4);
        Assert.Equal(0.3f, Result("dva_leftLoss"), 4);
        Assert.Equal(0.3f, Result("dva_rightLoss"), 4);
        Assert.Equal(0f, Result("dva_horizontalLossSymmetry"), 3);
        Assert.Equal("Left", TextOf("table_0", "text_0_0"));
        // Rows step by 0.1 logMAR with row 11 at 0.0, so -0.1 is row 12 and 0.3 is row 11 - 3 = 8.
        // Columns count trials from 1, so left trial 2 is text_2_12 and right trial 4 is text_4_8.
        Assert.Equal("0.0 logMAR", TextOf("table_0", "text_0_11"));
        Assert.Equal("<color=#00A000>OK</color>", TextOf("table_0", "text_1_11"));
        Assert.Equal("<color=#880000>X</color>", TextOf("table_0", "text_2_12"));
        Assert.Equal("Right", TextOf("table_1", "text_0_0"));
        Assert.Equal("<color=#880000>X</color>", TextOf("table_1", "text_4_8"));
        Assert.Equal("<color=#880000>X</color>", TextOf("table_1", "text_1_11"));
        Until(() => PlayerLoop.Quitted, 3, "the quit after the last test");
    }

    [Fact]
    public void Job8_DvaTrainingModeUsesTheGstTrainingWithDvaVelocities()
    {
        // With dva_forceDisplayCenter the horizontal training shows instead of the starting
        // reticle.
        Start(new { skip_tutorials_mode = true, enable_sva = false, enable_ptt = false, enable_gst = false, dva_movement = 2, dva_forceDisplayCenter = true });
        StartAndCalibrate();
        Steps(2);
        Assert.True(Shown("horizontal_training"));
        Assert.False(Shown("dva_starting_reticle"));
        // About 63 °/s through the 5 s lead-in and beyond: under the 85 °/s DVA velocity, so no optotype.
        Do("head Y 30 3");
        Wait(7);
        Assert.Equal(ProtocolManager.State.Playing, ProtocolManager.Instance._state);
        // The faster sweep reaches the 85 °/s. The single trial is stored with that target
        // velocity, acuity 0 and the left direction, and its success moves the target acuity to
        // -0.1.
        Do("head Y 30 1");
        Answer("Return");
        var trial = Variables.values.dva.rawResults.Single();
        Assert.Equal(85, trial.targetVelocity);
        Assert.Equal(0f, trial.visualAcuity);
        Assert.Equal((int)ProtocolManager.Direction.Left, trial.direction);
        Assert.Equal(-0.1f, ProtocolManager.Instance.dva_targetVisualAcuity, 4);
    }

    [Fact]
    public void Job14_SingleTrackerTakesTheDistanceFromTheSession()
    {
        // With one tracker the distance comes from distanceToScreen: 0.8 reads back as 800.
        Start(new { skip_tutorials_mode = true, distanceToScreen = 0.8 });
        Do("trackers 1");
        Steps(2);
        Assert.False(Shown("trackers_popup"));
        Assert.Equal(800f, OptotypeManager.GetDistanceBetweenTrackers());
        Assert.True(Find("trackers_popup_single_text").activeSelf);
        Assert.False(Find("trackers_popup_multiple_text").activeSelf);
        // The single-tracker text replaces the multiple one, and the tracker model is hidden.
        Assert.False(Find("tracker_model").GetComponent<MeshRenderer>().enabled);

        Do("key R");
        // Calibration runs from the R key here too, with one tracker.
        Until(() => HeadMovements.Instance.calibrationDone, 4, "the head calibration");
        Do("head Y 30 1");
        float angle = 0;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < 1.2)
        {
            Step();
            angle = Math.Max(angle, Math.Abs(HeadMovements.Instance.GetHeadAngle(ProtocolManager.MovementType.Y)));
        }
        Assert.InRange(angle, 29, 30.5f);

        // Losing the only tracker brings the popup back, now counting against one.
        Do("trackers 0");
        Assert.True(Shown("trackers_popup"));
        Assert.Contains("0/1", TextOf("trackers_popup_label"));
    }

    [Fact]
    public void Job9_AutomaticModeHandsEachResultToTheNextTests()
    {
        // In automatic mode with DVA disabled, each finished test writes results that the later
        // tests start from.
        Start(new { skip_tutorials_mode = true, automatic_mode = true, enable_dva = false, gst_movement = 2, sva_visualAcuity = 0.6, ptt_visualProcessingTime = 300 });
        StartAndCalibrate();
        foreach (string key in new[] { "Return", "Backspace", "Return", "Backspace", "Return" })
        {
            // Each answer waits up to 3 s for the E optotype with the test playing.
            Until(() => Shown("optotype_e") && ProtocolManager.Instance._state == ProtocolManager.State.Playing, 3, "the optotype");
            Do("key " + key);
        }
        Until(() => Shown("end_menu"), 3, "the end menu");
        // The SVA run's first trial is at 0.3, and its outcome sets the acuity of the next three
        // tests to 0.5.
        Assert.Equal(0.3f, Variables.values.sva.rawResults[0].visualAcuity, 4);
        Assert.Equal(0.5f, Variables.ptt_visualAcuity, 4);
        Assert.Equal(0.5f, Variables.gst_visualAcuity, 4);
        Assert.Equal(0.5f, Variables.dva_visualAcuity, 4);

        // Two presses of Space start the next test, PTT, which is answered on head crossings.
        Do("key Space");
        Do("key Space");
        foreach (string key in new[] { "Backspace", "Return", "Backspace", "Return", "Backspace", "Return" }) Answer(key);
        Until(() => Shown("end_menu"), 3, "the end menu");
        // PTT starts at 150, and its outcome sets the processing time of GST and DVA to 200.
        Assert.Equal(150, Variables.values.ptt.rawResults[0].visualProcessingTime);
        Assert.Equal(200, Variables.gst_visualProcessingTime);
        Assert.Equal(200, Variables.dva_visualProcessingTime);

        Do("key Space");
        Do("key Space");
        Do("head Y 30 1");
        // GST gets one success, then eight failures, before the program quits.
        foreach (string key in new[] { "Return", "Backspace", "Backspace", "Backspace", "Backspace", "Backspace", "Backspace", "Backspace", "Backspace" }) Answer(key);
        Until(() => PlayerLoop.Quitted, 5, "the quit after the last test");
        // GST's left velocity is kept signed, below -150 for the leftward crossing; DVA's
        // velocities come out 150 left and 10 right and up.
        Assert.True(Variables.values.gst.leftVelocity < -150);
        Assert.Equal(150f, Variables.dva_leftVelocity);
        Assert.Equal(10f, Variables.dva_rightVelocity);
        Assert.Equal(10f, Variables.dva_upVelocity);
    }
}
