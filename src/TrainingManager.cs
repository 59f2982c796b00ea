using System;
using UnityEngine;
using Solvira;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using UnityEngine.EventSystems;

/// <summary>
/// Handle all the logic with the training phase before the test.
/// Require gaze load and gaze velocity to work.
/// </summary>
public class TrainingManager : Singleton<TrainingManager>
{
    /// <summary>
    /// Event raised when the training apparition is triggered by the user
    /// </summary>
    public UnityEvent<float> OnApparitionTriggered = new UnityEvent<float>();
    /// <summary>
    /// Event raised when the training just started
    /// </summary>
    public UnityEvent OnTrainingStart = new UnityEvent();
    /// <summary>
    /// Event raised when a training is triggered by the user
    /// </summary>
    public UnityEvent OnTrainingDone = new UnityEvent();
    /// <summary>
    /// Event raised when a training is juged failed
    /// </summary>
    public UnityEvent OnTrainingFailed = new UnityEvent();
    /// <summary>
    /// Enable the movement by the patient.
    /// </summary>
    public bool allowTraining = false;
    /// <summary>
    /// Enable the sound buzzer.
    /// </summary>
    public bool allowSounds = false;

    /// <summary>
    /// The movable area to represent the apparition offset.
    /// </summary>
    [SerializeField]
    private RectTransform optotypeOffset;

    [HeaderAttribute("Training")]
    public TrainingElements horizontalTraining;
    public TrainingElements verticalTraining;
    public TrainingElements tiltsTraining;

    [System.Serializable] public class TrainingElements
    {
        /// <summary>
        /// The main area of the training, which contain the target.
        /// </summary>
        public GameObject trainingGameObject;
        /// <summary>
        /// The main area of the training, which contain the target.
        /// </summary>
        public RectTransform trainingArea;
        /// <summary>
        /// The target indicator to show the patient.
        /// </summary>
        public RectTransform trainingTarget;
        /// <summary>
        /// The informative label telling the target should be shown.
        /// </summary>
        public GameObject informationLabel;
        /// <summary>
        /// The image of the target.
        /// </summary>
        public Image targetImage;
        /// <summary>
        /// The area images of the area.
        /// </summary>
        public Image[] traingingAreaImages;

        /// <summary>
        /// The image representing the head movement feedback.
        /// </summary>
        public RectTransform target;
    }

    [HeaderAttribute("Audio")]
    /// <summary>
    /// The first beep sound of the training.
    /// </summary>
    public AudioSource sourceLeft;
    /// <summary>
    /// The second beep sound of the training.
    /// </summary>
    public AudioSource sourceRight;

    private float _lastBip = 0;
    private float _timeOffset = 0;
    private float _trainingScore = 0;
    private bool _validTraining = false;
    private float _lastHeadAngle = 0;

    // Training and optotype logic
    private static List<ProtocolManager.MovementType> _alreadyShownTutorials = new List<ProtocolManager.MovementType>();
    internal float _trainingTimeElased = 0;
    internal bool _reducePopUpClosed = false;

