/*
 * Runs the same six-step tutorial layout, with steps ordered by State and counted by StepCount.
 * ShowState maps the inherited stepIndex and _timeElapsed to the subtitle, camera pose and visible
 * demonstration objects. Here the optotype stays visible for its whole step. [ExecuteAlways] makes
 * the component's Unity callbacks also run in the editor outside Play mode.
 */
using System;
using UnityEngine;
using Solvira.PatientManager;
using Solvira.Utility;

[ExecuteAlways]
public class SVA_TutorialManager : TutorialManager
{
	public enum State
	{
		calibration,
		installation,
		recenter,
		optotype,
		validation,
		end
	}

	protected override void ShowState()
	{
		if (stepIndex >= 0 && stepIndex < StepCount())
		{
			if (string.IsNullOrEmpty(Translation_Instructions_steps))
			{
				Translation_Instructions_steps = Solvira.Utility.UI.Localization.GetTranslation("instructions_steps");
			}
			// The enum name at stepIndex forms the key, e.g. stepIndex 0 gives "step_calibration",
			// so State's order must match the step order.
			string translation = GPv3.GetTranslation("step_" + Enum.GetNames(typeof(State))[stepIndex]);
			subTitle.text = Translation_Instructions_steps.Replace("{0}", (stepIndex + 1).ToString()).Replace("{1}", StepCount().ToString()).Replace("{2}", translation);
		}
		// A camera blend of 0 at calibration and end, ramping up in installation and down in
		// validation at 1.5 per time unit, and held at 1 between; Lerp clamps it to 0..1.
		float num = ((stepIndex == 0 || stepIndex >= 5) ? 0f : ((stepIndex == 1) ? (_timeElapsed * 1.5f) : ((stepIndex != 4) ? 1f : (1f - _timeElapsed * 1.5f))));
		camera.localPosition = new Vector3(0f, Mathf.Lerp(-0.75f, -1.25f, num), 0f);
		camera.parent.localEulerAngles = new Vector3(0f, 0f, Mathf.Lerp(5f, 17f, num));
		// Only the installation step darkens the screen.
		screenMaterial.color = ((stepIndex > 0 && stepIndex <= 1) ? new Color(0.1f, 0.1f, 0.1f) : new Color(0.9f, 0.9f, 0.9f));
		patient.SetActive(stepIndex > 0);
		screenCalibration.SetActive(stepIndex == 0);
		distanceToScreen.SetActive(stepIndex == 1);
		patientCalibration.SetActive(stepIndex == 2);
		// Loops from empty to full every 2 time units.
		patientCalibrationImage.fillAmount = _timeElapsed % 2f / 2f;
		optotypeFrame.SetActive(stepIndex == 3);
		optotype.SetActive(stepIndex == 3);
		if (stepIndex == 4)
		{
			// Alpha optotypes show a spoken-letter prompt; all others show pulsing key and
			// controller prompts.
			if (Variables.optotypeChoice != OptotypeManager.OptotypeType.Alpha)
			{
				keysPanel.SetActive(true);
				xboxButtonsPanel.SetActive(true);
				float t = xboxAnimation.Evaluate(_timeElapsed % 1f);
				keysPanel_right.color = Color.Lerp(Color.white, color2, t);
				float num2 = Mathf.Lerp(1f, 0.9f, t);
				keysPanel_right.transform.localScale = num2 * Vector3.one;
				xboxButtonsPanel_right.color = Color.Lerp(xboxButtonColor, color3, t);
				xboxButtonsPanel_right.transform.localScale = num2 * Vector3.one;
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
		validation.SetActive(stepIndex >= 5);
	}

	protected override int StepCount()
	{
		return Enum.GetNames(typeof(State)).Length;
	}
}
