/*
 * Shows visual-acuity optotypes and a surrounding frame on a UI canvas, sizing them in pixels from
 * a logMAR value, the viewing distance and a stored screen calibration. On Start it loads a
 * millimetre calibration value from calibration.txt beside the data folder into Variables and
 * shows the calibration panel when no positive value was loaded. CalibrateOptotypeSize stores a
 * new value and writes it back to the file. The display methods get the distance from
 * GetDistanceBetweenTrackers and the pixel size from Conversions, and the static methods reach the
 * scene objects through the singleton Instance.
 */
using UnityEngine;
using UnityEngine.UI;
using Solvira;
using Solvira.Device;
using Solvira.Device.Tracker;
using System.IO;

public class OptotypeManager : Singleton<OptotypeManager> {
    public enum OptotypeType {
        ESnellen, CLandolt, Alpha
    }

    public RectTransform optotypeFrameTransform;
    public Image optotypeFrameBackgroundImage;
    /// <summary>
    /// Indexed by the integer value of OptotypeType, so the element order must follow the enum;
    /// index 2 is treated as the Alpha image.
    /// </summary>
    public RectTransform[] optotypeTypeImageTransfrom;
    public Text optotypeAlphaText;
    public GameObject calibrationPanel;

    private string calibrationFilePath = "";

    public float debug_distance;
    public float[] debug_pixelSizes = new float[13];
    //--------------------------------------------------------------------------------------------------------------
    void Start() {
        calibrationFilePath = Application.dataPath + "/../calibration.txt";

        // Reset before loading so that a missing or unparsable file leaves the value at 0, which
        // CalibrationNeeded reports as needing calibration; parse errors are swallowed.
        Variables.calibratedMillimetersSize = 0;
        if (File.Exists(calibrationFilePath)) {
            try {
                Variables.calibratedMillimetersSize = int.Parse(File.ReadAllText(calibrationFilePath));
                Debug.Log("Calibrated size loaded : "+Variables.calibratedMillimetersSize);
            } catch(System.Exception) {

            }
        }
        calibrationPanel.SetActive(CalibrationNeeded());
    }