    /// <summary>
    /// Update all the UI with the patient's head angle and other info
    /// </summary>
    void Update()
    {
        // The offset starts at -5 for a movement not yet shown, so the first five seconds are a
        // lead-in before the guided path and scoring begin.
        if (HeadMovements.Instance.calibrationDone && allowTraining)
            _timeOffset += Time.deltaTime;

        bool trainingShouldBeOn = HeadMovements.Instance.calibrationDone && allowTraining;

        // The mapping is crossed on purpose: movement Y drives the horizontal view and X drives
        // the vertical view.
        horizontalTraining.trainingGameObject.SetActive(trainingShouldBeOn && ProtocolManager.CurrentTest.movement == ProtocolManager.MovementType.Y);
        verticalTraining.trainingGameObject.SetActive(trainingShouldBeOn && ProtocolManager.CurrentTest.movement == ProtocolManager.MovementType.X);
        tiltsTraining.trainingGameObject.SetActive(trainingShouldBeOn && ProtocolManager.CurrentTest.movement == ProtocolManager.MovementType.Z);

        horizontalTraining.trainingArea.gameObject.SetActive(!IsTrainingValid());
        verticalTraining.trainingArea.gameObject.SetActive(!IsTrainingValid());
        tiltsTraining.trainingArea.gameObject.SetActive(!IsTrainingValid());

        horizontalTraining.informationLabel.gameObject.SetActive(!IsTrainingValid());
        verticalTraining.informationLabel.gameObject.SetActive(!IsTrainingValid());
        tiltsTraining.informationLabel.gameObject.SetActive(!IsTrainingValid());

        // An even direction uses the left velocity and an odd one the right velocity.
        float angularVelocity = _training_direction % 2 == 0 ? _training_velocity_0 : _training_velocity_1;

        // The phase grows with speed; at 35°/s it advances (35+5)/40 = 1 unit per second, so one
        // full back-and-forth of the target takes 2 seconds.
        float degreePath = (angularVelocity + 5) * Mathf.Abs(_timeOffset) / 40;
        // Triangle wave between 0 and 1: phase 0 gives 1, phase 1 gives 0, phase 2 gives 1 again.
        float path = Mathf.Abs(degreePath % 2 - 1);
        // Same wave shifted by half a unit and centred on zero, so its sign flips at the ends of
        // the swing, which is where a beep plays.
        float pathForBip = Mathf.Abs((degreePath + 0.5f) % 2 - 1) - 0.5f;

        // Keeps the beeps silent during the lead-in.
        if (_timeOffset < 0) pathForBip = 0f;
        horizontalTraining.trainingTarget.anchorMin = new Vector2(0.5f, 0f);
        horizontalTraining.trainingTarget.anchorMax = new Vector2(path, 1);

        verticalTraining.trainingTarget.anchorMin = new Vector2(0f, 0.5f);
        verticalTraining.trainingTarget.anchorMax = new Vector2(1f, path);

        // Maps the 0..1 path onto -20..+20 degrees for the tilt target.
        float tiltValue = (path * 40) - 20;
        tiltsTraining.trainingTarget.localEulerAngles = new Vector3(0, 0, -20 - tiltValue);
        Image tiltCircle = tiltsTraining.trainingTarget.GetComponent<Image>();
        tiltCircle.fillClockwise = tiltValue < 0;
        // A full circle is 360 degrees, so at most 20/360 of the ring is filled.
        tiltCircle.fillAmount = Mathf.Abs(tiltValue) / 360;

        // Control the beep sounds.
        if (HeadMovements.Instance.calibrationDone && allowSounds)
        {
            // Plays once per sign change; storing the last value stops the sound from repeating
            // every frame on the same side.
            if (pathForBip > 0 && _lastBip <= 0)
            {
                sourceLeft.Play();
                _lastBip = pathForBip;
            }
            else if (pathForBip < 0 && _lastBip >= 0)
            {
                sourceRight.Play();
                _lastBip = pathForBip;
            }
        }

        // Update head schematics positions
        horizontalTraining.target.gameObject.SetActive(trainingShouldBeOn && !IsTrainingValid());
        horizontalTraining.target.localEulerAngles = new Vector3(0, 0, 0);
        horizontalTraining.target.anchorMax = horizontalTraining.target.anchorMin = new Vector2(0.5f, 0.5f);
        verticalTraining.target.gameObject.SetActive(trainingShouldBeOn && !IsTrainingValid());
        verticalTraining.target.localEulerAngles = new Vector3(0, 0, 0);
        verticalTraining.target.anchorMax = verticalTraining.target.anchorMin = new Vector2(0.5f, 0.5f);

        tiltsTraining.target.gameObject.SetActive(trainingShouldBeOn && !IsTrainingValid());
        tiltsTraining.target.localEulerAngles = new Vector3(0, 0, 0);

        float angle = HeadMovements.Instance.GetHeadAngle(ProtocolManager.CurrentTest.movement);

        switch (ProtocolManager.CurrentTest.movement)
        {
            case ProtocolManager.MovementType.X:
                // Sixty degrees span the whole bar: ±30° reaches an edge, e.g. 15° sits at 0.75.
                verticalTraining.target.anchorMax = verticalTraining.target.anchorMin = new Vector2(0, Mathf.Clamp01(0.5f + angle / 60));
                break;

            case ProtocolManager.MovementType.Y:
                horizontalTraining.target.anchorMax = horizontalTraining.target.anchorMin = new Vector2(Mathf.Clamp01(0.5f + angle / 60), 1f);
                break;

            case ProtocolManager.MovementType.Z:
                tiltsTraining.target.localEulerAngles = new Vector3(0, 0, -angle);
                break;

            default:
                horizontalTraining.target.localEulerAngles = new Vector3(0, 0, -HeadMovements.Instance.GetHeadAngles().z);
                horizontalTraining.target.anchorMax = horizontalTraining.target.anchorMin = new Vector2(
                    Mathf.Clamp01(0.5f + HeadMovements.Instance.GetHeadAngles().y / 60),
                    Mathf.Clamp01(0.5f + HeadMovements.Instance.GetHeadAngles().x / 60)
                );
                break;
        }

        // Control progression and color changes in training imagery
        ColorUtility.TryParseHtmlString("#1FA4DE", out Color color1);
        ColorUtility.TryParseHtmlString("#EC641A", out Color color2);

        int velocity = _training_direction % 2 == 0 ? _training_velocity_0 : _training_velocity_1;

        // Compares the most recent velocity spike (window argument 500) with the required speed
        // for the current direction.
        bool isValid = Mathf.Abs(HeadMovements.Instance.GetLastAngluarVelocitySpike(ProtocolManager.CurrentTest.movement, 500)) >= velocity;
        Color c = isValid ? color1 : color2;
        // Dims the colours during the lead-in.
        c.a = _timeOffset < 0 ? 0.25f : 1;
        horizontalTraining.targetImage.color = c;
        foreach (Image img in horizontalTraining.traingingAreaImages)
        {
            if (img != horizontalTraining.targetImage)
                img.color = c;
        }
        verticalTraining.targetImage.color = c;
        foreach (Image img in verticalTraining.traingingAreaImages)
        {
            if (img != verticalTraining.targetImage)
                img.color = c;
        }
        tiltsTraining.targetImage.color = c;
        foreach (Image img in tiltsTraining.traingingAreaImages)
        {
            if (img != tiltsTraining.targetImage)
                img.color = c;
        }

        float successDuration = 3;
        float failDuration = 2;
        // When the head is too slow, the score only drops while it is within 15 degrees of centre,
        // so the pauses at the turning points are not penalised.
        if (isValid)
            _trainingScore = Mathf.Clamp(_trainingScore + Time.deltaTime, 0, successDuration);
        else if (Mathf.Abs(angle) < 15)
            _trainingScore = Mathf.Clamp(_trainingScore - Time.deltaTime, 0, successDuration);

        if (_timeOffset > 0)
            _trainingTimeElased += Time.deltaTime;

        // Hysteresis: the score must reach 3 to become valid and fall to 2 or below to fail, so it
        // does not flicker around one threshold. Each event fires only on a change of state.
        if (_trainingScore >= successDuration)
        {
            if (!_validTraining)
                OnTrainingDone.Invoke();
            _validTraining = true;
        }

        if (_trainingScore <= failDuration)
        {
            if (_validTraining)
                OnTrainingFailed.Invoke();
            _validTraining = false;
        }

        // An optotype appears when the sign of the head angle changes, meaning the head crosses
        // the centre at valid speed.
        if (_validTraining && isValid && _lastHeadAngle * angle < 0)
        {
            TriggerApparition();
        }

        // A zero angle is not stored, so the next crossing is still compared with the last side
        // the head was on.
        if (angle != 0)
            _lastHeadAngle = angle;
    }

