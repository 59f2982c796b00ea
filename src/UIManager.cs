/*
 * Drives every on-screen panel, popup and label of the vision-test protocol by polling shared
 * state each frame rather than reacting to events. Update reads ProtocolManager's state, current
 * test and index, plus the Variables settings. From these it toggles panels, writes localized
 * text, routes the patient canvases to one or two displays, and turns key, gamepad and trigger
 * input into protocol calls. Three pieces of state carry over between frames: a one-time optotype
 * sprite setup, unlocked by the communication initialization callback; the list of test types
 * whose tutorial has already opened automatically; and a tutorial copy shown on the second
 * display.
 */
using System.Collections.Generic;
using System;

using UnityEngine;
using UnityEngine.XR.Management;
using UnityEngine.UI;

public class UIManager : Solvira.Singleton<UIManager>
{
    //PANELS//
    [Header("Panels")]
    public GameObject Panel_PatientAnswer;
    public GameObject Panel_PatientAnswer_Alpha;
    public GameObject Panel_SingleScreenMenu;
    /// <summary>
    /// Shown only during GST while the protocol is Playing and TrainingManager reports the training
    /// as too long; each entry gets the same state.
    /// </summary>
    public GameObject[] lowSpeedPopups;
    /// <summary>
    /// Every Text in this array receives the same result summary, rebuilt each frame in
    /// Feedback_UpdateValidationPanel.
    /// </summary>
    public Text[] feedbackValidationPanels_resume;
    /// <summary>
    /// Each frame needs one child per optotype type, activated by matching its index to
    /// (int)Variables.optotypeChoice, and a child at index 2 that holds a Text for the current
    /// letter.
    /// </summary>
    public GameObject[] feedbackValidationPanels_optotypes;
    /// <summary>
    /// Kept on only while Ctrl, B, joystick button 5 or the RT trigger is held;
    /// CloseValidationPanel can also turn it off in single-screen mode.
    /// </summary>
    public Toggle feedbackValidationPanel_toggle;
    public GameObject dualScreenValidationPanel;
    public GameObject Panel_startMenu;
    public Text Panel_startMenu_buttonLabel;
    public Text Panel_startMenu_title;
    public Text Panel_startMenu_content;
    public GameObject Panel_endMenu;
    public Text Panel_endMenu_buttonLabel;
    public Text version;

    //COMMUN TEST SPRITE
    [Header("Sprites")]
    [SerializeField]
    Sprite e_snellen;
    [SerializeField]
    Sprite c_landolt;
    //SVA SPRITE
    [Header("SVA")]
    public GameObject svaInformations;
    public GameObject svaInformations_optotype;
    public GameObject svaInformations_alpha;
    //POPUPS
    [Header("Popups")]
    public GameObject popUpTrackersConnection;
    public GameObject popUpLowSpeed;
    public GameObject popUpLowDistance;
    public Text popUpTrackersConnection_label;
    public GameObject popup_exitConfirmation;
    public GameObject tutorial_sva;
    public GameObject tutorial_ptt;
    public GameObject tutorial_gst;
    public GameObject tutorial_dva;

    //CANVAS//
    [Header("Canvas")]
    public Canvas mainDisplayCanvas;
    public Canvas patientDisplayCanvas;
    public Canvas patientPixelSizedCanvas;

    /// <summary>
    /// Loaded from the "skip_tutorials_mode" parameter once communication has initialized; false
    /// until then.
    /// </summary>
    bool skip_tutorial = false;
    /// <summary>
    /// Set by the initialization callback in Start; until then Update does not apply the optotype
    /// sprites.
    /// </summary>
    bool canSetOptotype = false;
    /// <summary>
    /// Remembers whether the RT axis was past its threshold last frame, so the toggle is written
    /// only when the trigger crosses it.
    /// </summary>
    bool RT_down = false;

    #region Tutorials
    //Tutorials
    private List<ProtocolManager.TestType> _displayedTutorials = new List<ProtocolManager.TestType>();
    private int optotype_selected = -1;
    /// <summary>
    /// Clone of the visible tutorial whose canvas targets the second display in dual-screen mode;
    /// Update destroys it once every original tutorial panel is hidden.
    /// </summary>
    private GameObject _duplicatedTutorial;

