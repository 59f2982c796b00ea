/*
 * Drives a head-movement training screen: TrainingStart stores the velocity thresholds, lays out
 * the optotype frame, reticle, arrows and hint text for ProtocolManager.Instance.dva_direction,
 * then shows the reticle. Each frame, Update reads the head angle from HeadMovements and steps a
 * state machine: Displayed waits until the head is held past 20 degrees on the loading side for
 * 0.5 s, Ready waits for the angle to cross back through zero, and Finished waits 0.5 s before
 * returning to Displayed. At the crossing, a fast enough velocity spike fires
 * OnApparitionTriggered; otherwise a hint asks for a faster movement.
 */
using UnityEngine;
using UnityEngine.UI;
using Solvira;

public class DVA_OptotypeLocation : Singleton<DVA_OptotypeLocation>
{
    private bool isNeeded = false;
    private RectTransform optotypeRectTransform;
    private RectTransform frameTransform;
    [SerializeField]
    private Canvas canvasRect = default;
    [SerializeField]
    private RectTransform startingReticlePosition = default;
    [SerializeField]
    private Image fillingReticleImage = default;
    [SerializeField]
    private Image backgroundReticleImage = default;
    [SerializeField]
    private Text fasterText = default;
    [SerializeField]
    private RectTransform angleIndicator = default;
    [SerializeField]
    private RectTransform linearArrow = default;
    [SerializeField]
    private GameObject backgroundArea = default;
    [SerializeField]
    private Image tiltFillingReticle = default;
    [SerializeField]
    private RectTransform tiltTarget = default;
    [SerializeField]
    private RectTransform tiltIndicator = default;
    [SerializeField]
    private RectTransform tiltArrow = default;
    [SerializeField]
    private Text tiltFasterText = default;
    [SerializeField]
    private GameObject backgroundTiltArea = default;

    /// <summary>
    /// Describes the current movement: type chooses the head axis read from HeadMovements, and sign
    /// marks the loading side, which is any angle where angle * sign is positive.
    /// </summary>
    private struct HeadMovement
    {
        public ProtocolManager.MovementType type;
        public int sign;
    }

    private enum ReticleState
    {
        Hidden,
        Displayed,
        Ready,
        Finished
    }

    /// <summary>
    /// Set by TrainingStart; the parity of the direction picks the threshold, with an even value
    /// using _training_velocity_0 and an odd one using _training_velocity_1.
    /// </summary>
    private int _training_direction = 0;
    private int _training_velocity_0 = 0;
    private int _training_velocity_1 = 0;

    /// <summary>
    /// Degrees past which the head must be held for X and Y movements; it also scales indicator
    /// travel, so an angle of 20 puts the indicator one reticle size short of the screen edge.
    /// </summary>
    private const float linearAngle = 20;
    private const float tiltAngle = 20;
    // the position from which the movement starts. The angle is measured between the starting point and the center.
    private const float tiltReticleOffset = 1.12f;

    /// <summary>
    /// Half the screen size in pixels, taken from Screen in Start, bounding where MoveIndicators
    /// places the angle indicator.
    /// </summary>
    private float halfCanvasWidth;
    private float halfCanvasHeight;

    public UnityEngine.Events.UnityEvent<float> OnApparitionTriggered;

    private HeadMovement currentMovement;

    private ReticleState currentState = ReticleState.Hidden;
    /// <summary>
    /// Seconds the head must stay past the limit angle; aimingTimer counts down from it and drives
    /// the fill of both reticle images.
    /// </summary>
    private const float aimingTimerDefault = 0.5f;
    private float aimingTimer;
    private bool canBeDisplayed;

    private const float resetTimerDefault = 0.5f;
    private float reserTimer;

    /// <summary>
    /// True when the last Ready frame had the head on the loading side; a crossing is a frame on
    /// the other side, or at zero, right after such a frame.
    /// </summary>
    private bool previousSideIsLoadingSide;

