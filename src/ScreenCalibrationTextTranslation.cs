/*
 * Fills the calibration screen's four labels with localized text from GPv3 each time the object is
 * enabled, so a language change shows after the next re-enable.
 */
using UnityEngine;
using UnityEngine.UI;
using Solvira.PatientManager;

public class ScreenCalibrationTextTranslation : MonoBehaviour
{
	[SerializeField]
	private Text title;

	[SerializeField]
	private Text measureThis;

	[SerializeField]
	private Text answerPlaceholder;

	[SerializeField]
	private Text buttonText;

	private void OnEnable()
	{
		title.text = GPv3.GetTranslation("calibration");
		measureThis.text = GPv3.GetTranslation("measure_height_millimeters_calibration");
		answerPlaceholder.text = GPv3.GetTranslation("size_in_millimeters");
		buttonText.text = GPv3.GetTranslation("calibrate");
	}
}