    // Use this for initialization
    void Start()
    {
        // Popup_UpdateTrainingDifficult only ever activates this popup, so it starts hidden here.
        popUpLowSpeed.SetActive(false);
        // The parameter read and the sprite unlock wait for this callback because GPv3 parameters
        // are read only after initialization.
        Solvira.PatientManager.Communication.OnInitialization.AddListener(() => 
        {
            skip_tutorial = Solvira.PatientManager.GPv3.TryGetParameter("skip_tutorials_mode", false);
            canSetOptotype = true;
        });
       
        Debug.Log(Solvira.Tools.Projects.GetProject().buildData.Version);
        version.text = "Version " + Solvira.Tools.Projects.GetProject().buildData.Version;

        // Runs the full per-frame pass once from Start, so panels, labels and popups match the
        // current state before the first regular Update call.
        Update();
    }

    /// <summary>
    /// Ensures SetAnswerSelectorOptotype runs only once; a later change to Variables.optotypeChoice
    /// does not swap the sprites again.
    /// </summary>
    bool optotypeSet = false;

    /// <summary>
    /// Picks the Snellen E by default and the Landolt C for CLandolt. It then writes the sprite
    /// into every Image named "Optotype" under the answer panel and the SVA info panel, inactive
    /// children included. Alpha returns early and leaves the sprites untouched, because the letter
    /// panels show text instead.
    /// </summary>
    private void SetAnswerSelectorOptotype()
    {
        Sprite optotype_selected = e_snellen;

        if (Variables.optotypeChoice == OptotypeManager.OptotypeType.Alpha)
        {
            return;
        }
        else if(Variables.optotypeChoice == OptotypeManager.OptotypeType.CLandolt)
        {
            optotype_selected = c_landolt;
        }
        
        foreach (Image image in Panel_PatientAnswer.GetComponentsInChildren<Image>(true))
        {
            if (image.name == "Optotype")
            {
                image.sprite = optotype_selected;
            }
        }
        foreach (Image image in svaInformations_optotype.GetComponentsInChildren<Image>(true))
        {
            if (image.name == "Optotype")
            {
               image.sprite = optotype_selected;
            }
        }
    }

    /// <summary>
    /// A call to OpenTutorial() with no argument binds to this overload, because C# prefers it over
    /// the one with an optional parameter; skip mode therefore applies.
    /// </summary>
    public void OpenTutorial()
    {
        OpenTutorial(false);
    }
    /// <summary>
    /// Hides all four tutorials and removes any previous copy before choosing one. Test types
    /// without a case leave every tutorial hidden.
    /// </summary>
    public void OpenTutorial(bool ignore_skipping_mode = false)
    {
        Debug.Log("Open tutorial for test " + ProtocolManager.CurrentTest.test);
        tutorial_sva.SetActive(false);
        tutorial_ptt.SetActive(false);
        tutorial_gst.SetActive(false);
        tutorial_dva.SetActive(false);
        // DestroyImmediate removes the old copy at once, so it cannot coexist with the new clone
        // made below in the same frame.
        if (_duplicatedTutorial) DestroyImmediate(_duplicatedTutorial);
        // Returns only after the hide step, so skip mode still closes any tutorial that was
        // already open.
        if (skip_tutorial && !ignore_skipping_mode) return;
        switch (ProtocolManager.CurrentTest.test)
        {
            case ProtocolManager.TestType.SVA:
                tutorial_sva.SetActive(true);
                Debug.Log(Variables.dualScreen);
                if (Variables.dualScreen) _duplicatedTutorial = Instantiate(tutorial_sva);
                break;
            case ProtocolManager.TestType.PTT:
                tutorial_ptt.SetActive(true);
                if (Variables.dualScreen) _duplicatedTutorial = Instantiate(tutorial_ptt);
                break;
            case ProtocolManager.TestType.GST:
                tutorial_gst.SetActive(true);
                if (Variables.dualScreen) _duplicatedTutorial = Instantiate(tutorial_gst);
                break;
            case ProtocolManager.TestType.DVA:
                tutorial_dva.SetActive(true);
                if (Variables.dualScreen) _duplicatedTutorial = Instantiate(tutorial_dva);
                break;
        }

        // The clone is made after SetActive(true), so it starts active. Its first child must carry
        // a Canvas; targetDisplay 1 is the second display, because the index is zero-based.
        if (_duplicatedTutorial)
        {
            _duplicatedTutorial.transform.GetChild(0).GetComponent<Canvas>().targetDisplay = 1;
        }
    }
    #endregion