    /// <summary>
    /// For X the angle sets a vertical offset and for Y a horizontal one, both proportional to
    /// angle / linearAngle and clamped to the half screen size; for Z the tilt indicator is rotated
    /// by the negated angle.
    /// </summary>
    private void MoveIndicators(
        float angle,
        ProtocolManager.MovementType movement
    )
    {
        float posY = 0f;
        switch (movement)
        {
            case ProtocolManager.MovementType.X:
                float currentAngleVertical = angle / linearAngle;
                posY = Mathf.Abs(startingReticlePosition.position.y);
                // For example, angle 10 with halfCanvasHeight 540 and a reticle 100 high gives 10
                // / 20 * (540 - 100) = 220; angles beyond about 24.5 hit the clamp at 540.
                posY = currentAngleVertical * (halfCanvasHeight - startingReticlePosition.rect.height);
                posY = Mathf.Clamp(posY, -halfCanvasHeight, halfCanvasHeight);
                angleIndicator.anchoredPosition = new Vector3(0, posY, 0);
                break;

            case ProtocolManager.MovementType.Y:
                float currentAngle = angle / linearAngle;
                posY = Mathf.Abs(startingReticlePosition.position.x);
                posY = currentAngle * (halfCanvasWidth - startingReticlePosition.rect.width);
                posY = Mathf.Clamp(posY, -halfCanvasWidth, halfCanvasWidth);
                angleIndicator.anchoredPosition = new Vector3(posY, 0, 0);
                break;

            case ProtocolManager.MovementType.Z:
                tiltIndicator.rotation = Quaternion.Euler(0, 0, -angle);
                break;
        }
    }

    /// <summary>
    /// Sizes itself to its first child and hides every reticle, area, arrow and hint; TrainingStart
    /// later re-shows what the chosen direction needs.
    /// </summary>
    private void Start()
    {
        optotypeRectTransform = transform.GetComponent<RectTransform>();
        frameTransform = transform.GetChild(0).GetComponent<RectTransform>();
        optotypeRectTransform.sizeDelta = frameTransform.sizeDelta;

        fillingReticleImage.enabled = false;
        backgroundReticleImage.enabled = false;
        currentState = ReticleState.Hidden;
        startingReticlePosition.gameObject.SetActive(false);
        backgroundArea.SetActive(false);
        backgroundTiltArea.SetActive(false);
        angleIndicator.gameObject.SetActive(false);

        halfCanvasWidth = Screen.width / 2f;
        halfCanvasHeight = Screen.height / 2f;

        linearArrow.gameObject.SetActive(false);
        tiltArrow.gameObject.SetActive(false);
        fasterText.enabled = false;
        tiltFasterText.enabled = false;
    }

    /// <summary>
    /// Order matters: SetPositions fills currentMovement from the protocol direction before
    /// StartDisplay reads its type to choose between the linear and the tilt visuals.
    /// </summary>
    public void TrainingStart(int direction, int velocity_0, int velocity_1)
    {
        _training_direction = direction;
        _training_velocity_0 = velocity_0;
        _training_velocity_1 = velocity_1;

        fasterText.enabled = false;
        tiltFasterText.enabled = false;

        SetPositions();
        StartDisplay();
    }

    public void StopTraining()
    {
        currentState = ReticleState.Hidden;
        fillingReticleImage.enabled = false;
        backgroundReticleImage.enabled = false;
        angleIndicator.gameObject.SetActive(false);
        startingReticlePosition.gameObject.SetActive(false);
        backgroundArea.SetActive(false);
        backgroundTiltArea.SetActive(false);
    }

    private void SetPositions()
    {
        switch (ProtocolManager.Instance.dva_direction)
        {
            case ProtocolManager.Direction.Left: UpdateLeft(); break;
            case ProtocolManager.Direction.Right: UpdateRight(); break;
            case ProtocolManager.Direction.Up: UpdateUp(); break;
            case ProtocolManager.Direction.Down: UpdateDown(); break;
            case ProtocolManager.Direction.LeftTilt: UpdateLeftTilt(); break;
            case ProtocolManager.Direction.RightTilt: UpdateRightTilt(); break;
        }
    }

    /// <summary>
    /// The checks are separate ifs, not else-ifs, so a state entered in one branch is handled again
    /// in the same frame: arming in TickReticle runs CheckCrossingCenter at once, and a crossing
    /// starts the reset countdown in that frame too.
    /// </summary>
    void Update()
    {
        if (currentState == ReticleState.Displayed)
        {
            TickReticle();
        }

        if (currentState == ReticleState.Ready)
        {
            CheckCrossingCenter();
        }

        if (currentState == ReticleState.Finished)
        {
            TickBeforeReset();
        }
    }

