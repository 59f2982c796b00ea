/*
 * Drives a DVA tutorial preview whose step list is trimmed at runtime. Once patient communication
 * is established, Update runs SetupDVATutorials a single time. That call drops either the
 * target-filling or the training-mode steps from allTutorialsInOrder. Update then records each
 * remaining step's State value in remappedStepIndex and hides the toggles whose index matches no
 * remaining state. After that, each frame it reads next/previous input, syncs buttons, toggles and
 * the one active instruction panel, updates the elapsed time and calls ShowState, which animates
 * the scene from the current step's State. StepCount is the trimmed list length, so stepIndex
 * counts positions in allTutorialsInOrder, not enum values.
 */
using System.Collections.Generic;
using UnityEngine;
using Solvira;
using PatientManager = Solvira.PatientManager;
using Solvira.Device.Tracker;
using Solvira.Geometry;
using Solvira.Device.Haptics;
using Solvira.Interactions;
using Solvira.Package;
using Solvira.Utility.File;
using Solvira.Utility.IO;
using Solvira.Utility.UI;
using Solvira.Context;
using UnityEngine.UI;
using System;

public class DVA_TutorialManager : TutorialManager
{
    /// <summary>
    /// Steps removed from allTutorialsInOrder when Variables.dva_forceDisplayCenter is set.
    /// </summary>
    [SerializeField]
    private List<DVA_TutorialStateHolder> targetFillingTutorials = new List<DVA_TutorialStateHolder>();

    /// <summary>
    /// Steps removed from allTutorialsInOrder when Variables.dva_forceDisplayCenter is not set.
    /// </summary>
    [SerializeField]
    private List<DVA_TutorialStateHolder> trainingModeTutorials = new List<DVA_TutorialStateHolder>();

    /// <summary>
    /// The visible step sequence: stepIndex indexes it, and its holders' states select what
    /// ShowState draws. Setup only removes entries, so the inspector order is the step order.
    /// </summary>
    [SerializeField]
    private List<DVA_TutorialStateHolder> allTutorialsInOrder = new List<DVA_TutorialStateHolder>();

    /// <summary>
    /// Maps a step position to its State value, used to index the instructions array, which is laid
    /// out by enum value.
    /// </summary>
    private int[] remappedStepIndex;

    /// <summary>
    /// Guards the one-time setup in Update; until it is set, Update returns before any input
    /// handling or drawing.
    /// </summary>
    private bool wasSetup = false;

    /// <summary>
    /// ShowState tests ranges such as targetfilling_1 to targetfilling_3 with &lt; and &gt;=, and
    /// toggles and instructions are indexed by enum value, so the declaration order here carries
    /// meaning.
    /// </summary>
    public enum State
    {
        calibration,
        installation,
        recenter,
        targetfilling_1,
        targetfilling_2,
        targetfilling_3,
        target,
        training_1,
        training_2,
        training_3,
        after_training,
        validation,
        end
    };

    [SerializeField] private Image targetFilling;
    /// <summary>
    /// Frame shown only in the target-filling steps; ShowState shifts it to x = -500 there.
    /// </summary>
    [SerializeField] private RectTransform optotypeFrameTargetFilling;
    /// <summary>
    /// First child of that frame, cached in Start and shown briefly during targetfilling_3.
    /// </summary>
    private GameObject optotypeTargetFilling;

    protected override void Start()
    {
        // GetChild(0) throws if the frame has no child, so the frame must hold the centre optotype
        // as its first child.
        this.optotypeTargetFilling = optotypeFrameTargetFilling.transform.GetChild(0).gameObject;

        base.Start();
    }

