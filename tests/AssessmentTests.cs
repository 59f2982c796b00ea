/*
 * Runs whole assessments through the Harness helpers and checks the outcome at each step. Start
 * begins a run with a set of named options, Steps runs frames, Do presses keys or clicks and types
 * into named objects, and Until waits on a condition within a limit and names what it waits for.
 * Each Start begins again, so one test can try several option sets in turn. The checks read
 * ProtocolManager's test list and state, the values in Variables, the texts of named objects,
 * files in Folder and the messages SentMessages returns. StartFirstTest and AnswerSva hold the
 * shared waits, so a key is only sent once the screen it answers is up.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Harness;

/// <summary>Jobs 1, 2, 4, 5 and 10: an assessment from the first key to the results sent.</summary>
public class AssessmentTests
{
    /// <summary>
    /// Lists the tests in order: SVA and PTT by name alone, every other test with its movement
    /// after a space, so the default list reads SVA,PTT,GST Y,GST X,DVA Y,DVA X.
    /// </summary>
    private static string TestList() => string.Join(",", ProtocolManager.Instance._testList.Select(t => t.test == ProtocolManager.TestType.SVA || t.test == ProtocolManager.TestType.PTT ? t.test.ToString() : t.test + " " + t.movement));

    [Fact]
    public void Job1_TestListAndStartMenuFollowTheSession()
    {
        // With only the tutorials skipped, all six tests run, so the start menu counts 1/6 and
        // opens on SVA.
        Start(new { skip_tutorials_mode = true });
        Steps(2);
        Assert.Equal("SVA,PTT,GST Y,GST X,DVA Y,DVA X", TestList());
        Assert.StartsWith("1/6 - <b>Static visual acuity</b>", TextOf("start_menu_title"));
        Assert.Equal(Solvira.PatientManager.GPv3.GetTranslation("sva_instructions"), TextOf("start_menu_content"));
        Do("key Return");
        Steps(2);
        Assert.Equal(ProtocolManager.State.Playing, ProtocolManager.Instance._state);

        // The list is checked straight after Start, with no frame run: gst_movement 2 keeps only
        // GST Y, dva_movement 1 keeps only DVA X, and enable_ptt false drops PTT.
        Start(new { skip_tutorials_mode = true, gst_movement = 2, dva_movement = 1, enable_ptt = false });
        Assert.Equal("SVA,GST Y,DVA X", TestList());
        // enable_tilts adds a Z movement to both GST and DVA, and enable_sva false drops SVA,
        // which gives seven tests that open on PTT, hence 1/7.
        Start(new { skip_tutorials_mode = true, enable_tilts = true, enable_sva = false });
        Assert.Equal("PTT,GST Y,GST X,GST Z,DVA Y,DVA X,DVA Z", TestList());
        Steps(2);
        Assert.StartsWith("1/7 - <b>Visual processing time</b>", TextOf("start_menu_title"));
        // Clicking start_button has the same effect as Return.
        Do("click start_button");
        Steps(2);
        Assert.Equal(ProtocolManager.State.Playing, ProtocolManager.Instance._state);
    }

    [Fact]
    public void Job2_OptotypeSizeCalibrationSavesTheSizeAndLetsTheTestsGoOn()
    {
        // With calibrated: false the calibration panel comes up first.
        Start(new { skip_tutorials_mode = true }, calibrated: false);
        Steps(2);
        Assert.True(Shown("optotype_calibration_panel"));
        Assert.Equal(Solvira.PatientManager.GPv3.GetTranslation("calibrate"), TextOf("calibrate_button_label"));
        // Space, which starts the test in StartFirstTest, does nothing while the panel is up: the
        // state stays ReadyToStart.
        Do("key Space");
        Steps(2);
        Assert.Equal(ProtocolManager.State.ReadyToStart, ProtocolManager.Instance._state);

        // A size of 10 is refused: the field is emptied, the panel stays and no calibration.txt is
        // written.
        Do("type calibration_input 10");
        Do("click calibrate_button");
        Assert.Equal("", Find("calibration_input").GetComponent<UnityEngine.UI.InputField>().text);
        Assert.True(Shown("optotype_calibration_panel"));
        Assert.False(File.Exists(Path.Combine(Folder, "calibration.txt")));

        // 85 is taken: the panel closes, the file holds the text as typed, and the test goes on to
        // Playing without another key.
        Do("type calibration_input 85");
        Do("click calibrate_button");
        Assert.False(Shown("optotype_calibration_panel"));
        Assert.Equal("85", File.ReadAllText(Path.Combine(Folder, "calibration.txt")));
        Steps(2);
        Assert.Equal(ProtocolManager.State.Playing, ProtocolManager.Instance._state);

        // After Restart the stored 85 is read back into Variables and the panel stays hidden.
        Restart();
        Steps(2);
        Assert.Equal(85f, Variables.calibratedMillimetersSize);
        Assert.False(Shown("optotype_calibration_panel"));
    }

    /// <summary>Starts the first test and waits out the head calibration.</summary>
    private static void StartFirstTest()
    {
        // Two frames bring up the start menu before Space starts the test.
        Steps(2);
        Do("key Space");
        Until(() => HeadMovements.Instance.calibrationDone, 5, "head calibration");
    }

    private static void AnswerSva(string key)
    {
        // The state is Paused right after each answer (checked in Job4), so waiting for Playing as
        // well as the E keeps each key for the next trial.
        Until(() => Shown("optotype_e") && ProtocolManager.Instance._state == ProtocolManager.State.Playing, 3, "the optotype");
        Do("key " + key);
    }

    [Fact]
    public void Job4_SvaMovesTheLevelAndEndsAtThreeSuccesses()
    {
        Start(new { skip_tutorials_mode = true, enable_ptt = false, enable_gst = false, enable_dva = false });
        StartFirstTest();
        Until(() => Shown("optotype_e"), 3, "the optotype");
        // The calibrated 90 mm square is 300 px; the trackers stand 1600 mm apart; a 16 px border on each side.
        Assert.Equal(Conversions.LogMarToPixels(0.3f, 1600, 300, 90) + 32, Find("optotype_frame").GetComponent<RectTransform>().sizeDelta.x, 1);
        // Return counts as a success: the level starts at 0.3, a success lowers it by 0.1 to 0.2,
        // and the state turns Paused at once.
        AnswerSva("Return");
        Assert.Equal(0.2f, Variables.values.sva.visualAcuity, 4);
        Assert.Equal(ProtocolManager.State.Paused, ProtocolManager.Instance._state);
        // Backspace counts as a failure and raises the level back to 0.3.
        AnswerSva("Backspace");
        Assert.Equal(0.3f, Variables.values.sva.visualAcuity, 4);
        string[] arrows = { "RightArrow", "UpArrow", "LeftArrow", "DownArrow" };
        // The arrow that matches the E's rotation is a success; rotation / 90 picks it, so 0 gives
        // RightArrow, 90 UpArrow, 180 LeftArrow and 270 DownArrow.
        AnswerSva(arrows[ProtocolManager.Instance.GetCurrentRotation() / 90]);
        Assert.Equal(0.2f, Variables.values.sva.visualAcuity, 4);
        // A counts as a failure (0.2 back to 0.3) and C as a success; C is the third success and
        // the third at 0.3, which ends SVA with 0.3 as the result.
        AnswerSva("A");
        AnswerSva("C");
        Steps(3);

        Assert.Equal("True,False,True,False,True", string.Join(",", Variables.values.sva.rawResults.Select(r => r.result)));
        var results = Solvira.PatientManager.GPv3.GetResultTuples().ToDictionary(p => p.Key, p => p.Value);
        Assert.Equal(0.3f, (float)results["sva_visualAcuity"], 4);
        // The result tuples hand out the raw list itself, not a copy.
        Assert.Same(Variables.values.sva.rawResults, results["sva_rawData"]);
        // Cells are named text_<trial>_<row>, with level labels in trial 0 and 0.3 on row 8, 0.2
        // on row 9: trial 1 passed at 0.3, trial 2 failed at 0.2, and row 9 of trial 1 stays
        // empty.
        Assert.Equal("0.3 logMAR", TextOf("text_0_8"));
        Assert.Equal("<color=#00A000>OK</color>", TextOf("text_1_8"));
        Assert.Equal("<color=#880000>X</color>", TextOf("text_2_9"));
        Assert.Equal("<color=#00A000>OK</color>", TextOf("text_5_8"));
        Assert.Equal("", TextOf("text_1_9"));
        // Once SVA, the only test, ends, the run quits by itself.
        Until(() => PlayerLoop.Quitted, 3, "the quit after the last test");

        // From -0.2 the steps down and back up leave -0.2 with float drift; its three successes still end SVA.
        Start(new { skip_tutorials_mode = true, enable_ptt = false, enable_gst = false, enable_dva = false, sva_visualAcuity = -0.2 });
        StartFirstTest();
        foreach (string key in new[] { "Return", "Backspace", "Return", "Backspace", "Return" }) AnswerSva(key);
        Until(() => PlayerLoop.Quitted, 3, "the quit after three successes at -0.2");
        Assert.Equal(-0.2f, Variables.values.sva.visualAcuity, 4);
    }

    [Fact]
    public void Job5_PttStepsThroughTheProcessingTimes()
    {
        Start(new { skip_tutorials_mode = true, enable_sva = false, enable_gst = false, enable_dva = false });
        StartFirstTest();
        Until(() => Shown("optotype_e"), 3, "the optotype");
        // The first Return is a success at 150 ms, which lowers the time by 50 to 100.
        Do("key Return");
        Until(() => ProtocolManager.Instance._state == ProtocolManager.State.Paused, 2, "the pause");
        Steps(2);
        Assert.Equal(100, Variables.values.ptt.visualProcessingTime);
        for (int i = 0; i < 4; i++)
        {
            // Each answer goes in while the state is Paused; even turns fail with Backspace and
            // odd ones pass with Return, so the trials run 100, 150, 100, 150, and the fifth, the
            // third success at 150, ends PTT.
            Until(() => ProtocolManager.Instance._state == ProtocolManager.State.Paused, 4, "the pause");
            Do(i % 2 == 0 ? "key Backspace" : "key Return");
        }
        Steps(3);
        Assert.Equal("True,False,True,False,True", string.Join(",", Variables.values.ptt.rawResults.Select(r => r.result)));
        Assert.Equal("150,100,150,100,150", string.Join(",", Variables.values.ptt.rawResults.Select(r => r.visualProcessingTime)));
        var results = Solvira.PatientManager.GPv3.GetResultTuples().ToDictionary(p => p.Key, p => p.Value);
        Assert.Equal(150, (int)results["ptt_visualProcessingTime"]);
        // The grid works as in SVA, with 150 on row 7 and 100 on row 8.
        Assert.Equal("150ms", TextOf("text_0_7"));
        Assert.Equal("<color=#00A000>OK</color>", TextOf("text_1_7"));
        Assert.Equal("<color=#880000>X</color>", TextOf("text_2_8"));
        Until(() => PlayerLoop.Quitted, 3, "the quit after the last test");

        // A letter answered while it shows counts once: the next pause waits for its own answer.
        Start(new { skip_tutorials_mode = true, enable_sva = false, enable_gst = false, enable_dva = false, optotype_choice = 2 });
        StartFirstTest();
        Until(() => Shown("optotype_alpha"), 3, "the letter");
        // optotype_choice 2 shows a letter instead of the E, and Return goes in while it is still
        // up.
        Do("key Return");
        Until(() => Variables.values.ptt.rawResults.Count == 1, 2, "the buffered answer");
        Until(() => ProtocolManager.Instance._state == ProtocolManager.State.Paused, 4, "the second pause");
        Steps(3);
        Assert.Single(Variables.values.ptt.rawResults);
        Assert.Equal(ProtocolManager.State.Paused, ProtocolManager.Instance._state);
    }

    [Fact]
    public void Job10_QuittingSendsParametersResultsThenSessionRequest()
    {
        // Three straight successes from -0.3 end SVA with -0.3 as its result, and the run quits.
        Start(new { skip_tutorials_mode = true, enable_ptt = false, enable_gst = false, enable_dva = false, sva_visualAcuity = -0.3 });
        StartFirstTest();
        for (int i = 0; i < 3; i++) AnswerSva("Return");
        Until(() => PlayerLoop.Quitted, 3, "the quit");
        var sent = SentMessages();
        // Quitting sends three messages in this order, each named by its action: the parameters,
        // then the results, then the session request.
        Assert.Equal("parameter@update,result@update,action@session.generate", string.Join(",", sent.Select(m => (string)m["action"])));
        Assert.Contains(sent[0]["data"].AsArray(), p => (string)p["Key"] == "enable_sva");
        // The result data is a list of Key/Value pairs, and sva_rawData holds one entry per answer
        // with its own visualAcuity.
        var result = sent[1]["data"].AsArray().ToDictionary(p => (string)p["Key"], p => p["Value"]);
        Assert.Equal(-0.3f, (float)result["sva_visualAcuity"], 4);
        Assert.Equal(3, result["sva_rawData"].AsArray().Count);
        Assert.Equal(-0.3f, (float)result["sva_rawData"][0]["visualAcuity"], 4);
    }

    [Fact]
    public void Job10_ExitConfirmationAndQuittingBeforeAnyResult()
    {
        Start(new { skip_tutorials_mode = true });
        Steps(2);
        // Escape opens the exit confirmation; No closes it and the run goes on.
        Do("key Escape");
        Assert.True(Shown("exit_confirmation"));
        Do("click exit_no_button");
        Assert.False(Shown("exit_confirmation"));
        Do("key Escape");
        // Yes quits within two frames, and with no result yet nothing is sent.
        Do("click exit_yes_button");
        Steps(2);
        Assert.True(PlayerLoop.Quitted);
        Assert.Empty(SentMessages());
    }

    [Fact]
    public void PreviousSessionResultsAreReadUnderTheirOwnNames()
    {
        // Options named after result fields are loaded into Variables by Start alone; a field that
        // is not given, here dva_rightVisualAcuity, stays 0.
        Start(new { gst_upVelocity = 42, gst_downVelocity = 24, dva_upVisualAcuity = 0.2, dva_leftVisualAcuity = 0.5 });
        Assert.Equal(42f, Variables.values.gst.upVelocity);
        Assert.Equal(24f, Variables.values.gst.downVelocity);
        Assert.Equal(0.2f, Variables.values.dva.upVisualAcuity, 4);
        Assert.Equal(0.5f, Variables.values.dva.leftVisualAcuity, 4);
        Assert.Equal(0f, Variables.values.dva.rightVisualAcuity);
    }

    [Fact]
    public void Job19_EditorAidsRemoveTheLastTestAndDrawTheCalibrationNodesForward()
    {
        Start(new { skip_tutorials_mode = true });
        // RemoveTestInList drops the last test, DVA X.
        ProtocolManager.Instance.RemoveTestInList();
        Assert.Equal("SVA,PTT,GST Y,GST X,DVA Y", TestList());
        // Key R runs the head calibration.
        Do("key R");
        Until(() => HeadMovements.Instance.calibrationDone, 4, "the head calibration");
        Transform node = Solvira.Device.Tracker.TrackerManager.GetTracker(0).Find("calibration");
        // The editor calls it on the selected node.
        typeof(ForwardDrawer).GetMethod("OnDrawGizmosSelected", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(node.GetComponent<ForwardDrawer>(), null);
        // Single checks that exactly one gizmo line was drawn: blue, from the node to 10 units
        // along its forward.
        var line = Gizmos.lines.Single();
        Assert.Equal(Color.blue, line.color);
        Assert.Equal(node.position, line.from);
        Assert.Equal(node.position + node.forward * 10, line.to);
        // The node faces the screen tracker, 1.6 m away along the floor.
        Assert.Equal(1f, node.forward.z, 3);
    }
}