    // Update is called once per frame
    void Update()
    {
       if(!optotypeSet && canSetOptotype)
        {
            optotypeSet = true;
            SetAnswerSelectorOptotype();

        }
        // The copy made in OpenTutorial is destroyed once every tutorial panel is hidden, so
        // closing the operator's panel also removes the patient-screen copy on the next frame.
        if (_duplicatedTutorial && !tutorial_sva.activeSelf && !tutorial_ptt.activeSelf && !tutorial_gst.activeSelf && !tutorial_dva.activeSelf)
        {
            Debug.Log("Destroy duplicated");
            DestroyImmediate(_duplicatedTutorial);
        }


        // Opens the tutorial automatically when the protocol enters Instructions for a test type
        // not yet in _displayedTutorials. The null check comes first, so CurrentTest is never
        // dereferenced while it is null.
        if (ProtocolManager.CurrentTest != null && !_displayedTutorials.Contains(ProtocolManager.CurrentTest.test) && ProtocolManager.Instance._state == ProtocolManager.State.Instructions)
        {
            _displayedTutorials.Add(ProtocolManager.CurrentTest.test);
            OpenTutorial();
        }


        //Localization
        Panel_startMenu_buttonLabel.text = Solvira.Utility.UI.Localization.GetTranslation(!HeadMovements.Instance.calibrationDone ? "calibrate_and_start" : "start");
        // Example: with three tests in _testList, index 2 gives "next_test" and index 3 gives
        // "quit".
        Panel_endMenu_buttonLabel.text = Solvira.Utility.UI.Localization.GetTranslation(ProtocolManager.Instance._currentTestIndex < ProtocolManager.Instance._testList.Count ? "next_test" : "quit");
       
        if(ProtocolManager.Instance._state == ProtocolManager.State.Instructions)
        {
            Feedback_UpdateStartMenu();
        }

        // These run every frame whatever the state, so each popup follows its condition
        // continuously.
        SetDisplayMode();
        Popup_UpdateTrackersConnection();
        Popup_UpdateTrainingDifficult();
        Popup_UpdateTrackerDistanceTooSmall();
        Feedback_UpdateValidationPanel();

        #region Panels display
        //Show - Hide Panels
        try
        {
            // Any exception thrown inside this try is caught and dropped. When that happens, the
            // titles keep their previous text and the rest of Update still runs.
            Panel_endMenu.SetActive(ProtocolManager.Instance._state == ProtocolManager.State.EndOfTest);
            Panel_startMenu.SetActive(ProtocolManager.Instance._state == ProtocolManager.State.Instructions);
            if (Panel_startMenu.activeSelf)
            {
                // Placeholders are filled with String.Replace, not string.Format. Example: index 0
                // with three tests and a next test of SVA gives "1/3 - <b>" plus the translation
                // of "SVA" and "</b>".
                var title = "{0}/{1} - <b>{2}</b>";
                title = (title.Replace("{0}", (ProtocolManager.Instance._currentTestIndex + 1).ToString()).Replace("{1}", (ProtocolManager.Instance._testList.Count).ToString()).Replace("{2}", Solvira.Utility.UI.Localization.GetTranslation(ProtocolManager.Instance.GetNextTest().test.ToString())));
                switch (ProtocolManager.Instance.GetNextTest().test)
                {
                    case ProtocolManager.TestType.SVA:
                        Panel_startMenu_content.text = Solvira.Utility.UI.Localization.GetTranslation("sva_instructions");
                        break;
                    case ProtocolManager.TestType.PTT:
                        Panel_startMenu_content.text = Solvira.Utility.UI.Localization.GetTranslation("ptt_instructions");
                        break;
                    case ProtocolManager.TestType.GST:
                        // GST and DVA append the movement axis in smaller text, translated from a
                        // key such as "movement_X". Test types without a case keep the previous
                        // content text.
                        title += " <size=24>(" + Solvira.Utility.UI.Localization.GetTranslation("movement_" + ProtocolManager.Instance.GetNextTest().movement) + ")</size>";
                        Panel_startMenu_content.text = Solvira.Utility.UI.Localization.GetTranslation("gst_instructions");
                        break;
                    case ProtocolManager.TestType.DVA:
                        title += " <size=24>(" + Solvira.Utility.UI.Localization.GetTranslation("movement_" + ProtocolManager.Instance.GetNextTest().movement) + ")</size>";
                        Panel_startMenu_content.text = Solvira.Utility.UI.Localization.GetTranslation("dva_instructions");
                        break;
                }

                Panel_startMenu_title.text = title;
            }
        }
        catch (Exception ex)
        {

        }
        #endregion
        // Single-screen mode puts the operator menu on the shared display during Playing and
        // Paused; dual-screen mode uses dualScreenValidationPanel instead.
        Panel_SingleScreenMenu.SetActive((ProtocolManager.Instance._state == ProtocolManager.State.Playing || ProtocolManager.Instance._state == ProtocolManager.State.Paused) && Variables.dualScreen == false);

        #region Test specific
        // The null-conditional yields null when no test is running, which matches no case. SVA has
        // no branch here, so this switch does not toggle the answer panels during SVA.
        switch (ProtocolManager.CurrentTest?.test)
        {
            case ProtocolManager.TestType.PTT:
                PTT_Update();
                break;
            case ProtocolManager.TestType.GST:
                GST_Update();
                break;
            case ProtocolManager.TestType.DVA:
                DVA_Update();
                break;
        }
        #endregion

        //Show Information if SVA
        svaInformations.SetActive((ProtocolManager.CurrentTest?.test == ProtocolManager.TestType.SVA) && (ProtocolManager.Instance._state == ProtocolManager.State.Playing || ProtocolManager.Instance._state == ProtocolManager.State.Paused));
        // These two sub-panels are chosen by optotype type every frame, even while the parent
        // svaInformations is hidden.
        svaInformations_optotype.SetActive(Variables.optotypeChoice != OptotypeManager.OptotypeType.Alpha);
        svaInformations_alpha.SetActive(Variables.optotypeChoice == OptotypeManager.OptotypeType.Alpha);

        //Show Popups
        if (Input.GetKeyDown(KeyCode.Escape))
            popup_exitConfirmation.SetActive(!popup_exitConfirmation.activeSelf);

        //Proceed actions.
        if (Input.GetKeyDown(KeyCode.Space) ||
            Input.GetKeyDown(KeyCode.C) ||
            Input.GetKeyDown(KeyCode.Return) ||
            Input.GetKeyDown(KeyCode.JoystickButton0))
        {
            // Only one of these menus can be active in a frame, since each is bound to a different
            // state above. OnEndMenuPressed switches the state without showing the start menu
            // until the next frame, so one key press cannot both close the end menu and start an
            // exercise.
            if (Panel_startMenu.activeInHierarchy == true && TutorialManager.Opened == false)
            {
                StartExercice();
            }
            if (Panel_endMenu.activeInHierarchy == true && TutorialManager.Opened == false)
            {
                OnEndMenuPressed();
            }
        }
        // Hold-to-show: the key-down and key-up checks together keep the validation panel visible
        // only while the key is held.
        if (Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl) || Input.GetKeyDown(KeyCode.JoystickButton5) || Input.GetKeyDown(KeyCode.B))
            {
            feedbackValidationPanel_toggle.isOn = true;
        }