    /// <summary>
    /// Runs while Ready. For Right (sign -1), an angle of -25 is the loading side; if the next
    /// frame reads 3, then 3 * -1 = -3 &lt;= 0 and the crossing is handled.
    /// </summary>
    private void CheckCrossingCenter()
    {
        float angle = HeadMovements.Instance.GetHeadAngle(currentMovement.type);
        MoveIndicators(angle, currentMovement.type);

        if (previousSideIsLoadingSide && angle * currentMovement.sign <= 0)
        {
            linearArrow.gameObject.SetActive(false);
            tiltArrow.gameObject.SetActive(false);

            var speedThreshold = (_training_direction % 2 == 0) ? _training_velocity_0 : _training_velocity_1;
            // Read for the axis of ProtocolManager.CurrentTest.movement, not currentMovement.type;
            // Mathf.Abs drops the sign, so only the magnitude is compared with the threshold.
            var speedSpike = Mathf.Abs(HeadMovements.Instance.GetLastAngluarVelocitySpike(ProtocolManager.CurrentTest.movement, 500));

            if (speedSpike >= speedThreshold)
            {
                // Listeners receive the current angular velocity, not the spike that passed the
                // test.
                float speed = HeadMovements.Instance.GetAngluarVelocity(ProtocolManager.CurrentTest.movement);
                OnApparitionTriggered.Invoke(speed);
                fillingReticleImage.enabled = false;
                backgroundReticleImage.enabled = false;
                startingReticlePosition.gameObject.SetActive(false);
            }
            else
            {
                AskForFasterMovement();
            }

            // Both outcomes end in Finished, so after a slow crossing the head must again be held
            // past the limit before another try.
            reserTimer = resetTimerDefault;
            currentState = ReticleState.Finished;
        }

        // Updated on every Ready frame, so a crossing needs the previous frame on the loading
        // side; an angle of exactly zero counts as off it.
        previousSideIsLoadingSide = angle * currentMovement.sign > 0;
    }

    /// <summary>
    /// Tilt (Z) movements use the tilt area; X and Y use the linear reticle, with its fill reset to
    /// empty.
    /// </summary>
    private void StartDisplay()
    {
        currentState = ReticleState.Displayed;
        if (currentMovement.type != ProtocolManager.MovementType.Z)
        {
            fillingReticleImage.enabled = true;
            fillingReticleImage.fillAmount = 0;
            backgroundReticleImage.enabled = true;
            startingReticlePosition.gameObject.SetActive(true);
            backgroundArea.SetActive(true);
            backgroundTiltArea.SetActive(false);
        }
        else
        {
            fillingReticleImage.enabled = false;
            backgroundReticleImage.enabled = false;
            startingReticlePosition.gameObject.SetActive(false);
            backgroundArea.SetActive(false);
            backgroundTiltArea.SetActive(true);
        }
    }

    /// <summary>
    /// Indicators keep tracking the head during the wait; once reserTimer goes below zero the state
    /// returns to Displayed, where aiming starts over.
    /// </summary>
    private void TickBeforeReset()
    {
        float angle = HeadMovements.Instance.GetHeadAngle(currentMovement.type);
        MoveIndicators(angle, currentMovement.type);

        reserTimer -= Time.deltaTime;
        if (reserTimer < 0)
        {
            currentState = ReticleState.Displayed;
        }
    }

    /// <summary>
    /// Runs while Displayed: the head must stay beyond the limit angle on the loading side until
    /// aimingTimer runs out, filling both reticles in the meantime.
    /// </summary>
    private void TickReticle()
    {
        float angle = HeadMovements.Instance.GetHeadAngle(currentMovement.type);
        MoveIndicators(angle, currentMovement.type);

        float limitAngle = currentMovement.type == ProtocolManager.MovementType.Z ? tiltAngle : linearAngle;

        if (angle * currentMovement.sign > limitAngle)
        {
            aimingTimer -= Time.deltaTime;
            // Fill is 1 - timer / 0.5; after 0.2 s past the limit the timer is 0.3 and both images
            // are 40 percent full.
            tiltFillingReticle.fillAmount = fillingReticleImage.fillAmount = Mathf.Clamp01(1 - (aimingTimer / aimingTimerDefault));
            if (aimingTimer <= 0)
            {
                previousSideIsLoadingSide = true;
                currentState = ReticleState.Ready;
                linearArrow.gameObject.SetActive(true);
                tiltArrow.gameObject.SetActive(true);
                fasterText.enabled = false;
                tiltFasterText.enabled = false;

                aimingTimer = aimingTimerDefault;
            }

        }
        else
        {
            // Dropping back under the limit restarts the countdown instead of pausing it, and
            // empties both fills.
            aimingTimer = aimingTimerDefault;
            tiltFillingReticle.fillAmount = fillingReticleImage.fillAmount = 0;
        }
    }