    protected override void Update()
    {


        // Runs on the first frame where communication is established; the trimmed list and
        // remappedStepIndex must exist before the drawing below, which indexes them.
        if (wasSetup == false && PatientManager.Communication.CommunicationEtablished)
        {
            wasSetup = true;
            SetupDVATutorials();

            Debug.Log("SetupDVATutorial finished");
            // toRemove collects the State value of each kept step; toggles whose index appears in
            // it are kept.
            var toRemove = new List<int>();

            for (int i = 0; i < allTutorialsInOrder.Count; ++i)
            {
                toRemove.Add((int)allTutorialsInOrder[i].state);
            }
            remappedStepIndex = toRemove.ToArray();
            var newToggles = new List<Toggle>();
            for (int i = 0; i < toggles.Length; ++i)
            {


                // Toggle i stands for State value i. Kept toggles stay in their original order, so
                // toggles[stepIndex] lines up with allTutorialsInOrder[stepIndex] when that list
                // is in ascending State order. Example: kept states {0,1,2,6,...} hide toggles 3
                // to 5, and toggle 6 becomes the fourth.
                if (toRemove.Contains(i))
                {
                    newToggles.Add(toggles[i]);
                    continue;
                }
                toggles[i].gameObject.SetActive(false);

            }
            toggles = newToggles.ToArray();

        }


        if (!wasSetup) { return; }


        // Space, Return, keypad Enter, right arrow or joystick button 0 advance; left arrow or
        // joystick button 1 go back.
        if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.JoystickButton0))
        {
            OnNextPressed();
        }

        if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.JoystickButton1))
        {
            OnPreviousPressed();
        }

        // Previous is disabled on the first step; next stays enabled on every step.
        previousButton.interactable = stepIndex > 0 ? true : false;
        nextButton.interactable = (true);

        // After setup, toggles has one entry per kept step, so this check keeps the index inside
        // it.
        if (stepIndex >= 0 && stepIndex < toggles.Length)
        {
            toggles[stepIndex].isOn = true;
        }

        // Only the instruction whose index equals the current step's State value stays active. Its
        // layout is rebuilt at once, so its size is right in this frame. Example:
        // remappedStepIndex {0,1,2,6} with stepIndex 3 shows instructions[6].
        for (int i = 0; i < instructions.Length; ++i)
        {
            instructions[i].SetActive(i == remappedStepIndex[stepIndex]);
            if (i == remappedStepIndex[stepIndex])
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(instructions[i].GetComponent<RectTransform>());
            }
        }

        // Seconds since _time; every animation in ShowState is driven by this value.
        _timeElapsed = (float)(System.DateTime.Now - _time).TotalSeconds;
        ShowState();
    }

    private void SetupDVATutorials()
    {
        Debug.Log("Setup DVA Tutorial");
        var deletedTutorial = 0;
        var step = Variables.dva_intialMovement;

        // With dva_forceDisplayCenter, the target-filling steps go and the training-mode steps
        // stay; otherwise the reverse. List.Remove drops the first matching holder and does
        // nothing if it is absent.
        if (Variables.dva_forceDisplayCenter)
        {
            for (int i = 0; i < targetFillingTutorials.Count; ++i)
            {
                var tuto = targetFillingTutorials[i];
                allTutorialsInOrder.Remove(tuto);
                ++deletedTutorial;
            }
            return;
        }

        for (int i = 0; i < trainingModeTutorials.Count; ++i)
        {
            var tuto = trainingModeTutorials[i];
            allTutorialsInOrder.Remove(tuto);
            ++deletedTutorial;
        }


    }

    protected override void ShowState()
    {
        if (stepIndex >= 0 && stepIndex < StepCount())
        {
            if (string.IsNullOrEmpty(Translation_Instructions_steps))
            {
                Translation_Instructions_steps = Localization.GetTranslation("instructions_steps");
            }
            // The title key is built from the current step's State name, e.g.
            // step_targetfilling_2. In the template, {0} and {1} become the 1-based step number
            // and the step count, and {2} the title.
            var title = PatientManager.GPv3.GetTranslation("step_" + allTutorialsInOrder[stepIndex].state.ToString());
            subTitle.text = Translation_Instructions_steps.Replace("{0}", (stepIndex + 1).ToString()).Replace("{1}", StepCount().ToString()).Replace("{2}", title);
        }


        State currentState = allTutorialsInOrder[stepIndex].state;

        // float interpolation
        float interpolation = currentState switch
        {
            State.calibration => 0,
            State.end => 0,
            State.validation => 1 - _timeElapsed * 1.5f,
            State.installation => _timeElapsed * 1.5f,
            _ => 1,
        };

        // move camera
        camera.localPosition = new Vector3(0, Mathf.Lerp(-0.75f, -1.25f, interpolation), 0);
        // interpolation is 0 on calibration and end and 1 on most steps. It ramps up over 1/1.5 ≈
        // 0.67 s on installation and down over the same time on validation. Mathf.Lerp clamps it,
        // so camera height runs from -0.75 to -1.25 and tilt from 5 to 17 degrees.
        camera.parent.localEulerAngles = new Vector3(0, 0, Mathf.Lerp(5f, 17f, interpolation));

        // color screen material
        screenMaterial.color = currentState > State.calibration && currentState <= State.installation ? new Color(0.1f, 0.1f, 0.1f) : new Color(0.9f, 0.9f, 0.9f);

        // show/hide patient
        patient.SetActive(currentState > State.calibration);

        // show/hide calibrations
        screenCalibration.SetActive(currentState == State.calibration);
        distanceToScreen.SetActive(currentState == State.installation);
        patientCalibration.SetActive(currentState == State.recenter);

        // fill patient calibration
        patientCalibrationImage.fillAmount = (_timeElapsed % 2) / 2;

        // Saw wave from -1 up to just under 2, restarting every 1.5 s; only the centre optotype
        // check below reads this copy.
        float bordersTargetFillerValue = (_timeElapsed * 2 % 3) - 1;

        targetFilling.transform.parent.gameObject.SetActive(currentState >= State.targetfilling_1 && currentState <= State.targetfilling_3); 

        // In targetfilling_1, filler runs 0 to 2.5 and repeats every 2.5 s; elsewhere it is fixed
        // at 2, which gives a full bar.
        float filler = currentState == State.targetfilling_1 ? _timeElapsed % 2.5f : 2;  
        // Same 1.5 s saw as bordersTargetFillerValue; it drives the head sweep in targetfilling_2
        // and targetfilling_3.
        float targetFillerValue = (_timeElapsed * 2 % 3) - 1;  
 
        // In targetfilling_1 the bar is empty for the first second, fills between 1 s and 2 s and
        // stays full until 2.5 s. Example: t = 1.5 gives fill 0.5.
        targetFilling.fillAmount = Mathf.Clamp01(filler - 1);  
 
        // show/hide target  
        target.gameObject.SetActive(currentState >= State.target && currentState <= State.training_2);  
          
        // show/hide training target base  
        lineToTarget.gameObject.SetActive(currentState == State.target);      
      
        // moving target      
        var targetAngle = currentState >= State.target ? Mathf.Sin(_timeElapsed * 0.75f) : 0;  
        // Arms are tested top-down. Validation and end keep the target centred, training_3 and
        // after_training swing it with a 2 s period, and training_2 moves it slowly via sin(0.5t).
        // Earlier steps follow targetAngle, which is 0 before the target step.
        var pursuitAngle = currentState switch  
        {  
            >= State.validation => 0,
            >= State.training_3 => Mathf.Sin(_timeElapsed * 1f * Mathf.PI),
            >= State.training_2 => Mathf.Sin(_timeElapsed * 0.5f),  
            _ => targetAngle   
        };  
          
        // An angle in [-1,1] maps to ±500 UI units of target offset and ±28.5 degrees of head yaw,
        // with the head pitched down by up to 1.75 degrees at the extremes.
        target.anchoredPosition = new Vector2(pursuitAngle * 500, -200);  
        headBonePivot.localEulerAngles = new Vector3(Mathf.Abs(pursuitAngle) * -1.75f, pursuitAngle * 28.5f, 0);  
          
        // The target-filling steps replace the head rotation set just above. In targetfilling_1
        // the head turns to 28.5 degrees during the first second (t = 0.5 gives 14.25) and holds
        // while the bar fills.
        if(currentState == State.targetfilling_1)  
        {  
            headBonePivot.localEulerAngles = new Vector3(0, Mathf.Clamp01(filler) * 28.5f, 0);  
        }  
          
        // In targetfilling_2 and targetfilling_3 the head sweeps from 28.5 to -28.5 degrees during
        // the first second of each 1.5 s cycle, then holds at -28.5 until the cycle restarts.
        if(currentState == State.targetfilling_2 || currentState == State.targetfilling_3)  
        {  
            headBonePivot.localEulerAngles = new Vector3(0, (Mathf.Clamp(-targetFillerValue, -1f, 1f)) * 28.5f, 0);  
        }  
           
        // show/hide targetting base  
        trainingSlider.gameObject.SetActive(currentState >= State.target && currentState <= State.training_2);  
        // The slider follows targetAngle rather than pursuitAngle; the two differ from training_2
        // on.
        trainingSlider.value = targetAngle;  
          
        // colored state  
        foreach(var colorable in trainingColorable)   {  
            // Colourables switch from color1 to color2 from training_2 onward.
            colorable.color = currentState >= State.training_2 ? color2 : color1;   
        }      
          
        // show/hide optotype  
        lineToOptotype.SetActive(currentState >= State.training_1 && currentState <= State.training_2);  
        optotypeFrame.SetActive(currentState >= State.training_1 && currentState <= State.after_training);
        // During the target-filling steps the frame moves to x = -500. The centre optotype inside
        // it shows only in targetfilling_3 while the saw is between 1 and 1.25, that is 1.0 to
        // 1.125 s into each 1.5 s cycle, when the head holds at -28.5 degrees.
        optotypeFrameTargetFilling.gameObject.SetActive(currentState >= State.targetfilling_1 && currentState <= State.targetfilling_3); 

        // fill targetfilling
        optotypeFrameTargetFilling.anchoredPosition = (currentState >= State.targetfilling_1 && currentState <= State.targetfilling_3) ? new Vector3(-500, 0, 0) : Vector3.zero;

        // center
        optotypeTargetFilling.SetActive(currentState == State.targetfilling_3 && bordersTargetFillerValue > 1 && bordersTargetFillerValue < 1.25f);
        // From after_training on, the optotype blinks, shown during the first half of every
        // second.
        optotype.SetActive(currentState >= State.after_training && (_timeElapsed % 1f < 0.5f));
          
        // In validation, non-Alpha optotypes show key and gamepad prompts whose right button
        // pulses once per second along xboxAnimation, tinting and shrinking to 90%. Alpha shows a
        // speak prompt with the letter A. Panels not switched on here keep the state the else
        // branch gave them on earlier steps.
        if(currentState == State.validation)  
        {  
            if(Variables.optotypeChoice != OptotypeManager.OptotypeType.Alpha)  
            {  
                keysPanel.SetActive(true);  
                xboxButtonsPanel.SetActive(true);  
                var interpolation2 = xboxAnimation.Evaluate(_timeElapsed % 1f);   
                keysPanel_right.color = Color.Lerp(Color.white, color2, interpolation2);   
                var scaling = Mathf.Lerp(1, 0.9f, interpolation2);   
                keysPanel_right.transform.localScale = scaling * Vector3.one;  
                xboxButtonsPanel_right.color = Color.Lerp(xboxButtonColor, color3, interpolation2);   
                xboxButtonsPanel_right.transform.localScale = scaling * Vector3.one;
            }  
            else  
            {  
                speakLetter.text = "A";  
                speakPanel.SetActive(true);  
            }  
        }  
        else  
        {  
            keysPanel.SetActive(false);  
            xboxButtonsPanel.SetActive(false);  
            speakPanel.SetActive(false);  
        }  
          
        // show validation  
        validation.SetActive(currentState >= State.end);   
    }

    protected override int StepCount()
    {
        // Counts only the steps kept by setup, so the step counter and navigation match the
        // trimmed sequence.
        return allTutorialsInOrder.Count;
    }
}
