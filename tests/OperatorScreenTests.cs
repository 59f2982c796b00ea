/*
 * Checks the operator's screens through the harness: tutorial pages and their step subtitles, the
 * summary shown on B, the dual-screen split between operator and patient displays, the shortcut
 * slides and the hover tooltips. Each test starts a session with chosen parameters, drives it with
 * keys, clicks and hovers, and reads panels, texts and canvases by object name. Expected texts are
 * built with the same translation lookup the program uses.
 */
using System.Linq;
using Solvira.PatientManager;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Harness;

/// <summary>Jobs 11, 12, 13, 15 and 16: the operator's screens.</summary>
public class OperatorScreenTests
{
    /// <summary>
    /// Builds a subtitle such as "Step 2/6 - " followed by the translation of step_installation.
    /// </summary>
    private static string Subtitle(int step, int count, string name) =>
        "Step " + step + "/" + count + " - " + GPv3.GetTranslation("step_" + name);

    [Fact]
    public void Job11_TutorialStepsForwardAndBackThenClosesBeforeTheTestStarts()
    {
        // Without skip mode, the SVA tutorial opens on its own at step 2 of 6.
        Start();
        Steps(2);
        Assert.True(Shown("sva_tutorial"));
        Assert.Equal(Subtitle(2, 6, "installation"), TextOf("sva_tutorial_subtitle"));
        Do("key Space");
        Assert.Equal(Subtitle(3, 6, "recenter"), TextOf("sva_tutorial_subtitle"));
        Assert.Equal(ProtocolManager.State.Instructions, ProtocolManager.Instance._state);
        // The key and the button each go back one step, from 3 to 1.
        Do("key LeftArrow");
        Do("click sva_tutorial_previous");
        Assert.Equal(Subtitle(1, 6, "calibration"), TextOf("sva_tutorial_subtitle"));
        Assert.True(Shown("sva_tutorial_screen_calibration"));
        // On the first step the previous button cannot be clicked.
        Assert.False(Find("sva_tutorial_previous").GetComponent<Button>().interactable);
        // The button, the arrow key and Return each go forward one step, from 1 to 4.
        Do("click sva_tutorial_next");
        Do("key RightArrow");
        Do("key Return");
        Assert.Equal(Subtitle(4, 6, "optotype"), TextOf("sva_tutorial_subtitle"));
        Assert.True(Shown("sva_tutorial_optotype_frame"));
        Assert.True(Shown("sva_tutorial_instruction_optotype"));
        Assert.False(Shown("sva_tutorial_instruction_recenter"));
        // Two more steps reach the last one, with its finish label.
        Do("key Return");
        Do("key Return");
        Assert.True(Shown("sva_tutorial_finish_label"));
        // Space closes the tutorial without starting the test; the next Space moves to
        // ReadyToStart.
        Do("key Space");
        Assert.False(Shown("sva_tutorial"));
        Assert.Equal(ProtocolManager.State.Instructions, ProtocolManager.Instance._state);
        Do("key Space");
        Assert.Equal(ProtocolManager.State.ReadyToStart, ProtocolManager.Instance._state);
        Do("click tutorial_button");
        Assert.True(Shown("sva_tutorial"));
    }

    [Fact]
    public void TutorialsStayClosedInSkipModeButTheButtonOpensThem()
    {
        // Skip mode keeps the tutorial closed at start.
        Start(new { skip_tutorials_mode = true });
        Steps(2);
        Assert.False(Shown("sva_tutorial"));
        Do("click tutorial_button");
        Assert.True(Shown("sva_tutorial"));
    }