    public void AskForFasterMovement()
    {
        if (currentMovement.type == ProtocolManager.MovementType.Z)
        {
            tiltFasterText.enabled = true;
        }
        else
        {
            fasterText.enabled = true;
        }
    }

    /// <summary>
    /// Left layout: optotype pinned to the left edge, starting reticle to the right edge of its
    /// parent, and the Y axis with sign 1, so positive Y angles are the loading side.
    /// </summary>
    private void UpdateLeft()
    {
        angleIndicator.gameObject.SetActive(true);
        optotypeRectTransform.anchorMin = new Vector2(0, 0.5f);
        optotypeRectTransform.anchorMax = new Vector2(0, 0.5f);
        optotypeRectTransform.pivot = new Vector2(0, 0.5f);
        startingReticlePosition.anchorMin = new Vector2(1, 0.5f);
        startingReticlePosition.anchorMax = new Vector2(1, 0.5f);
        startingReticlePosition.pivot = new Vector2(1, 0.5f);
        fasterText.rectTransform.anchorMin = new Vector2(0, 0.5f);
        fasterText.rectTransform.anchorMax = new Vector2(0, 0.5f);
        fasterText.rectTransform.anchoredPosition = new Vector2(-fasterText.rectTransform.rect.width / 2, 0);
        currentMovement.type = ProtocolManager.MovementType.Y;
        currentMovement.sign = 1;
        linearArrow.rotation = Quaternion.identity;
        linearArrow.anchoredPosition = new Vector2(-fasterText.rectTransform.rect.width, 0);

        backgroundArea.transform.rotation = Quaternion.Euler(new Vector3(0, 0, 0));
    }

    /// <summary>
    /// Mirror of UpdateLeft: edges swapped, sign -1 so negative Y angles load, and the arrow turned
    /// 180 degrees.
    /// </summary>
    private void UpdateRight()
    {
        angleIndicator.gameObject.SetActive(true);
        optotypeRectTransform.anchorMin = new Vector2(1, 0.5f);
        optotypeRectTransform.anchorMax = new Vector2(1, 0.5f);
        optotypeRectTransform.pivot = new Vector2(1, 0.5f);
        startingReticlePosition.anchorMin = new Vector2(0, 0.5f);
        startingReticlePosition.anchorMax = new Vector2(0, 0.5f);
        startingReticlePosition.pivot = new Vector2(0, 0.5f);
        fasterText.rectTransform.anchorMin = new Vector2(1, 0.5f);
        fasterText.rectTransform.anchorMax = new Vector2(1, 0.5f);
        fasterText.rectTransform.anchoredPosition = new Vector2(+fasterText.rectTransform.rect.width / 2, 0);
        currentMovement.type = ProtocolManager.MovementType.Y;
        currentMovement.sign = -1;
        linearArrow.rotation = Quaternion.Euler(new Vector3(0, 0, 180));
        linearArrow.anchoredPosition = new Vector2(+fasterText.rectTransform.rect.width, 0);

        backgroundArea.transform.rotation = Quaternion.Euler(new Vector3(0, 0, 0));
    }