    /// <summary>
    /// Core function to start the training
    /// </summary>
    public void StartTraining(int training_direction, int velocity_left, int velocity_right)
    {
        optotypeOffset.anchorMin = new Vector2(0.5f, 0.5f);
        optotypeOffset.anchorMax = new Vector2(0.5f, 0.5f);
        optotypeOffset.pivot = new Vector2(0.5f, 0.5f);
        // The lead-in is only given the first time a movement type is trained. The list is static,
        // so it lasts across instances and scenes.
        _timeOffset = _alreadyShownTutorials.Contains(ProtocolManager.CurrentTest.movement) ? 0 : -5;
        _lastBip = 0;
        _trainingScore = 0;
        _validTraining = false;
        _lastHeadAngle = 0;
        _trainingTimeElased = 0;
        _reducePopUpClosed = false;
        allowTraining = true;
        allowSounds = true;

        if (!_alreadyShownTutorials.Contains(ProtocolManager.CurrentTest.movement))
            _alreadyShownTutorials.Add(ProtocolManager.CurrentTest.movement);

        UIManager.Instance.popUpLowSpeed.SetActive(false);

        _training_direction = training_direction;
        _training_velocity_0 = velocity_left;
        _training_velocity_1 = velocity_right;

        Debug.Log("Start training with direction : " + _training_direction + " (" + _training_velocity_0 + "°/s and " + _training_velocity_1 + "°/s)");
        OnTrainingStart?.Invoke();
    }

    private int _training_direction = 0;
    private int _training_velocity_0 = 0;
    private int _training_velocity_1 = 0;

    /// <summary>
    /// Core function to stop the training.
    /// </summary>
    public void StopTraining()
    {
        _timeOffset = 0;
        _lastBip = 0;
        _trainingScore = 0;
        _validTraining = false;
        _lastHeadAngle = 0;
        allowTraining = false;
        allowSounds = false;

        UIManager.Instance.popUpLowSpeed.SetActive(false);
    }

    /// <summary>
    /// Return if the training should be considered as valid or invalid.
    /// </summary>
    public bool IsTrainingValid()
    {
        return _validTraining;
    }

    /// <summary>
    /// Trigger the apparition of the optotype.
    /// </summary>
    private void TriggerApparition()
    {
        float angularVelocity = HeadMovements.Instance.GetAngluarVelocity(ProtocolManager.CurrentTest.movement);
        OnApparitionTriggered.Invoke(angularVelocity);
    }

    /// <summary>
    /// Tell if the training was taking more than 10 seconds.
    /// </summary>
    public bool IsTrainingIsTooLong()
    {
        // The timer only counts after the lead-in, so this is ten seconds of actual training.
        return HeadMovements.Instance.calibrationDone && allowTraining && !_reducePopUpClosed && _trainingTimeElased > 10;
    }
}