    [Theory]
    [InlineData(false, 9, "targetfilling_1", "dva_tutorial_step_7")]
    [InlineData(true, 10, "target", "dva_tutorial_step_4")]
    public void DvaTutorialStepsDependOnTheMode(bool trainingMode, int count, string fourthStep, string hiddenToggle)
    {
        // dva_forceDisplayCenter selects the training mode: 10 steps instead of 9, a different
        // fourth page, and a different step toggle hidden.
        Start(new { enable_sva = false, enable_ptt = false, enable_gst = false, dva_movement = 2, dva_forceDisplayCenter = trainingMode });
        Steps(2);
        Assert.Equal(Subtitle(2, count, "installation"), TextOf("dva_tutorial_subtitle"));
        Do("key Space");
        // Two presses of Space move from step 2 to step 4.
        Do("key Space");
        Assert.Equal(Subtitle(4, count, fourthStep), TextOf("dva_tutorial_subtitle"));
        Assert.True(Shown("dva_tutorial_instruction_" + fourthStep));
        Assert.False(Shown(hiddenToggle));
    }

    [Fact]
    public void DualScreenTutorialCopyAndLetterInstructions()
    {
        // optotype_choice 2 switches to letters, whose validation text uses the alpha key.
        Start(new { dual_screen_mode = true, optotype_choice = 2 });
        Steps(2);
        // The tutorial's clone goes on display 1 while the original stays on display 0.
        GameObject copy = Find("sva_tutorial(Clone)");
        Assert.Equal(1, copy.transform.GetChild(0).GetComponent<Canvas>().targetDisplay);
        Assert.Equal(0, Find("sva_tutorial").transform.GetChild(0).GetComponent<Canvas>().targetDisplay);
        // Three Returns reach the validation step.
        foreach (int i in Enumerable.Range(0, 3)) Do("key Return");
        Assert.Equal(GPv3.GetTranslation("step_validation_alpha"), TextOf("sva_tutorial_instruction_validation_text"));
        Do("key Return");
        Do("key Return");
        Assert.False(Shown("sva_tutorial"));
        // One more frame destroys the copy, and a destroyed Unity object compares false.
        Step();
        Assert.False(copy);
    }

    /// <summary>
    /// Shared setup: Space starts the first test, the still head finishes calibration within 5 s,
    /// and the E or letter optotype shows while playing.
    /// </summary>
    private static void StartFirstTestAndWaitForTheOptotype(object session)
    {
        Start(session);
        Steps(2);
        Do("key Space");
        Until(() => HeadMovements.Instance.calibrationDone, 5, "the head calibration");
        Until(() => ProtocolManager.Instance._state == ProtocolManager.State.Playing && (Shown("optotype_e") || Shown("optotype_alpha")), 3, "the optotype");
    }

    [Fact]
    public void Job12_HoldingBShowsTheRunningTestSummaryAndTheOptotype()
    {
        StartFirstTestAndWaitForTheOptotype(new { skip_tutorials_mode = true, enable_ptt = false, enable_gst = false, enable_dva = false });
        Text resume = Find("validation_panel_resume").GetComponent<Text>();
        Assert.False(resume.enabled);
        // The summary is on for the frame of the B press and off again on the next one.
        Do("key B");
        Assert.True(resume.enabled);
        // The summary names the current acuity, 0.3 LogMAR.
        Assert.Contains("0.3 LogMAR", resume.text);
        Assert.Contains("(5.0/10)", resume.text);
        // The panel's optotype turns with the shown one.
        Assert.Equal(ProtocolManager.Instance.GetCurrentRotation(), Mathf.RoundToInt(Find("validation_panel_optotype").transform.localEulerAngles.z));
        Assert.True(Shown("validation_panel_optotype_e"));
        Assert.False(Shown("validation_panel_optotype_alpha"));
        Step();
        Assert.False(resume.enabled);

        // A second session in a fresh folder, this time with letters, so the panel shows the
        // patient's letter.
        StartFirstTestAndWaitForTheOptotype(new { skip_tutorials_mode = true, enable_ptt = false, enable_gst = false, enable_dva = false, optotype_choice = 2 });
        Do("key B");
        Assert.True(Shown("validation_panel_optotype_alpha"));
        Assert.Equal(((char)ProtocolManager.Instance.GetCurrentLetter()).ToString(), TextOf("validation_panel_optotype_letter"));
    }

