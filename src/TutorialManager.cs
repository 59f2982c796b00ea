/*
 * Abstract base for step-by-step tutorial screens. Subclasses supply the number of steps through
 * StepCount and draw step-specific visuals in ShowState. Each frame, Update polls keyboard and
 * joystick keys to move between steps. It then syncs the step toggles and instruction panels and
 * measures the time spent on the current step before calling ShowState. SetStep is the single
 * place where the index changes: it clamps the index, restarts the step timer and restyles the
 * next button.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Solvira;

/// <summary>
/// Manager of all tutorial visuals. Contains the instructions and visual elements of each instructions.
/// </summary>
public abstract class TutorialManager : MonoBehaviour
{
    public int stepIndex;
    public Text subTitle;
    public Button previousButton, nextButton;

    public GameObject patient;
    public Material screenMaterial;
    public GameObject distanceToScreen;
    public GameObject lineToTarget;
    public GameObject lineToOptotype;
    public GameObject screenCalibration;
    public RectTransform target;
    public Transform headBonePivot;

    public Slider trainingSlider;
    public Graphic[] trainingColorable;
    public GameObject optotypeFrame;

    public GameObject optotype;

    public GameObject keysPanel;
    public Image keysPanel_right;

    public GameObject xboxButtonsPanel;
    public Image xboxButtonsPanel_right;
    public Text xboxButtonsPanel_right_text;

    public AnimationCurve xboxAnimation;

    public GameObject speakPanel;
    public Text speakLetter;

    public Toggle[] toggles;

    public GameObject[] instructions;

    public Transform camera;

    public GameObject patientCalibration;
    public Image patientCalibrationImage;

    public GameObject validation;

    protected Color xboxButtonColor = new Color(0.2f, 0.2f, 0.2f);
    protected bool needsNewLetter = true;

    public Color color1, color2, color3;

    protected int fontSizeXboxButton;
    protected string Translation_Instructions_steps;

    /// <summary>
    /// Static, so the flag is shared by every tutorial instance. It is set when one instance is
    /// enabled and cleared when any instance is disabled.
    /// </summary>
    protected static bool _opened = false;
    public static bool Opened { get { return _opened; } }

    protected DateTime _time;
    protected float _timeElapsed;

    protected virtual void OnEnable()
    {
        // Each later call overrides the earlier one. The screen starts at step 0, moves to 1 when
        // no calibration is needed, and moves to 3 when a test beyond the first is running.
        // SetStep clamps these, so with the default single step all of them land on 0.
        SetStep(0);
        if (!OptotypeManager.Instance.CalibrationNeeded()) SetStep(1);
        if (ProtocolManager.Instance._currentTestIndex > 0) SetStep(3);

        _opened = true;
    }

    private void OnDisable()
    {
        _opened = false;
    }

    protected virtual void Start()
    {
        Translation_Instructions_steps = Solvira.Utility.UI.Localization.GetTranslation("instructions_steps");
        fontSizeXboxButton = xboxButtonsPanel_right_text.fontSize;
    }

    protected virtual void Update()
    {
        // Keys are checked before the button states are refreshed, so navigation by keyboard or
        // joystick works whatever the buttons' interactable state.
        if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.JoystickButton0))
        {
            OnNextPressed();
        }
        if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.JoystickButton1))
        {
            OnPreviousPressed();
        }

        previousButton.interactable = stepIndex > 0;
        nextButton.interactable = true;

        // Bounds check lets a subclass have fewer toggles than steps. Steps without a toggle leave
        // the toggles unchanged.
        if (stepIndex >= 0 && stepIndex < toggles.Length) toggles[stepIndex].isOn = true;
        for (int i = 0; i < instructions.Length; i++)
        {
            instructions[i].SetActive(i == stepIndex);
            // Only the visible panel is rebuilt, so its layout is correct on the frame it becomes
            // active.
            if (i == stepIndex) LayoutRebuilder.ForceRebuildLayoutImmediate(instructions[i].GetComponent<RectTransform>());
        }

        // Uses wall-clock time since the last SetStep, so the value is unaffected by
        // Time.timeScale and restarts at 0 on every step change.
        _timeElapsed = (float)(DateTime.Now - _time).TotalSeconds;

        ShowState();
    }

    protected virtual void ShowState()
    {

    }

    /// <summary>
    /// Default of one step, which makes every index clamp to 0 until a subclass overrides it.
    /// </summary>
    protected virtual int StepCount()
    {
        return 1;
    }

    public virtual void OnNextPressed()
    {
        // With 4 steps and stepIndex 3, 3 + 1 >= 4, so the index resets to 0 and the object is
        // disabled. OnDisable then clears Opened.
        if (stepIndex + 1 >= StepCount())  // fin du tutoriel
        {
            SetStep(0);
            gameObject.SetActive(false);
        }
        else
        {
            SetStep(stepIndex + 1);
        }
    }

    public virtual void OnPreviousPressed()
    {
        if (stepIndex > 0)
        {
            SetStep(stepIndex - 1);
        }
    }

    public virtual void SetStep(int index)
    {
        _time = DateTime.Now;

        // Keeps the index inside the step range: with 4 steps, 5 becomes 3 and -1 becomes 0.
        stepIndex = Mathf.Clamp(index, 0, StepCount() - 1);

        // update button texts
        nextButton.transform.GetChild(0).gameObject.SetActive(stepIndex < StepCount() - 1);
        // The first child is shown on every step but the last and the second only on the last. The
        // button color follows the same split between color1 and color2.
        nextButton.transform.GetChild(1).gameObject.SetActive(stepIndex == StepCount() - 1);
        nextButton.GetComponent<Image>().color = stepIndex < StepCount() - 1 ? color1 : color2;
    }
}