    void Update() {
    }
    //--------------------------------------------------------------------------------------------------------------
    public bool CalibrationNeeded() {
        return Variables.calibratedMillimetersSize <= 0;
    }
    //--------------------------------------------------------------------------------------------------------------
    public static void DisplayFrame(float logMar) {
        float distanceToScreen = GetDistanceBetweenTrackers();
        float size = Conversions.LogMarToPixels(logMar, distanceToScreen, Variables.calibratedPixelSize, Variables.calibratedMillimetersSize, 5);

        // The frame is 32 px wider than the optotype, a 16 px margin per side; for example, a 100
        // px optotype gets a 132 px frame.
        Instance.optotypeFrameTransform.sizeDelta = Vector2.one * (size+32);
        Instance.optotypeFrameTransform.gameObject.SetActive(true);
    }
    //--------------------------------------------------------------------------------------------------------------
    public static void HideFrame() {
        Instance.optotypeFrameTransform.gameObject.SetActive(false);
    }
    //--------------------------------------------------------------------------------------------------------------
    public static bool FrameDisplayed() {
        return Instance.optotypeFrameTransform.gameObject.activeSelf;
    }
    //--------------------------------------------------------------------------------------------------------------
    public static void DisplayOptotype(OptotypeType optotypeType, float logMar, float rotation, int characterCode, bool verbose = true) {
        for (int i = 0; i < Instance.optotypeTypeImageTransfrom.Length; i++) {
            Instance.optotypeTypeImageTransfrom[i].gameObject.SetActive(i == (int)optotypeType);
        }

        // The text is set for every type, not only Alpha; the code is cast straight to a
        // character, so 69 shows "E".
        Instance.optotypeAlphaText.text = ((char)characterCode).ToString();

        float distanceToScreen = GetDistanceBetweenTrackers();
        float size = Conversions.LogMarToPixels(logMar, distanceToScreen, Variables.calibratedPixelSize, Variables.calibratedMillimetersSize, 5);

        if (optotypeType == OptotypeType.Alpha) {
            // Only the Alpha image is resized here, and its rotation is forced to zero, so the
            // rotation argument has no effect on letters.
            Instance.optotypeTypeImageTransfrom[2].sizeDelta = Vector2.one * size;
            Instance.optotypeTypeImageTransfrom[2].localEulerAngles = new Vector3(0, 0, 0);

            Instance.optotypeFrameTransform.sizeDelta = Vector2.one * (size+32);

            // The scale also grows with size, size/100, so a 50 px letter gets a scale of 0.5.
            Instance.optotypeTypeImageTransfrom[2].localScale = Vector3.one * size / 100;
        } else {
            // Every image is sized and rotated, including the hidden ones, so switching type later
            // keeps a consistent size.
            foreach (RectTransform rectTransform in Instance.optotypeTypeImageTransfrom)
                rectTransform.sizeDelta = Vector2.one * size;

            Instance.optotypeFrameTransform.sizeDelta = Vector2.one * (size + 32);

            foreach (RectTransform rectTransform in Instance.optotypeTypeImageTransfrom)
                rectTransform.localEulerAngles = new Vector3(0, 0, rotation);
        }

        // A white background marks a shown optotype; HideOptotype sets the caller's colour
        // instead.
        Instance.optotypeFrameBackgroundImage.color = Color.white;

        if (verbose)
            Debug.Log("Optotype displayed : "
                +logMar.ToString("F2") +" logMAR ("+(Conversions.LogMarToDecimals(logMar)*10).ToString("F1")+ "/10), "
                + size.ToString("F2") +" px (" + Conversions.LogMarToMillimeters(logMar, distanceToScreen, 5).ToString("F2")+" mm) at "
                + distanceToScreen.ToString("F2") +" mm");
    }
    //--------------------------------------------------------------------------------------------------------------
    public static void HideOptotype(Color backgroundColor) {
        for (int i = 0; i < Instance.optotypeTypeImageTransfrom.Length; i++) {
            Instance.optotypeTypeImageTransfrom[i].gameObject.SetActive(false);
        }

        Instance.optotypeFrameBackgroundImage.color = backgroundColor;
    }
    //--------------------------------------------------------------------------------------------------------------
    public static float GetDistanceBetweenTrackers() {
        // A positive stored distance overrides tracking and is multiplied by 1000, which the log
        // treats as millimetres; for example, 2.5 becomes 2500.
        if (Variables.distanceToScreen > 0)
            return Variables.distanceToScreen * 1000;
        if (TrackerManager.Count >= 2){
            // Only x and z are kept, so the height difference between trackers 0 and 1 is ignored.
            Vector3 p1 = new Vector3(TrackerManager.GetTracker(0).position.x, 0, TrackerManager.GetTracker(0).position.z);
            Vector3 p2 = new Vector3(TrackerManager.GetTracker(1).position.x, 0, TrackerManager.GetTracker(1).position.z);

            return 1000 * Vector3.Distance(p1, p2);
        }
        // With no stored distance and fewer than two trackers, 0 is returned and passed unchecked
        // into the size conversion.
        return 0;
    }
    //--------------------------------------------------------------------------------------------------------------
    public void CalibrateOptotypeSize(InputField inputField) {
        try {
            int value = int.Parse(inputField.text);
            // Values of 10 or below are rejected and the field is cleared; input that cannot be
            // parsed is logged, and the panel stays open.
            if (value > 10) {
                Variables.calibratedMillimetersSize = value;
                File.WriteAllText(calibrationFilePath, value+"");
                calibrationPanel.SetActive(false);
            } else
                inputField.text = "";
        } catch(System.Exception exception) {
            Debug.LogException(exception);
        }
    }
    //--------------------------------------------------------------------------------------------------------------
}