    [Fact]
    public void Job13_DualScreenPutsThePatientOnDisplayTwoAndAnswersFromItsButtons()
    {
        StartFirstTestAndWaitForTheOptotype(new { skip_tutorials_mode = true, dual_screen_mode = true, enable_ptt = false, enable_gst = false, enable_dva = false });
        // The patient canvases target display 1 and the operator's canvas display 0, and display 1
        // is activated.
        Assert.Equal(1, Find("patient_display_canvas").GetComponent<Canvas>().targetDisplay);
        Assert.Equal(1, Find("patient_pixel_canvas").GetComponent<Canvas>().targetDisplay);
        Assert.Equal(0, Find("main_display_canvas").GetComponent<Canvas>().targetDisplay);
        Assert.True(Display.displays[1].active);
        Assert.Equal(1, Solvira.Tools.ScreenMode.Instance.secCamera.targetDisplay);
        // The second camera follows the main camera as its child.
        Assert.Same(Camera.main.transform, Solvira.Tools.ScreenMode.Instance.secCamera.transform.parent);
        Assert.True(Shown("dual_screen_validation_panel"));
        Assert.False(Shown("single_screen_menu"));

        // Valid, error and unknown give True, False, False, so unknown counts as a failure; each
        // wait lets the next optotype show.
        Do("click valid_button");
        Until(() => ProtocolManager.Instance._state == ProtocolManager.State.Playing, 3, "the next optotype");
        Do("click error_button");
        Until(() => ProtocolManager.Instance._state == ProtocolManager.State.Playing, 3, "the next optotype");
        Do("click unknown_button");
        Assert.Equal("True,False,False", string.Join(",", Variables.values.sva.rawResults.Select(r => r.result)));
    }

    [Fact]
    public void Job15_ShortcutSlidesWrapAndFollowTheLanguage()
    {
        Start(new { skip_tutorials_mode = true });
        Do("click shortcuts_button");
        Image slide = Find("shortcuts_image").GetComponent<Image>();
        // The slides wrap: previous from 1 goes to 4, and two nexts from 4 go to 2.
        Assert.Equal("shortcuts_en_1", slide.sprite.name);
        Do("click shortcuts_previous");
        Assert.Equal("shortcuts_en_4", slide.sprite.name);
        Do("click shortcuts_next");
        Do("click shortcuts_next");
        Assert.Equal("shortcuts_en_2", slide.sprite.name);

        // A new session in French picks the fr slides.
        Start(new { skip_tutorials_mode = true }, language: "fr_FR");
        Do("click shortcuts_button");
        Assert.Equal("shortcuts_fr_1", Find("shortcuts_image").GetComponent<Image>().sprite.name);
    }

    [Fact]
    public void Job16_HoverShowsTheTranslatedTooltipAndLeavingHidesIt()
    {
        Start(new { skip_tutorials_mode = true });
        Text tutorialTip = Find("tutorial_button_tooltip").GetComponent<Text>();
        Text shortcutsTip = Find("shortcuts_button_tooltip").GetComponent<Text>();
        // Hovering shows the translated tooltip; the text must differ from its key, so the lookup
        // found a translation.
        Do("hover tutorial_button");
        Assert.True(tutorialTip.enabled);
        Assert.Equal(GPv3.GetTranslation("tooltip_tutorial"), tutorialTip.text);
        Assert.NotEqual("tooltip_tutorial", tutorialTip.text);
        // Moving to another button hides the first tooltip.
        Do("hover shortcuts_button");
        Assert.False(tutorialTip.enabled);
        Assert.True(shortcutsTip.enabled);
        Assert.Equal(GPv3.GetTranslation("tooltip_shortcuts"), shortcutsTip.text);
    }
}