        if (Input.GetKeyUp(KeyCode.LeftControl) || Input.GetKeyUp(KeyCode.RightControl) || Input.GetKeyUp(KeyCode.JoystickButton5) || Input.GetKeyUp(KeyCode.B))
        {
            feedbackValidationPanel_toggle.isOn = false;
        }

        // The RT axis acts as a button with a 0.5 threshold. Example: at 0.7 the toggle turns on
        // once; when the axis falls to 0.3 it turns off once; values in between leave it alone.
        if (RT_down == false && Input.GetAxis("RT") >= 0.5f)
        {
            RT_down = true;
            feedbackValidationPanel_toggle.isOn = true;
        }

        if (RT_down == true && Input.GetAxis("RT") < 0.5f)
        {
            RT_down = false;
            feedbackValidationPanel_toggle.isOn = false;
        }

        //Dual screen validation
        dualScreenValidationPanel.SetActive((ProtocolManager.Instance._state == ProtocolManager.State.Playing || ProtocolManager.Instance._state == ProtocolManager.State.Paused) && Variables.dualScreen);
    }
    /// <summary>
    /// In dual-screen mode the toggle is left unchanged.
    /// </summary>
    public void CloseValidationPanel()
    {
        if (!Variables.dualScreen)
            feedbackValidationPanel_toggle.isOn = false;
    }

    #region OnPress Functions
    public void StartExercice()
    {
        ProtocolManager.Instance.StartExercice();
    }
    public void ReduceSpeed()
    {
        ProtocolManager.Instance.ReduceSpeed();
    }

    public void CancelReduceSpeed()
    {
        ProtocolManager.Instance.CancelReduceSpeed();
    }
    public void OnPressValidation()
    {
        ProtocolManager.Instance.Valid();
    }
    public void OnPressError()
    {
        ProtocolManager.Instance.Invalid();
    }
    /// <summary>
    /// An "unknown" answer is recorded the same way as an error, through Invalid.
    /// </summary>
    public void OnPressUnknown()
    {
        ProtocolManager.Instance.Invalid();
    }
    /// <summary>
    /// Setting Instructions makes the next Update show the start menu. That pass may also open a
    /// tutorial automatically, through the check on _displayedTutorials.
    /// </summary>
    public void OnEndMenuPressed()
    {
        Panel_endMenu.SetActive(false);
        ProtocolManager.Instance._state = ProtocolManager.State.Instructions;
    }
    #endregion

    #region Popup Update
    void Popup_UpdateTrackersConnection()
    {
        // One tracker is expected when a screen distance is set (greater than 0), otherwise two.
        // Example: no distance and one tracker connected shows the popup with "1/2", unless
        // OptotypeManager still needs calibration.
        int expectedTrackerCount = Variables.distanceToScreen > 0 ? 1 : 2;
        popUpTrackersConnection.SetActive(Solvira.Device.Tracker.TrackerManager.Count < expectedTrackerCount && OptotypeManager.Instance.CalibrationNeeded() == false);
        popUpTrackersConnection_label.text = Solvira.Utility.UI.Localization.GetTranslation("trackers_detected") + ": <b>" + Solvira.Device.Tracker.TrackerManager.Count + "/" + expectedTrackerCount + "</b>\n" + Solvira.Utility.UI.Localization.GetTranslation("trackers_on_detected");
    }
    void Popup_UpdateTrainingDifficult()
    {
        // Only ever shows the popup, and only in dual-screen mode; within this class only Start
        // hides it.
        if(TrainingManager.Instance.IsTrainingIsTooLong() && Variables.dualScreen)
        {
            popUpLowSpeed.SetActive(true);
        }
    }
    void Popup_UpdateTrackerDistanceTooSmall()
    {
        // Hysteresis keeps the popup from flickering: 1500 or more hides it, 1400 or less shows
        // it. A value in between, such as 1450, keeps the previous state.
        float dist = OptotypeManager.GetDistanceBetweenTrackers();
        if(dist >= 1500)
        {
            popUpLowDistance.SetActive(false);
        }
        else if(dist <= 1400)
        {
            popUpLowDistance.SetActive(true);
        }
    }

    #endregion
    /// <summary>
    /// targetDisplay is zero-based: 1 sends both patient canvases to the second display, 0 puts
    /// them on the main one.
    /// </summary>
    void SetDisplayMode()
    {
        if (Variables.dualScreen)
        {
            patientDisplayCanvas.targetDisplay = 1;
            patientPixelSizedCanvas.targetDisplay = 1;
        }
        else
        {
            patientDisplayCanvas.targetDisplay = 0;
            patientPixelSizedCanvas.targetDisplay = 0;
        }
    }
    #region Test specific Update
    /// <summary>
    /// The answer panel appears only while Paused, in its letter variant for Alpha and its optotype
    /// variant otherwise.
    /// </summary>
    void PTT_Update()
    {
        bool isPaused = ProtocolManager.Instance._state == ProtocolManager.State.Paused;
        Panel_PatientAnswer.SetActive(isPaused && Variables.optotypeChoice != OptotypeManager.OptotypeType.Alpha);
        Panel_PatientAnswer_Alpha.SetActive(isPaused && Variables.optotypeChoice == OptotypeManager.OptotypeType.Alpha);
    }

    /// <summary>
    /// Update for the Gaze Stabilisation Test
    /// </summary>
    void GST_Update()
    {
        // Same pause-only answer panel as in PTT_Update.
        bool isPaused = ProtocolManager.Instance._state == ProtocolManager.State.Paused;
        Panel_PatientAnswer.SetActive(isPaused && Variables.optotypeChoice != OptotypeManager.OptotypeType.Alpha);
        Panel_PatientAnswer_Alpha.SetActive(isPaused && Variables.optotypeChoice == OptotypeManager.OptotypeType.Alpha);
        foreach (var popup in lowSpeedPopups)
        {
            popup.SetActive(ProtocolManager.Instance._state == ProtocolManager.State.Playing && TrainingManager.Instance.IsTrainingIsTooLong());
        }
    }
    /// <summary>
    /// Same pause-only answer panel as in PTT_Update; DVA adds no popups.
    /// </summary>
    void DVA_Update()
    {
        bool isPaused = ProtocolManager.Instance._state == ProtocolManager.State.Paused;
        Panel_PatientAnswer.SetActive(isPaused && Variables.optotypeChoice != OptotypeManager.OptotypeType.Alpha);
        Panel_PatientAnswer_Alpha.SetActive(isPaused && Variables.optotypeChoice == OptotypeManager.OptotypeType.Alpha);
    }
    #endregion

    #region Feedbacks
    /// <summary>
    /// Rebuilds the result summary every frame from the current test's values: one line for SVA,
    /// two for PTT, five for GST. DVA leaves every summary empty after the reset below.
    /// </summary>
    void Feedback_UpdateValidationPanel()
    {
        if (ProtocolManager.CurrentTest == null)
            return;


        ProtocolManager.MovementType movement = ProtocolManager.CurrentTest.movement;

        //default value
        foreach (var text in feedbackValidationPanels_resume)
            text.text = "";


        switch (ProtocolManager.CurrentTest.test)
        {
            case ProtocolManager.TestType.SVA:
                // The decimal acuity from Conversions is multiplied by 10 and shown with one
                // decimal as "/10" beside the LogMAR value.
                string text_sva = Solvira.Utility.UI.Localization.GetTranslation("visual_acuity")
                    + ": <b>" + Variables.values.sva.visualAcuity.ToString("F1") + " LogMAR</b> <color=#B9B9B9E0><size=16>(" + (Conversions.LogMarToDecimals(Variables.values.sva.visualAcuity) * 10).ToString("F1") + "/10)</size></color>";
                
                foreach (var text in feedbackValidationPanels_resume)
                    text.text = text_sva;

                break;
            case ProtocolManager.TestType.PTT:
                string text_ptt_visual = Solvira.Utility.UI.Localization.GetTranslation("visual_acuity")
                    + ": <b>" + Variables.ptt_visualAcuity.ToString("F1") + " LogMAR</b> <color=#B9B9B9E0><size=16>(" + (Conversions.LogMarToDecimals(Variables.ptt_visualAcuity) * 10).ToString("F1") + "/10)</size></color>";
                string text_ptt_visual_processing_time = Solvira.Utility.UI.Localization.GetTranslation("visual_processing_time")
                    + ": <b>" + Variables.values.ptt.visualProcessingTime.ToString() + " ms</b>";

                foreach (var text in feedbackValidationPanels_resume)
                    text.text = text_ptt_visual + "\n" + text_ptt_visual_processing_time;
                break;
            case ProtocolManager.TestType.GST:
                // Stays "None" when the movement is not X, Y or Z.
                string text_gst_dir = "None";
                if (movement == ProtocolManager.MovementType.Y)
                    text_gst_dir = Solvira.Utility.UI.Localization.GetTranslation("movement_Y");
                else if (movement == ProtocolManager.MovementType.X)
                    text_gst_dir = Solvira.Utility.UI.Localization.GetTranslation("movement_X");
                else if (movement == ProtocolManager.MovementType.Z)
                    text_gst_dir = Solvira.Utility.UI.Localization.GetTranslation("movement_Z");


                string text_gst_vpt = Solvira.Utility.UI.Localization.GetTranslation("visual_processing_time") + ": <b>" + Variables.gst_visualProcessingTime + " ms</b>";
                string text_gst_direction = Solvira.Utility.UI.Localization.GetTranslation("movement")
                    + ": <b>" + text_gst_dir + "</b>";
                string text_gst_visual = Solvira.Utility.UI.Localization.GetTranslation("visual_acuity")
                    + ": <b>" + Variables.gst_visualAcuity.ToString("F1") + " LogMAR</b> <color=#B9B9B9E0><size=14>(" + (Conversions.LogMarToDecimals(Variables.gst_visualAcuity) * 10).ToString("F1") + "/10)</size></color>"; ;
                string text_gst_velocity_target = Solvira.Utility.UI.Localization.GetTranslation("target_velocity")
                    + ": <b>" + ProtocolManager.Instance.gst_targetVelocity + " °/s</b>";
                string text_gst_velocity_achieved = Solvira.Utility.UI.Localization.GetTranslation("achieved_velocity")
                    + ": <b>" + ProtocolManager.Instance.gst_achievedVelocity.ToString("F1") + " °/s</b>";

                foreach (var text in feedbackValidationPanels_resume)
                    text.text = text_gst_direction + "\n" + text_gst_visual + "\n" + text_gst_vpt + "\n" + text_gst_velocity_target + "\n" + text_gst_velocity_achieved;

                break;
            case ProtocolManager.TestType.DVA:
                break;
        }

        // Each frame activates the child whose index equals the optotype type. In Alpha the
        // current letter code is cast to a char and written into child 2's Text. Otherwise the
        // whole frame is rotated about Z by the current rotation in degrees. The Alpha path does
        // not reset that rotation, so the frame keeps its last angle.
        foreach (var frame in feedbackValidationPanels_optotypes) 
        {

            for (int i = 0; i < frame.transform.childCount; i++)
            {
                frame.transform.GetChild(i).gameObject.SetActive(i == (int)Variables.optotypeChoice);
            }
            if (Variables.optotypeChoice == OptotypeManager.OptotypeType.Alpha)
                frame.transform.GetChild(2).transform.GetComponentInChildren<Text>().text = ((char)ProtocolManager.Instance.GetCurrentLetter()).ToString();
            else
                frame.transform.localEulerAngles = new Vector3(0, 0, ProtocolManager.Instance.GetCurrentRotation());
        }           
    }

    /// <summary>
    /// Composes a version label from the x, y and z parts of the build version; Update calls this
    /// each frame while in Instructions.
    /// </summary>
    void Feedback_UpdateStartMenu()
    {
        string versionLabel = "Version " + Solvira.Tools.Projects.GetProject().buildData.version.x + "." + Solvira.Tools.Projects.GetProject().buildData.version.y + "." + Solvira.Tools.Projects.GetProject().buildData.version.z;
    }
    #endregion
}
