/*
 * Animates the GST tutorial preview, where the step number itself is the State: stepIndex 0 to 9
 * stands for calibration through end, in declaration order. ShowState uses the elapsed time to
 * drive the whole scene. It moves the camera, shows the calibration panels, swings the target,
 * turns the patient's head, blinks the optotype and pulses the answer prompts, choosing each by a
 * fixed step range. StepCount is the number of enum members, ten.
 */
using UnityEngine;
using Solvira;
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

/// <summary>
/// ExecuteAlways makes Unity run this component's callbacks in edit mode too, so the preview can
/// animate in the editor.
/// </summary>
[ExecuteAlways]
public class GST_TutorialManager : TutorialManager
{
    /// <summary>
    /// The numeric steps in ShowState rely on this order: 0 calibration, 1 installation, 2
    /// recenter, 3 target, 4 to 6 training, 7 after_training, 8 validation, 9 end.
    /// </summary>
    public enum State
    {
        calibration,
        installation,
        recenter,
        target,
        training_1,
        training_2,
        training_3,
        after_training,
        validation,
        end
    };

    protected override void ShowState()
    {
        if (stepIndex >= 0 && stepIndex < StepCount())
        {
            if (string.IsNullOrEmpty(Translation_Instructions_steps))
            {
                Translation_Instructions_steps = Localization.GetTranslation("instructions_steps");
            }
            // The title key comes from the enum name at stepIndex, e.g. step 4 looks up
            // step_training_1; the range check above keeps this index inside the enum.
            var title = Localization.GetTranslation("step_" + System.Enum.GetNames(typeof(State))[stepIndex]);
            subTitle.text = Translation_Instructions_steps.Replace("{0}", (stepIndex + 1).ToString()).Replace("{1}", StepCount().ToString()).Replace("{2}", title);
        }


        // float interpolation
        float interpolation = stepIndex == 0 ? 0 : (stepIndex < 9 ? (stepIndex == 1 ? (_timeElapsed * 1.5f) : (stepIndex == 8 ? (1 - _timeElapsed * 1.5f) : 1)) : 0);

        // move camera
        camera.localPosition = new Vector3(0, Mathf.Lerp(-0.75f, -1.25f, interpolation), 0);
        // interpolation is 0 on step 0 and on steps 9 and above, and 1 otherwise. It ramps from 0
        // to 1 over about 0.67 s on step 1 and back down on step 8. Mathf.Lerp clamps it to that
        // range.
        camera.parent.localEulerAngles = new Vector3(0, 0, Mathf.Lerp(5f, 17f, interpolation));

        // color screen material
        screenMaterial.color = stepIndex > 0 && stepIndex <= 1 ? new Color(0.1f, 0.1f, 0.1f) : new Color(0.9f, 0.9f, 0.9f);

        // show/hide patient
        patient.SetActive(stepIndex > 0);

        // show/hide calibrations
        screenCalibration.SetActive(stepIndex == 0);
        distanceToScreen.SetActive(stepIndex == 1);
        patientCalibration.SetActive(stepIndex == 2);

        // fill patient calibration
        patientCalibrationImage.fillAmount = (_timeElapsed % 2) / 2;

        // show/hide target
        target.gameObject.SetActive(stepIndex >= 3 && stepIndex <= 5);

        // show/hide training target base
        lineToTarget.gameObject.SetActive(stepIndex == 3);

        // moving target
        var targetAngle = stepIndex >= 3 ? Mathf.Sin(_timeElapsed * 0.75f) : 0;
        // Arms are tested top-down. Steps 8 and 9 centre the target, 6 and 7 swing it with a 2 s
        // period, and 5 uses sin(0.5t). Steps 3 and 4 follow targetAngle; before step 3 the angle
        // is 0.
        var pursuitAngle = stepIndex switch
        {
            >= 8 => 0,
            >= 6 => Mathf.Sin(_timeElapsed * 1f * Mathf.PI),
            >= 5 => Mathf.Sin(_timeElapsed * 0.5f),
            _ => targetAngle
        };
        target.anchoredPosition = new Vector2(pursuitAngle * 500, -200);
        // An angle of ±1 gives ±500 UI units of target offset and ±28.5 degrees of head yaw, with
        // up to 1.75 degrees of downward pitch at the extremes.
        headBonePivot.localEulerAngles = new Vector3(Mathf.Abs(pursuitAngle) * -1.75f, pursuitAngle * 28.5f, 0);

        // show/hide targetting base
        trainingSlider.gameObject.SetActive(stepIndex >= 3 && stepIndex <= 5);
        // The slider shows targetAngle even on step 5, where the target itself follows
        // pursuitAngle.
        trainingSlider.value = targetAngle;

        // colored state
        foreach(var colorable in trainingColorable) 
            colorable.color = stepIndex >= 5 ? color2 : color1; 
        
        // show/hide optotype
        lineToOptotype.SetActive(stepIndex == 4 || stepIndex == 5);
        optotypeFrame.SetActive(stepIndex >= 4 && stepIndex <= 7);
        // From step 7 the optotype blinks, visible during the first half of each second.
        optotype.SetActive(stepIndex >= 7 && (_timeElapsed % 1f < 0.5f));
        
        // Step 8 shows key and gamepad prompts that pulse once per second along xboxAnimation.
        // When the optotype choice is Alpha, it shows a speak prompt with the letter A instead.
        if(stepIndex == 8)
        {
            if(Variables.optotypeChoice != OptotypeManager.OptotypeType.Alpha)
            {
                keysPanel.SetActive(true);
                xboxButtonsPanel.SetActive(true);
                var interpolation2 = xboxAnimation.Evaluate(_timeElapsed % 1f); 
                keysPanel_right.color = Color.Lerp(Color.white, color2, interpolation2); 
                var scaling = Mathf.Lerp(1.0f, 0.9f, interpolation2); 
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
        validation.SetActive(stepIndex >= 9); 
    }

    protected override int StepCount()
    {
        // One step per enum member, so adding a member adds a step and shifts the numeric ranges
        // used in ShowState.
        return System.Enum.GetNames(typeof(State)).Length;
    }
}