    /// <summary>
    /// Up layout: optotype at the top edge, reticle at the bottom, the X axis with sign -1, and the
    /// background area turned 90 degrees.
    /// </summary>
    private void UpdateUp()
    {
        angleIndicator.gameObject.SetActive(true);
        optotypeRectTransform.anchorMin = new Vector2(0.5f, 1);
        optotypeRectTransform.anchorMax = new Vector2(0.5f, 1);
        optotypeRectTransform.pivot = new Vector2(0.5f, 1);
        startingReticlePosition.anchorMin = new Vector2(0.5f, 0);
        startingReticlePosition.anchorMax = new Vector2(0.5f, 0);
        startingReticlePosition.pivot = new Vector2(0.5f, 0);
        currentMovement.type = ProtocolManager.MovementType.X;
        currentMovement.sign = -1;

        fasterText.rectTransform.anchorMin = new Vector2(0.5f, 1);
        fasterText.rectTransform.anchorMax = new Vector2(0.5f, 1);

        backgroundArea.transform.rotation = Quaternion.Euler(new Vector3(0, 0, 90));
        fasterText.rectTransform.anchoredPosition = new Vector2(0, fasterText.rectTransform.rect.height / 2);
        linearArrow.rotation = Quaternion.Euler(new Vector3(0, 0, -90));
        linearArrow.anchoredPosition = new Vector2(0, 2 * fasterText.rectTransform.rect.height);
    }

    /// <summary>
    /// Mirror of UpdateUp: optotype at the bottom, reticle at the top, and sign 1 so positive X
    /// angles load.
    /// </summary>
    private void UpdateDown()
    {
        angleIndicator.gameObject.SetActive(true);
        optotypeRectTransform.anchorMin = new Vector2(0.5f, 0);
        optotypeRectTransform.anchorMax = new Vector2(0.5f, 0);
        optotypeRectTransform.pivot = new Vector2(0.5f, 0);
        startingReticlePosition.anchorMin = new Vector2(0.5f, 1);
        startingReticlePosition.anchorMax = new Vector2(0.5f, 1);
        startingReticlePosition.pivot = new Vector2(0.5f, 1);
        currentMovement.type = ProtocolManager.MovementType.X;
        currentMovement.sign = 1;

        fasterText.rectTransform.anchorMin = new Vector2(0.5f, 0);
        fasterText.rectTransform.anchorMax = new Vector2(0.5f, 0);
        fasterText.rectTransform.anchoredPosition = new Vector2(0, -fasterText.rectTransform.rect.height / 2);
        linearArrow.rotation = Quaternion.Euler(new Vector3(0, 0, 90));
        linearArrow.anchoredPosition = new Vector2(0, -2 * fasterText.rectTransform.rect.height);

        backgroundArea.transform.rotation = Quaternion.Euler(new Vector3(0, 0, 90));
    }

    /// <summary>
    /// Left tilt: optotype centred, the linear angle indicator hidden, and the Z axis with sign 1;
    /// the tilt target is turned 20 degrees, the same value as tiltAngle.
    /// </summary>
    private void UpdateLeftTilt()
    {
        angleIndicator.gameObject.SetActive(false);
        optotypeRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        optotypeRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        optotypeRectTransform.pivot = new Vector2(0.5f, 0.5f);
        currentMovement.type = ProtocolManager.MovementType.Z;
        currentMovement.sign = 1;

        fasterText.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        fasterText.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        fasterText.rectTransform.anchoredPosition = new Vector2(0, -fasterText.rectTransform.rect.height);

        tiltFillingReticle.rectTransform.parent.rotation = Quaternion.Euler(0, 0, -22.4f);
        tiltTarget.rotation = Quaternion.Euler(0, 0, 20);

        tiltArrow.rotation = Quaternion.Euler(new Vector3(0, 0, -20));
    }

    /// <summary>
    /// Mirror of UpdateLeftTilt with sign -1 and the rotations of the reticle parent and target
    /// negated.
    /// </summary>
    private void UpdateRightTilt()
    {
        angleIndicator.gameObject.SetActive(false);
        optotypeRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        optotypeRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        optotypeRectTransform.pivot = new Vector2(0.5f, 0.5f);
        currentMovement.type = ProtocolManager.MovementType.Z;
        currentMovement.sign = -1;

        fasterText.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        fasterText.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        fasterText.rectTransform.anchoredPosition = new Vector2(0, -fasterText.rectTransform.rect.height);

        tiltFillingReticle.rectTransform.parent.rotation = Quaternion.Euler(0, 0, 22.4f);
        tiltTarget.rotation = Quaternion.Euler(0, 0, -20);

        tiltArrow.rotation = Quaternion.Euler(new Vector3(0, 0, 200));
    }
}
