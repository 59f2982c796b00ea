/*
 * Runs a sequence of visual tests as a per-frame state machine in one Unity component and reports
 * their results before the application quits. Once the patient link initializes, CreateTestList
 * queues the enabled tests. Update then waits for trackers, calibration and the connection, starts
 * the current test when StartExercice has set ReadyToStart, and otherwise passes control to that
 * test's update routine. Each test shows optotypes, reads the answer through CommonVerification,
 * records a raw result and adapts its next stimulus, then its stop routine publishes results and
 * calls TestEnded to advance _currentTestIndex. In automatic mode one test's outcome, stored in
 * Variables, seeds the starting values of the tests after it, and WantsToQuit holds the final quit
 * until the data is sent.
 */
using System.Collections;
using System.Collections.Generic;
using Solvira;
using PatientManager = Solvira.PatientManager;
using System;
using UnityEngine;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine.Events;

/// <summary>
/// The Singleton base provides the static Instance used throughout, including by CurrentTest and by
/// the Instance-qualified field reads in the start routines.
/// </summary>
public class ProtocolManager : Singleton<ProtocolManager>
{
    /// <summary>
    /// One queued entry: which test to run and, for GST and DVA, which axis pair it covers; the
    /// one-argument constructor uses All, which the SVA and PTT routines here do not read.
    /// </summary>
    [Serializable]
    public class TestInfo
    {
        public TestType test;
        public MovementType movement;
        public TestInfo(TestType test)
        {
            this.test = test;
            movement = MovementType.All;
        }
        public TestInfo(TestType test, MovementType movement)
        {
            this.test = test;
            this.movement = movement;
        }
    }

    /// <summary>
    /// State of a test.
    /// </summary>
    public enum State
    {
        /// <summary>
        /// Instructions and EndOfTest make Update hide the frame and idle; ReadyToStart makes the
        /// next Update start the current test; Playing and Paused are the two phases each test's
        /// update routine switches between.
        /// </summary>
        Instructions,
        Playing,
        Paused,
        ReadyToStart,
        EndOfTest
    }
    /// <summary>
    /// Type of test.
    /// </summary>
    public enum TestType
    {
        /// <summary>
        /// Update, Valid and Invalid treat None as a no-op.
        /// </summary>
        None,
        SVA,
        PTT,
        GST,
        DVA
    }
    /// <summary>
    /// Type of movement used for movements tests.
    /// </summary>
    public enum MovementType
    {
        /// <summary>
        /// Values start at 1 so that (movement - 1) * 2 maps X to Up (0), Y to Left (2) and Z to
        /// LeftTilt (4), the first direction of each pair.
        /// </summary>
        X = 1,
        Y,
        Z,
        All
    }
    /// <summary>
    /// Direction of the test.
    /// </summary>
    public enum Direction
    {
        /// <summary>
        /// Directions come in pairs, an even member followed by its opposite odd member; even
        /// directions use the _0 velocity and acuity slots, odd ones the _1 slots, and the opposite
        /// side is found by adding or subtracting one.
        /// </summary>
        Up = 0,
        Down,
        Left,
        Right,
        LeftTilt,
        RightTilt
    }

    #region Base variables

    /// <summary>
    /// List of the tests to be performed.
    /// </summary>
    internal List<TestInfo> _testList = new List<TestInfo>();
    /// <summary>
    /// Index of the current test performed.
    /// </summary>
    internal int _currentTestIndex;
    /// <summary>
    /// Written by the start, pause and end routines and read by Update to decide whether to idle,
    /// start a test or run the current test's update.
    /// </summary>
    internal State _state { get; set; }

    #endregion

    #region Automatic

    /// <summary>
    /// Registers the quit hook and defers building the test list until the patient link reports
    /// initialization; until then the list is empty, so Update stops at its index check.
    /// </summary>
    protected override void Awake()
    {
        // The seed is the clock's millisecond part, a value from 0 to 999, which varies the
        // optotype rotations and letters between runs.
        UnityEngine.Random.InitState(System.DateTime.Now.Millisecond);
        base.Awake();
        // Hooks the quit request so results can be sent before the process exits; see WantsToQuit.
        Application.wantsToQuit += WantsToQuit;

        // Cleared so that quitting before any test has ended skips sending; TestEnded sets it back
        // to true.
        PersistentSingleton<Variables>.Instance.saveResults = false;
        // The list is built inside this listener, so its contents reflect the Variables values at
        // the moment the link initializes; entries are appended to whatever the list already
        // holds.
        PatientManager.Communication.OnInitialization.AddListener(() =>
        {
            // WantsToQuit sends its own session-generation request after the parameters and
            // results.
            PatientManager.Communication.SetGenerateSessionAtEnd(false);
            CreateTestList();
        });
    }

    private void Start()
    {
        OptotypeManager.HideFrame();
        // One tracker is required when a screen distance is configured (distanceToScreen above 0),
        // otherwise two; Update reapplies this every frame so a later change to the distance takes
        // effect.
        Solvira.Device.Tracker.TrackerManager.Instance.trackersRequired = Variables.distanceToScreen > 0f ? 1 : 2;
    }

    /// <summary>
    /// Inspector context-menu action that does nothing on an empty list; if the removed entry was
    /// the current one, _currentTestIndex then equals the count and Update stops dispatching.
    /// </summary>
    [ContextMenu("Remove last test in protocol list")]
    public void RemoveTestInList()
    {
        if (_testList.Count > 0)
            _testList.RemoveAt(_testList.Count - 1);
    }

    /// <summary>
    /// Update on which we display some messages on pending tasks.
    /// </summary>
    private void Update()
    {
        // The engine's quit must be called on the main thread, once WantsToQuit's sends are done.
        if (_dataSent) Application.Quit();

        // Milliseconds since the last waiting message; growth stops at 30000 so the value stays
        // bounded while idle, and the 500 ms checks below limit each waiting log to about two
        // lines a second.
        if (_timeSinceLastMessage < 30000f) _timeSinceLastMessage += Time.deltaTime * 1000;

        Solvira.Device.Tracker.TrackerManager.Instance.trackersRequired = Variables.distanceToScreen > 0f ? 1 : 2;

        // The waits are checked in order (trackers, calibration, connection), and each returns
        // early, so a running test's update routine is skipped on every frame where one of them is
        // unmet.
        if (Solvira.Device.Tracker.TrackerManager.Count < Solvira.Device.Tracker.TrackerManager.Instance.trackersRequired)
        {
            if (_timeSinceLastMessage > 500f)
            {
                Debug.LogError("Waiting for trackers");
                _timeSinceLastMessage = 0f;
            }
            return;
        }

        if (OptotypeManager.Instance.CalibrationNeeded())
        {
            if (_timeSinceLastMessage > 500f)
            {
                Debug.LogError("Waiting for calibration");
                _timeSinceLastMessage = 0f;
            }
            return;
        }

        if (!PatientManager.Communication.CommunicationEtablished)
        {
            if (_timeSinceLastMessage > 500f)
            {
                Debug.LogError("Waiting for Solvira connection");
                _timeSinceLastMessage = 0f;
            }
            return;
        }

        // Past the last test nothing more is dispatched; this also covers the empty list before
        // initialization.
        if (_currentTestIndex >= _testList.Count) return;

        // Between tests the frame stays hidden until StartExercice moves the state to
        // ReadyToStart.
        if (_state == State.Instructions || _state == State.EndOfTest)
        {
            OptotypeManager.HideFrame();
            return;
        }
        // StartNextTest sets Playing and runs the test's start routine, so this branch runs once
        // per test.
        if (_state == State.ReadyToStart)
        {
            Debug.Log("StartNextTest");
            StartNextTest();
            return;
        }
        else
        {
            // Both Playing and Paused reach this switch; each update routine handles the two
            // states itself.
            switch (_testList[_currentTestIndex].test) {
                case TestType.None: break;
                case TestType.SVA: SVA_Update(); break;
                case TestType.PTT: PTT_Update(); break;
                case TestType.GST: GST_Update(); break;
                case TestType.DVA: DVA_Update(); break;
            }

        }
    }

    /// <summary>
    /// Same lookup as CurrentTest; since TestEnded has already advanced the index, this is the test
    /// the next StartExercice will run, and it is null once the index passes the last entry.
    /// </summary>
    internal TestInfo GetNextTest()
    {
        if (_currentTestIndex < 0 || _currentTestIndex >= _testList.Count) return null;
        return _testList[_currentTestIndex];
    }

    /// <summary>
    /// Arms the current test; the next Update that passes all the waits starts it.
    /// </summary>
    internal void StartExercice()
    {
        _state = State.ReadyToStart;
    }

    /// <summary>
    /// Null when the index is outside the list; StartNextTest, TestEnded, Valid and Invalid
    /// dereference it directly and so need a current test.
    /// </summary>
    internal static TestInfo CurrentTest
    {
        get
        {
            if (Instance._currentTestIndex < 0 || Instance._currentTestIndex >= Instance._testList.Count) return null;
            return Instance._testList[Instance._currentTestIndex];
        }
    }

    /// <summary>
    /// Indexes the list without a bounds check, so it throws when no test is current, for example
    /// once the index has moved past the last entry.
    /// </summary>
    public bool CurrentTestIsDVA()
    {
        if (Instance._testList[Instance._currentTestIndex].test == TestType.DVA)
            return true;
        else
            return false;
    }
    #endregion

    /// <summary>
    /// Creates the list of tests the user will have to go through, depending on the values in the selected parameters.
    /// </summary>
    private void CreateTestList()
    {
        Debug.Log("Test list creation");

        // The order is fixed as SVA, PTT, GST, DVA, so in automatic mode each test's results are
        // ready before the tests TestEnded seeds from them.
        if (Variables.enable_sva) _testList.Add(new TestInfo(TestType.SVA));
        if (Variables.enable_ptt) _testList.Add(new TestInfo(TestType.PTT));
        if (Variables.enable_gst) {
            // The initial movement picks the axes: All queues Y, then X, then Z when tilts are
            // enabled, and a single axis queues only that axis. Example: All with enable_tilts
            // false queues GST Y and GST X.
            MovementType firstMov = Variables.gst_intialMovement;
            if (firstMov == MovementType.All || firstMov == MovementType.Y) _testList.Add(new TestInfo(TestType.GST, MovementType.Y));
            if (firstMov == MovementType.All || firstMov == MovementType.X) _testList.Add(new TestInfo(TestType.GST, MovementType.X));
            if ((firstMov == MovementType.All && Variables.enable_tilts) || firstMov == MovementType.Z) _testList.Add(new TestInfo(TestType.GST, MovementType.Z));
        }
        if (Variables.enable_dva) {
            // Same axis selection as GST, read from the DVA setting; an explicit Z is queued
            // whatever enable_tilts says.
            MovementType firstMov = Variables.dva_intialMovement;
            if (firstMov == MovementType.All || firstMov == MovementType.Y) _testList.Add(new TestInfo(TestType.DVA, MovementType.Y));
            if (firstMov == MovementType.All || firstMov == MovementType.X) _testList.Add(new TestInfo(TestType.DVA, MovementType.X));
            if ((firstMov == MovementType.All && Variables.enable_tilts)|| firstMov == MovementType.Z) _testList.Add(new TestInfo(TestType.DVA, MovementType.Z));
        }
    }

    /// <summary>
    /// Starts the current test performed.
    /// </summary>
    private void StartNextTest()
    {
        // Playing is set before the start routine runs; each start routine also sets the state
        // itself.
        _state = State.Playing;
        Debug.Log("New test selected : " + _currentTestIndex);

        // CurrentTest is dereferenced directly; Update's index check guarantees a current test on
        // this path.
        switch (CurrentTest.test)
        {
            case TestType.SVA:
                SVA_Start();
                break;
            case TestType.PTT:
                PTT_Start();
                break;
            case TestType.GST:
                GST_Start();
                break;
            case TestType.DVA:
                DVA_Start();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Called at the end of a test.
    /// </summary>
    private void TestEnded()
    {
        // Marks that there is something to send, so WantsToQuit will hold the quit until the send
        // has run.
        PersistentSingleton<Variables>.Instance.saveResults = true;
        _state = State.EndOfTest;
        OptotypeManager.HideFrame();
        UIManager.Instance.CloseValidationPanel();
        Debug.Log("Test ended");

        // In automatic mode each test seeds later ones: SVA sets the acuity of PTT, GST and DVA,
        // PTT their processing time, and GST the DVA velocities.
        if (Variables.automaticTest)
        {
            switch (CurrentTest.test)
            {
                case TestType.SVA:
                    // Acuity plus 0.2 logMAR, clamped to [-0.3, 1]; for example 0.1 gives 0.3 and
                    // 0.9 gives 1.
                    Variables.ptt_visualAcuity = Mathf.Clamp(Variables.values.sva.visualAcuity + 0.2f, -0.3f, 1f);
                    Variables.gst_visualAcuity = Mathf.Clamp(Variables.values.sva.visualAcuity + 0.2f, -0.3f, 1f);
                    Variables.dva_visualAcuity = Mathf.Clamp(Variables.values.sva.visualAcuity + 0.2f, -0.3f, 1f);

                    Debug.Log($"SVA ended. Values assigned:\nPTT: {Variables.ptt_visualAcuity}\nGST: {Variables.gst_visualAcuity}\nDVA: {Variables.dva_visualAcuity}");
                    break;
                case TestType.PTT:
                    Variables.gst_visualProcessingTime = Variables.values.ptt.visualProcessingTime;
                    Variables.dva_visualProcessingTime = Variables.values.ptt.visualProcessingTime;

                    Debug.Log($"PPT ended. Values assigned:\nGST: {Variables.gst_visualProcessingTime}\nDVA: {Variables.dva_visualProcessingTime}");
                    break;
                case TestType.GST:
                    // Each GST velocity is taken as an absolute value and clamped in tens, 7 to 30
                    // here, giving 70 to 300 like ClampedTargetVelocity in high-performance mode.
                    // Example: -245 gives 24.5, so 245; 40 gives 4, raised to 7, so 70.
                    if(Variables.highPerformances)
                    {
                        Variables.dva_leftVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.leftVelocity / 10), 7, 30);
                        Variables.dva_rightVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.rightVelocity / 10), 7, 30);
                        Variables.dva_leftTiltVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.leftTiltVelocity / 10), 7, 30);
                        Variables.dva_rightTiltVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.rightTiltVelocity / 10), 7, 30);
                        Variables.dva_upVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.upVelocity / 10), 7, 30);
                        Variables.dva_downVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.downVelocity / 10), 7, 30);
                    }
                    else
                    {
                        // Same conversion with 1 to 15, that is 10 to 150; for example 180 gives
                        // 18, cut to 15, so 150.
                        Variables.dva_leftVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.leftVelocity / 10), 1, 15);
                        Variables.dva_rightVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.rightVelocity / 10), 1, 15);
                        Variables.dva_leftTiltVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.leftTiltVelocity / 10), 1, 15);
                        Variables.dva_rightTiltVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.rightTiltVelocity / 10), 1, 15);
                        Variables.dva_upVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.upVelocity / 10), 1, 15);
                        Variables.dva_downVelocity = 10 * Mathf.Clamp(Mathf.Abs(Variables.values.gst.downVelocity / 10), 1, 15);
                    }
                        Debug.Log($"DVA ended. Values assigned:\nLeft - Right: {Variables.dva_leftVelocity}, {Variables.dva_rightVelocity}\nUp - Down: {Variables.dva_upVelocity}, {Variables.dva_downVelocity}\nTilts: {Variables.dva_leftTiltVelocity}, {Variables.dva_rightTiltVelocity}");
                    break;

                default: break;
            }
        }

        // The index moves only after the copy above, which reads CurrentTest and so still sees the
        // test that just ended. Reaching the count quits; otherwise _state stays EndOfTest until
        // StartExercice.
        _currentTestIndex++;
        if (_currentTestIndex == _testList.Count)
        {
            AssessmentEnded();
        }
    }
    /// <summary>
    /// Called at the end of the assessment.
    /// </summary>
    private void AssessmentEnded()
    {
        Debug.Log("Assessment ended");
        // Quitting triggers WantsToQuit, which sends the data first because TestEnded has set
        // saveResults.
        Application.Quit();
    }

    /// <summary>
    /// Abandons the remaining tests by quitting the application.
    /// </summary>
    public void AbandonTests()
    {
        // Takes the same quit path, so results are sent only if at least one test has ended.
        Application.Quit();
    }

    /// <summary>
    /// Normalized difference (b - a) / (a + b), or 0 when the sum is zero. Example: a = 120 and b =
    /// 80 give -40 / 200 = -0.2; for non-negative inputs the result lies in [-1, 1] and its sign
    /// shows which side is larger.
    /// </summary>
    private float CalculateSymmetry(float a, float b)
    {
        float sum = b + a;
        return sum == 0 ? 0 : (b - a) / sum;
    }

    /// <summary>
    /// Called when the PC tries to quit to send DATA to the Solvira.
    /// </summary>
    private bool WantsToQuit()
    {
        Debug.Log("Quit has been triggered");
        // Quit is refused once so the parameters, the results and the session-generation request
        // can be sent first, in that order. After sending, Update calls Quit again on the main
        // thread, and this time _dataSent lets the quit go through. A failed send is logged and
        // the quit still goes on. If no test has ended, saveResults stays false and the
        // application quits without sending.
        if (!_dataSent && PersistentSingleton<Variables>.Instance.saveResults)
        {
            // The sends run on a thread-pool task so the main thread keeps running frames; each is
            // awaited before the next starts, which keeps their order.
            Task.Run(async () =>
            {
                try
                {
                    await PatientManager.Communication.Send("parameter@update", PatientManager.GPv3.GetParameterTuples());
                    await PatientManager.Communication.Send("result@update", PatientManager.GPv3.GetResultTuples());
                    await PatientManager.Communication.Send("action@session.generate");
                }
                catch (Exception e) { Debug.LogException(e); }
                _dataSent = true;
            });
            return false;
        }
        else
        {
            return true;
        }
    }

    #region SVA management

    /// <summary>
    /// Rotation in degrees, one of 0, 90, 180 or 270, which CommonVerification compares against the
    /// arrow answer.
    /// </summary>
    internal int sva_rotation { get; private set; }
    internal int sva_character { get; private set; }
    /// <summary>
    /// Time the pause between optotypes began; SVA_Update returns to Playing one second later.
    /// </summary>
    internal System.DateTime sva_pauseDate;
    internal bool sva_optotypeDisplayed;

    /// <summary>
    /// Called at the start of a new SVA test.
    /// </summary>
    private void SVA_Start()
    {
        // A draw from 0 to 3 times 90 gives one of four right-angle rotations.
        sva_rotation = UnityEngine.Random.Range(0, 4) * 90;
        // The integer Random.Range excludes its upper bound, so 'Z' + 1 makes 'Z' reachable and
        // the code falls in 'A' to 'Z'.
        sva_character = UnityEngine.Random.Range((ushort)'A', (ushort)('Z' + 1));

        OptotypeManager.HideFrame();
        // Calibration is started if needed; SVA_Update draws the optotype only once it is done.
        if (!HeadMovements.Instance.calibrationDone) HeadMovements.Instance.StartCalibration();

        _state = State.Playing;

        // -1 is treated as no previous acuity; in automatic mode the staircase always starts at
        // 0.3 logMAR.
        if (Variables.values.sva.visualAcuity == -1f || Variables.automaticTest)
            Variables.values.sva.visualAcuity = 0.3f;

        Debug.Log($"SVA initialized ({Variables.values.sva.visualAcuity.ToString()} logMar)");
    }
    /// <summary>
    /// Called at the end of a SVA displaying stage.
    /// </summary>
    private void SVA_NextStep()
    {
        // Refreshes the results table first, when a TablesManager exists.
        TablesManager.Instance?.SVA_Table();
        UIManager.Instance.CloseValidationPanel();

        sva_rotation = UnityEngine.Random.Range(0, 4) * 90;
        sva_character = UnityEngine.Random.Range((ushort)'A', (ushort)('Z' + 1));

        // A new rotation and letter are drawn before the pause so the next optotype differs, and
        // the frame is redrawn at the updated acuity.
        if (HeadMovements.Instance.calibrationDone)
            OptotypeManager.DisplayFrame(Variables.values.sva.visualAcuity);
        // Paused gives a one-second blank between optotypes, timed from sva_pauseDate.
        _state = State.Paused;
        sva_pauseDate = System.DateTime.Now;

        Debug.Log($"SVA next state started ({Variables.values.sva.visualAcuity.ToString()} logMar)");
    }
    /// <summary>
    /// Update loop of a SVA test.
    /// </summary>
    private void SVA_Update()
    {
        // In the pause the optotype is hidden and the display flag, ptt_optotypeDisplayed, is
        // cleared so Playing draws the new one once; the end condition is checked only here, right
        // after an answer.
        if (_state == State.Paused)
        {
            OptotypeManager.HideOptotype(Color.white);
            ptt_optotypeDisplayed = false;

            if ((System.DateTime.Now - sva_pauseDate).TotalSeconds > 1)
                _state = State.Playing;
            if (SVA_EndConditionReached()) SVA_Stop();
        }
        // SVA keeps the optotype up and accepts answers for the whole Playing phase, so unlike the
        // other tests its display has no time limit.
        if (_state == State.Playing)
        {
            if (HeadMovements.Instance.calibrationDone && !ptt_optotypeDisplayed)
            {
                OptotypeManager.DisplayOptotype(Variables.optotypeChoice, Variables.values.sva.visualAcuity, sva_rotation, sva_character);
                OptotypeManager.DisplayFrame(Variables.values.sva.visualAcuity);
                ptt_optotypeDisplayed = true;
            }

            // An answer calls SVA_Valid or SVA_Invalid, which move to Paused through SVA_NextStep.
            CommonVerification(sva_rotation, sva_character, SVA_Valid, SVA_Invalid);
        }
    }
    /// <summary>
    /// Called when the test is considered successful.
    /// </summary>
    private void SVA_Valid()
    {
        // Each answer is stored with the acuity it was shown at and the current tracker distance,
        // before the staircase moves.
        Variables.values.sva.rawResults.Add(new Variables.Values.SVA.RawResult
        {
            result = true,
            rotation = sva_rotation,
            visualAcuity = Variables.values.sva.visualAcuity,
            distanceToScreen = OptotypeManager.GetDistanceBetweenTrackers()
        });
        Debug.Log(Variables.values.sva.rawResults.Last());

        // A correct answer lowers the acuity by 0.1 logMAR, clamped to [-0.3, 1]; for example 0.3
        // becomes 0.2.
        Variables.values.sva.visualAcuity = Mathf.Clamp(Variables.values.sva.visualAcuity - 0.1f, -0.3f, 1f);
        SVA_NextStep();
    }
    /// <summary>
    /// Called when the test is considered unsuccessful.
    /// </summary>
    private void SVA_Invalid()
    {
        Variables.values.sva.rawResults.Add(new Variables.Values.SVA.RawResult
        {
            result = false,
            rotation = sva_rotation,
            visualAcuity = Variables.values.sva.visualAcuity,
            distanceToScreen = OptotypeManager.GetDistanceBetweenTrackers()
        });
        Debug.Log(Variables.values.sva.rawResults.Last());

        // A wrong answer raises the acuity by 0.1 within the same bounds; at 1 it stays 1.
        Variables.values.sva.visualAcuity = Mathf.Clamp(Variables.values.sva.visualAcuity + 0.1f, -0.3f, 1f);
        SVA_NextStep();
    }
    /// <summary>
    /// Called to evaluate if the test has any reason to stop.
    /// </summary>
    /// <returns>Returns a boolean, True = test end.</returns>
    private bool SVA_EndConditionReached()
    {
        // SVA ends at the first acuity level where three successes have been recorded. That level
        // then becomes the final acuity. Levels are counted in tenths of logMAR, so float drift
        // from the ±0.1 steps does not split one level into separate keys.
        Dictionary<int, int> successCounter = new Dictionary<int, int>();
        // Successes count cumulatively, not consecutively. Example: right at 0.3, wrong at 0.2,
        // right at 0.3, right at 0.2, wrong at 0.1, wrong at 0.2, right at 0.3 gives level 3 its
        // third success at the last entry, so the result is 0.3.
        foreach (var result in Variables.values.sva.rawResults)
        {
            int level = Mathf.RoundToInt(result.visualAcuity * 10);
            if (!successCounter.ContainsKey(level)) successCounter.Add(level, 0);
            if (result.IsSucess()) ++successCounter[level];
            if (successCounter[level] >= 3)
            {
                Variables.values.sva.visualAcuity = result.visualAcuity;
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Called at the end of a SVA test.
    /// </summary>
    private void SVA_Stop()
    {
        TablesManager.Instance?.SVA_Table();
        OptotypeManager.HideFrame();
        Debug.Log($"SVA Stopped ({Variables.values.sva.visualAcuity.ToString()} logMAR)");

        // Results are stored through TrySetResult before TestEnded, so they are in place when the
        // quit sends them.
        PatientManager.GPv3.TrySetResult("sva_visualAcuity", Variables.values.sva.visualAcuity);
        PatientManager.GPv3.TrySetResult("sva_rawData", Variables.values.sva.rawResults);

        TestEnded();
    }
    #endregion

    #region PTT management

    internal int ptt_rotation { get; private set; }
    internal int ptt_character { get; private set; }
    /// <summary>
    /// Start of the current wait; the optotype appears one second after it, once calibration is
    /// done.
    /// </summary>
    internal System.DateTime ptt_date;
    /// <summary>
    /// Set when the timed display starts so it starts only once per step; PTT_NextStep clears it.
    /// </summary>
    internal bool ptt_optotypeDisplayed;

    /// <summary>
    /// Called at the start of a new PTT test.
    /// </summary>
    private void PTT_Start()
    {
        ptt_rotation = UnityEngine.Random.Range(0, 4) * 90;
        ptt_character = UnityEngine.Random.Range((ushort)'A', (ushort)('Z' + 1));

        OptotypeManager.HideFrame();
        if (!HeadMovements.Instance.calibrationDone) HeadMovements.Instance.StartCalibration();

        _state = State.Playing;
        ptt_date = System.DateTime.Now;
        ptt_optotypeDisplayed = false;

        // PTT keeps the acuity fixed at ptt_visualAcuity (0.3 when unset as -1) and adapts only
        // the display time, which starts at 250 ms when unset.
        if (Variables.ptt_visualAcuity == -1f)
            Variables.ptt_visualAcuity = 0.3f;
        if (Variables.values.ptt.visualProcessingTime == -1)
            Variables.values.ptt.visualProcessingTime = 250;

        Debug.Log($"PTT initialized ({Variables.ptt_visualAcuity.ToString()} logMar, {Variables.values.ptt.visualProcessingTime.ToString()} ms)");
    }
    /// <summary>
    /// Called at the end of a PTT displaying stage.
    /// </summary>
    private void PTT_NextStep()
    {
        TablesManager.Instance?.PPT_Table();
        UIManager.Instance.CloseValidationPanel();

        ptt_rotation = UnityEngine.Random.Range(0, 4) * 90;
        ptt_character = UnityEngine.Random.Range((ushort)'A', (ushort)('Z' + 1));

        if (HeadMovements.Instance.calibrationDone)
            OptotypeManager.DisplayFrame(Variables.ptt_visualAcuity);

        // Goes straight back to Playing; the one-second gap comes from ptt_date in PTT_Update
        // rather than from a Paused phase.
        _state = State.Playing;
        ptt_date = System.DateTime.Now;
        ptt_optotypeDisplayed = false;

        Debug.Log($"PTT next state started ({Variables.ptt_visualAcuity.ToString()} logMar, {Variables.values.ptt.visualProcessingTime.ToString()} ms)");
    }
    /// <summary>
    /// Update loop of a PTT test.
    /// </summary>
    private void PTT_Update()
    {
        // Paused here means the timed display has finished: the optotype is gone and the answer is
        // awaited.
        if (_state == State.Paused)
        {
            CommonVerification(ptt_rotation, ptt_character, PTT_Valid, PTT_Invalid);
            return;
        }
        if (_state == State.Playing)
        {
            if (HeadMovements.Instance.calibrationDone && !ptt_optotypeDisplayed)
            {
                // One second after ptt_date the DisplayOptotype coroutine shows the optotype for
                // visualProcessingTime ms, and its callback switches to Paused.
                if ((System.DateTime.Now - ptt_date).TotalSeconds > 1)
                {
                    ptt_optotypeDisplayed = true;
                    StartCoroutine(DisplayOptotype(Variables.optotypeChoice, Variables.ptt_visualAcuity, ptt_rotation, Variables.values.ptt.visualProcessingTime, ptt_character, () => _state = State.Paused));
                }
            }
            // Keys pressed while the optotype is still up are buffered and applied on the first
            // Paused frame.
            if (ptt_optotypeDisplayed) EarlyAnswerSave();
            if (PTT_EndConditionReached()) PTT_Stop();
            // While calibration is pending, ptt_date is pushed forward each frame, so the
            // one-second delay counts from the end of calibration.
            if (HeadMovements.Instance.calibrationDone)
                OptotypeManager.DisplayFrame(Variables.ptt_visualAcuity);
            else
                ptt_date = System.DateTime.Now;
        }
    }
    /// <summary>
    /// Called when the test is considered successful.
    /// </summary>
    private void PTT_Valid()
    {
        Variables.values.ptt.rawResults.Add(new Variables.Values.PTT.RawResult
        {
            result = true,
            rotation = ptt_rotation,
            visualAcuity = Variables.ptt_visualAcuity,
            visualProcessingTime = Variables.values.ptt.visualProcessingTime,
            distanceToScreen = OptotypeManager.GetDistanceBetweenTrackers()
        });
        Debug.Log(Variables.values.ptt.rawResults.Last());

        // A correct answer moves to the next shorter display time among the allowed options;
        // PTT_Invalid moves to the next longer one.
        Variables.values.ptt.visualProcessingTime = VisualProcessingTime_Decrease(Variables.values.ptt.visualProcessingTime, "ptt_visualProcessingTime");
        PTT_NextStep();
    }
    /// <summary>
    /// Called when the test is considered unsuccessful.
    /// </summary>
    private void PTT_Invalid()
    {
        Variables.values.ptt.rawResults.Add(new Variables.Values.PTT.RawResult
        {
            result = false,
            rotation = ptt_rotation,
            visualAcuity = Variables.ptt_visualAcuity,
            visualProcessingTime = Variables.values.ptt.visualProcessingTime,
            distanceToScreen = OptotypeManager.GetDistanceBetweenTrackers()
        });
        Debug.Log(Variables.values.ptt.rawResults.Last());

        Variables.values.ptt.visualProcessingTime = VisualProcessingTime_Increase(Variables.values.ptt.visualProcessingTime, "ptt_visualProcessingTime");
        PTT_NextStep();
    }
    /// <summary>
    /// Called to evaluate if the test has any reason to stop.
    /// </summary>
    /// <returns>Returns a boolean, True = test end.</returns>
    private bool PTT_EndConditionReached()
    {
        // Same rule as SVA, keyed by display time in ms: the first time with three successes ends
        // the test and becomes the result, and integer times need no rounding.
        Dictionary<float, int> successCounter = new Dictionary<float, int>();
        foreach (var result in Variables.values.ptt.rawResults)
        {
            if (!successCounter.ContainsKey(result.visualProcessingTime)) successCounter.Add(result.visualProcessingTime, 0);
            if (result.IsSucess()) ++successCounter[result.visualProcessingTime];
            if (successCounter[result.visualProcessingTime] >= 3)
            {
                Variables.values.ptt.visualProcessingTime = result.visualProcessingTime;
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// Called at the end of a PTT test.
    /// </summary>
    private void PTT_Stop()
    {
        TablesManager.Instance?.PPT_Table();
        OptotypeManager.HideFrame();
        Debug.Log($"PTT Stopped ({Variables.values.ptt.visualProcessingTime.ToString()} ms)");

        PatientManager.GPv3.TrySetResult("ptt_visualProcessingTime", Variables.values.ptt.visualProcessingTime);
        PatientManager.GPv3.TrySetResult("ptt_rawData", Variables.values.ptt.rawResults);

        TestEnded();
    }

    /// <summary>
    /// Called to increase the visual processing time.
    /// </summary>
    internal int VisualProcessingTime_Increase(int value, string parameterKey)
    {
        // The allowed times are the parameter's option values as strings, in that list's order,
        // and the value moves one entry along it. Example: options 100, 150, 250, 500 and value
        // 250 give index 2, so 500. A value not in the list is logged and returned unchanged.
        List<string> processingTimeOptions = PatientManager.GPv3.GetParameterConstraint(parameterKey).options.Values.ToList();
        int index = processingTimeOptions.IndexOf(value.ToString());

        if (index == -1)
        {
            Debug.LogError("Can't access visualProcessingTime options for " + parameterKey + " at " + value);
            return value;
        }

        // Clamping to the last index keeps the last entry when the value is already there.
        if (int.TryParse(processingTimeOptions[Mathf.Clamp(index + 1, 0, processingTimeOptions.Count - 1)], out int val))
        {
            return val;
        }
        else
        {
            Debug.LogError("Can't parse visualProcessingTime options for " + parameterKey + " at " + value);
            return value;
        }
    }
    /// <summary>
    /// Call to decrease the visual processing time.
    /// </summary>
    internal int VisualProcessingTime_Decrease(int value, string parameterKey)
    {
        // Moves one entry back instead; with the list above 250 gives 150, and at index 0 the
        // clamp keeps the first entry.
        List<string> processingTimeOptions = PatientManager.GPv3.GetParameterConstraint(parameterKey).options.Values.ToList();
        int index = processingTimeOptions.IndexOf(value.ToString());

        if (index == -1)
        {
            Debug.LogError("Can't access visualProcessingTime options for " + parameterKey + " at " + value);
            return value;
        }

        if (int.TryParse(processingTimeOptions[Mathf.Clamp(index - 1, 0, processingTimeOptions.Count)], out int val))
        {
            return val;
        }
        else
        {
            Debug.LogError("Can't parse visualProcessingTime options for " + parameterKey + " at " + value);
            return value;
        }
    }
    #endregion

    #region GST management

    internal int gst_rotation { get; private set; }
    internal int gst_character { get; private set; }
    /// <summary>
    /// Target head velocity for the even side of the pair (Up, Left or LeftTilt); _1 holds the odd
    /// side. GST_Start and GST_Stop both reset them to gst_intialVelocity.
    /// </summary>
    internal int gst_targetVelocity_0 { get; private set; } = 30;
    internal int gst_targetVelocity_1 { get; private set; } = 30;
    /// <summary>
    /// Reads or writes the slot that matches the parity of gst_direction.
    /// </summary>
    internal int gst_targetVelocity
    {
        get
        {
            if ((int)gst_direction % 2 == 0)
                return gst_targetVelocity_0;
            else
                return gst_targetVelocity_1;
        }
        set
        {
            // Until any GST result is a failure, writing one side first raises the other side to
            // at least this side's current value, so both climb together during the first run of
            // successes. Example: _0 = 50, _1 = 30 on Left: _1 becomes 50, then _0 takes the new
            // value.
            if ((int)gst_direction % 2 == 0)
            {
                if (!Variables.values.gst.rawResults.Any(x => !x.result))
                {
                    gst_targetVelocity_1 = Mathf.Max(gst_targetVelocity_1, gst_targetVelocity_0);
                }

                gst_targetVelocity_0 = value;
            }
            else
            {
                if (!Variables.values.gst.rawResults.Any(x => !x.result))
                {
                    gst_targetVelocity_0 = Mathf.Max(gst_targetVelocity_0, gst_targetVelocity_1);
                }

                gst_targetVelocity_1 = value;
            }
        }
    }
    /// <summary>
    /// Velocity of the head which has been achieved for the test.
    /// </summary>
    internal float gst_achievedVelocity { get; private set; }
    /// <summary>
    /// Side being tested; its parity selects the velocity slot.
    /// </summary>
    internal Direction gst_direction { get; private set; }
    /// <summary>
    /// Time of the last OnTrainingDone; optotype triggers are ignored for one second after it.
    /// </summary>
    internal System.DateTime gst_trainingEndDate { get; private set; }
    /// <summary>
    /// True from the moment an optotype is triggered until GST_Pause; while true, early key presses
    /// are buffered.
    /// </summary>
    private bool gst_hasBeenDisplayed;

    /// <summary>
    /// Called at the start of a new GST test.
    /// </summary>
    private void GST_Start()
    {
        gst_targetVelocity_0 = Variables.gst_intialVelocity;
        gst_targetVelocity_1 = Variables.gst_intialVelocity;

        // (movement - 1) * 2 gives the even first side of the axis; for example Y (2) gives 2,
        // Left.
        gst_direction = (Direction)(((int)(CurrentTest?.movement ?? 0) - 1) * 2);

        gst_rotation = UnityEngine.Random.Range(0, 4) * 90;
        gst_character = UnityEngine.Random.Range((ushort)'A', (ushort)('Z' + 1));

        OptotypeManager.HideFrame();
        // Listeners from a previous GST axis are removed first, since each GST test reuses the
        // same TrainingManager events.
        TrainingManager.Instance.OnApparitionTriggered.RemoveAllListeners();
        // The trigger reports a signed speed. The optotype is shown only when not paused, at least
        // one second after training ended, and when the sign matches the side: Up needs a positive
        // speed and Down a negative one, while for later directions even ones need negative and
        // odd ones positive.
        TrainingManager.Instance.OnApparitionTriggered.AddListener(speed =>
        {
            if (_state == State.Paused) return;
            if ((System.DateTime.Now - gst_trainingEndDate).TotalSeconds >= 1)
            {
                if (gst_direction == Direction.Up && speed > 0 || gst_direction == Direction.Down && speed < 0)
                {
                    // The achieved speed is kept for the raw result and for GST_IncreaseSpeed.
                    gst_achievedVelocity = speed;
                    StartCoroutine(DisplayOptotype(Variables.optotypeChoice, Variables.gst_visualAcuity, gst_rotation, Variables.gst_visualProcessingTime, gst_character, GST_Pause));
                    gst_hasBeenDisplayed = true;
                }
                else if (gst_direction > Direction.Down)
                {
                    if (((int)gst_direction % 2 == 0 && speed < 0) || ((int)gst_direction % 2 != 0 && speed > 0))
                    {
                        gst_achievedVelocity = speed;
                        StartCoroutine(DisplayOptotype(Variables.optotypeChoice, Variables.gst_visualAcuity, gst_rotation, Variables.gst_visualProcessingTime, gst_character, GST_Pause));
                        gst_hasBeenDisplayed = true;
                    }
                }
            }
        });
        TrainingManager.Instance.OnTrainingDone.RemoveAllListeners();
        TrainingManager.Instance.OnTrainingDone.AddListener(() => gst_trainingEndDate = System.DateTime.Now);

        // The frame is drawn only if calibration is already done; otherwise GST_Update draws it
        // once calibration completes.
        if (!HeadMovements.Instance.calibrationDone) HeadMovements.Instance.StartCalibration();
        if (HeadMovements.Instance.calibrationDone)
            OptotypeManager.DisplayFrame(Variables.gst_visualAcuity);

        _state = State.Playing;
        // Training receives the current side and both side targets.
        TrainingManager.Instance.StartTraining((int)Instance.gst_direction, Instance.gst_targetVelocity_0, Instance.gst_targetVelocity_1);

        Debug.Log("GST initialized");
    }
    /// <summary>
    /// Called at the end of a GST displaying stage.
    /// </summary>
    private void GST_NextStep()
    {
        TablesManager.Instance?.GST_Table();
        UIManager.Instance.CloseValidationPanel();

        // dirA and dirB are the two sides of the current axis; for example X gives Up (0) and Down
        // (1).
        Direction dirA = (Direction)(((int)(CurrentTest?.movement ?? 0) - 1) * 2);
        Direction dirB = (Direction)(((int)dirA % 2) == 0 ? ((int)dirA + 1) : ((int)dirA - 1));

        // While dirA is open, sides alternate in blocks of five over the count of all GST results:
        // counts 0 to 4 pick dirA, 5 to 9 dirB, 10 to 14 dirA, and once dirB has ended dirA is
        // always picked. Example: with 7 results and dirB open, dirB is tested.
        if (!GST_EndConditionReached_Dir(dirA))
            gst_direction = Variables.values.gst.rawResults.Count % 10 < 5 || GST_EndConditionReached_Dir(dirB) ? dirA : dirB;
        else
        {
            bool dirADone = (Variables.values.gst.rawResults.Count - Variables.values.gst.rawResults.FindLastIndex(result => result.direction == (int)dirA)) > 5;
            gst_direction = dirADone ? dirA : dirB;
        }

        if (GST_MustTestVelocity(gst_direction, out int velocity))
        {
            if ((int)gst_direction % 2 == 0) gst_targetVelocity_0 = velocity;
            else gst_targetVelocity_1 = velocity;
        }


        gst_rotation = UnityEngine.Random.Range(0, 4) * 90;
        gst_character = UnityEngine.Random.Range((ushort)'A', (ushort)('Z' + 1));

        if (HeadMovements.Instance.calibrationDone)
            OptotypeManager.DisplayFrame(Variables.gst_visualAcuity);
        _state = State.Playing;

        // Training restarts on the chosen side with both targets, which GST_Valid or GST_Invalid
        // has just adjusted.
        TrainingManager.Instance.StartTraining((int)Instance.gst_direction, Instance.gst_targetVelocity_0, Instance.gst_targetVelocity_1);

        Debug.Log("GST next state started");
    }
    /// <summary>
    /// Update loop of a GST test.
    /// </summary>
    private void GST_Update()
    {
        // Paused follows the timed display; answers are read there.
        if (_state == State.Paused)
        {
            CommonVerification(gst_rotation, gst_character, GST_Valid, GST_Invalid);
            return;
        }
        if (_state == State.Playing)
        {
            // Draws the frame once calibration completes, since GST_Start may have skipped it.
            if (HeadMovements.Instance.calibrationDone && !OptotypeManager.FrameDisplayed())
                OptotypeManager.DisplayFrame(Variables.gst_visualAcuity);

            if (gst_hasBeenDisplayed) EarlyAnswerSave();
            // The end is checked on every Playing frame and needs both sides ended.
            if (GST_EndConditionReached()) GST_Stop();
        }
    }
    /// <summary>
    /// Called when the test is considered successful.
    /// </summary>
    private void GST_Valid()
    {
        // targetVelocity is the side's target as read through gst_targetVelocity, before
        // GST_IncreaseSpeed changes it.
        Variables.values.gst.rawResults.Add(new Variables.Values.GST.RawResult
        {
            result = true,
            rotation = gst_rotation,
            targetVelocity = gst_targetVelocity,
            achievedVelocity = gst_achievedVelocity,
            direction = (int)gst_direction,
            visualAcuity = Variables.gst_visualAcuity,
            distanceToScreen = OptotypeManager.GetDistanceBetweenTrackers()
        });
        Debug.Log(Variables.values.gst.rawResults.Last());

        GST_IncreaseSpeed(gst_achievedVelocity);
        GST_NextStep();
    }
    /// <summary>
    /// Called when the test is considered unsuccessful.
    /// </summary>
    private void GST_Invalid()
    {
        Variables.values.gst.rawResults.Add(new Variables.Values.GST.RawResult
        {
            result = false,
            rotation = gst_rotation,
            targetVelocity = gst_targetVelocity,
            achievedVelocity = gst_achievedVelocity,
            direction = (int)gst_direction,
            visualAcuity = Variables.gst_visualAcuity,
            distanceToScreen = OptotypeManager.GetDistanceBetweenTrackers()
        });
        Debug.Log(Variables.values.gst.rawResults.Last());

        // A failure steps the target down; see GST_DecreaseSpeed.
        GST_DecreaseSpeed();
        GST_NextStep();
    }

    /// <summary>
    /// Callback of the timed display: stops training and switches to Paused so GST_Update reads the
    /// answer.
    /// </summary>
    private void GST_Pause()
    {
        TrainingManager.Instance.StopTraining();
        gst_hasBeenDisplayed = false;

        _state = State.Paused;
    }

    /// <summary>
    /// Called at the end of a GST test.
    /// </summary>
    private void GST_Stop()
    {
        TablesManager.Instance?.GST_Table();
        // All three TrainingManager event lists are cleared so this test's handlers do not fire
        // during a later one.
        TrainingManager.Instance.OnApparitionTriggered.RemoveAllListeners();
        TrainingManager.Instance.OnTrainingDone.RemoveAllListeners();
        TrainingManager.Instance.OnTrainingFailed.RemoveAllListeners();

        TrainingManager.Instance.StopTraining();
        OptotypeManager.HideFrame();
        Debug.Log("GST Stopped");

        // Per-side velocities and success rates come from the GST raw results for this axis pair.
        Direction dirA = (Direction)(((int)(CurrentTest?.movement ?? 0) - 1) * 2);
        Direction dirB = (Direction)(((int)dirA % 2) == 0 ? ((int)dirA + 1) : ((int)dirA - 1));
        (float leftVelocity, float leftsuccessRate, float rightVelocity, float rightsuccessRate) rawData = Variables.values.gst.ComputeRawData(dirA, dirB);
        Debug.Log($"{dirA.ToString()} velocity : {rawData.leftVelocity.ToString()} ({(100 * rawData.leftsuccessRate).ToString("F0")}%), {dirB.ToString()} velocity : {rawData.rightVelocity.ToString()} ({(100 * rawData.rightsuccessRate).ToString("F0")}%)");

        // X fills the up and down fields, Y left and right, Z the tilts; with no current test Y is
        // used.
        switch ((CurrentTest?.movement ?? MovementType.Y))
        {
            case MovementType.X:
                Variables.values.gst.upVelocity = rawData.leftVelocity;
                Variables.values.gst.downVelocity = rawData.rightVelocity;
                break;
            case MovementType.Y:
                Variables.values.gst.leftVelocity = rawData.leftVelocity;
                Variables.values.gst.rightVelocity = rawData.rightVelocity;
                break;
            case MovementType.Z:
                Variables.values.gst.leftTiltVelocity = rawData.leftVelocity;
                Variables.values.gst.rightTiltVelocity = rawData.rightVelocity;
                break;
        }
        // All four non-tilt velocities are sent as absolute values after each GST axis, so an axis
        // not yet run reports whatever its fields hold.
        PatientManager.GPv3.TrySetResult("gst_upVelocity", Mathf.Abs(Variables.values.gst.upVelocity));
        PatientManager.GPv3.TrySetResult("gst_downVelocity", Mathf.Abs(Variables.values.gst.downVelocity));
        PatientManager.GPv3.TrySetResult("gst_leftVelocity", Mathf.Abs(Variables.values.gst.leftVelocity));
        PatientManager.GPv3.TrySetResult("gst_rightVelocity", Mathf.Abs(Variables.values.gst.rightVelocity));
        // Tilt results are sent when tilts are enabled or Z was chosen as the single movement.
        if (Variables.enable_tilts || Variables.gst_intialMovement == MovementType.Z)
        {
            PatientManager.GPv3.TrySetResult("gst_leftTiltVelocity", Mathf.Abs(Variables.values.gst.leftTiltVelocity));
            PatientManager.GPv3.TrySetResult("gst_rightTiltVelocity", Mathf.Abs(Variables.values.gst.rightTiltVelocity));
            PatientManager.GPv3.TrySetResult("gst_tiltSymmetry", CalculateSymmetry(Mathf.Abs(Variables.values.gst.leftTiltVelocity), Mathf.Abs(Variables.values.gst.rightTiltVelocity)));
        }
        // Symmetry as in CalculateSymmetry, second side as b: up 120 and down 80 give -0.2.
        PatientManager.GPv3.TrySetResult("gst_verticalSymmetry", CalculateSymmetry(Mathf.Abs(Variables.values.gst.upVelocity), Mathf.Abs(Variables.values.gst.downVelocity)));
        PatientManager.GPv3.TrySetResult("gst_horizontalSymmetry", CalculateSymmetry(Mathf.Abs(Variables.values.gst.leftVelocity), Mathf.Abs(Variables.values.gst.rightVelocity)));

        // Targets are reset so the next GST axis starts from the initial velocity.
        gst_targetVelocity_0 = Variables.gst_intialVelocity;
        gst_targetVelocity_1 = Variables.gst_intialVelocity;

        PatientManager.GPv3.TrySetResult("gst_rawData", Variables.values.gst.rawResults);

        TestEnded();
    }

    /// <summary>
    /// Called to evaluate if the test has any reason to stop.
    /// </summary>
    /// <returns>Returns a boolean, True = test end.</returns>
    private bool GST_EndConditionReached_Dir(Direction dir)
    {
        var rawResultsOfDir = Variables.values.gst.rawResults.FindAll(x => x.direction == (int)dir);
        // First rule: among the last five results of this side, or fewer when fewer exist, four or
        // more failures end it. Example: right, wrong, wrong, wrong, wrong ends the side.
        var lastValues = rawResultsOfDir.Count > 0 ? rawResultsOfDir.GetRange(rawResultsOfDir.Count - Mathf.Clamp(rawResultsOfDir.Count, 0, 5), Mathf.Clamp(rawResultsOfDir.Count, 0, 5)) : new List<Variables.Values.GST.RawResult>();
        if (lastValues.Count >= 4 && lastValues.FindAll(result => !result.IsSuccess()).Count >= 4)
        {
            return true;
        }

        // Second rule, per target velocity in recorded order: counts become percent of five,
        // floored. A side ends at a velocity with three successes (60%), or with three or more
        // failures (100 - 60 = 40) once five or more results exist there.
        Dictionary<int, int> successCounter = new Dictionary<int, int>();
        Dictionary<int, int> failCounter = new Dictionary<int, int>();
        foreach (var result in rawResultsOfDir)
        {
            if (!successCounter.ContainsKey(result.targetVelocity))
            {
                successCounter.Add(result.targetVelocity, 0);
                failCounter.Add(result.targetVelocity, 0);
            }

            if (result.IsSuccess()) ++successCounter[result.targetVelocity];
            else ++failCounter[result.targetVelocity];

            int successRatio = Mathf.FloorToInt(100 * (successCounter[result.targetVelocity] / 5f));
            int failRatio = Mathf.FloorToInt(100 * (failCounter[result.targetVelocity] / 5f));
            // Example: at 90, wrong, right, wrong, right, wrong is 3 failures in 5 and ends the
            // side; three rights at one velocity end it at any point.
            if ((100 - failRatio) <= 40 && (successCounter[result.targetVelocity] + failCounter[result.targetVelocity]) >= 5)
                return true;
            else if (successRatio >= 60)
            {
                return true;
            }
        }
        return false;
    }
    private bool GST_MustTestVelocity(Direction dir, out int velocity)
    {
        // A side that has already ended gives false with velocity -1.
        if (GST_EndConditionReached_Dir(dir))
        {
            velocity = -1;
            return false;
        }

        var valuesOfDir = Variables.values.gst.rawResults.FindAll(x => x.direction == (int)dir);
        Dictionary<int, int> successCounter = new Dictionary<int, int>();
        Dictionary<int, int> failCounter = new Dictionary<int, int>();

        foreach (var result in valuesOfDir)
        {
            if (!successCounter.ContainsKey(result.targetVelocity))
            {
                successCounter.Add(result.targetVelocity, 0);
                failCounter.Add(result.targetVelocity, 0);
            }

            if (result.IsSuccess()) ++successCounter[result.targetVelocity];
            else ++failCounter[result.targetVelocity];

            int successRatio = Mathf.FloorToInt(100 * (successCounter[result.targetVelocity] / 5f));
            int failRatio = Mathf.FloorToInt(100 * (failCounter[result.targetVelocity] / 5f));

            velocity = result.targetVelocity;
            return (successCounter[result.targetVelocity] + failCounter[result.targetVelocity]) >= 3 && successRatio == 40;
        }

        velocity = -1;
        return false;
    }
    /// <summary>
    /// The test ends only when both sides of the axis have ended.
    /// </summary>
    private bool GST_EndConditionReached()
    {
        Direction dirA = (Direction)(((int)(CurrentTest?.movement ?? 0) - 1) * 2);
        Direction dirB = (Direction)(((int)dirA % 2) == 0 ? ((int)dirA + 1) : ((int)dirA - 1));

        return GST_EndConditionReached_Dir(dirA) && GST_EndConditionReached_Dir(dirB);
    }

    /// <summary>
    /// Called to increase the ball's speed, if the previous test was successful.
    /// </summary>
    private void GST_IncreaseSpeed(float achieved = 0f)
    {
        // The step is a multiple of gst_velocityIncrement: the margin by which the achieved speed
        // beat the target, floored to whole increments and held between 1 and 4. Example:
        // increment 10, target 50, achieved -83: margin 33, so +30 and 80; a margin of -10 still
        // gives +10.
        float value = Mathf.Abs(achieved) - Mathf.Abs(gst_targetVelocity);
        int increase = Variables.gst_velocityIncrement * Mathf.Clamp(Mathf.FloorToInt(value / Variables.gst_velocityIncrement), 1, 4);
        // Written through the setter, so before any failure the other side is raised as well.
        gst_targetVelocity = ClampedTargetVelocity(gst_targetVelocity + increase);
    }
    /// <summary>
    /// Called to decrease the ball's speed, if the previous test was unsuccessful.
    /// </summary>
    private void GST_DecreaseSpeed()
    {
        // Before this side has any success the target drops by two increments, afterwards by one;
        // for example with increment 10, 50 drops to 30 at first and later by 10 at a time, always
        // clamped.
        if (!Variables.values.gst.rawResults.FindAll(x => x.direction == (int)gst_direction).Any(x => x.IsSuccess()))
            gst_targetVelocity = ClampedTargetVelocity(gst_targetVelocity - Variables.gst_velocityIncrement * 2);
        else
            gst_targetVelocity = ClampedTargetVelocity(gst_targetVelocity - Variables.gst_velocityIncrement);
    }
    /// <summary>
    /// Called to decrease the ball's speed from the Training popup.
    /// </summary>
    private void GST_ReduceSpeed()
    {
        Debug.Log($"Reducing speed. Previously {gst_targetVelocity_0} and {gst_targetVelocity_1}. using {gst_targetVelocity}");
        // Lowers the current side by two increments directly on its slot, without the setter's
        // raising of the other side, then starts a new step.
        if ((int)gst_direction % 2 == 0)
            gst_targetVelocity_0 = ClampedTargetVelocity(gst_targetVelocity_0 - Variables.gst_velocityIncrement * 2);
        else
            gst_targetVelocity_1 = ClampedTargetVelocity(gst_targetVelocity_1 - Variables.gst_velocityIncrement * 2);

        Debug.Log($"Reduced speed. Now {gst_targetVelocity_0} and {gst_targetVelocity_1}. using {gst_targetVelocity}");
        GST_NextStep();
    }

    /// <summary>
    /// Keeps targets within 70 to 300 in high-performance mode and 10 to 150 otherwise, the same
    /// ranges TestEnded uses for DVA velocities.
    /// </summary>
    private int ClampedTargetVelocity(int value)
    {
        if (Variables.highPerformances)
            return Mathf.Clamp(value, 70, 300);
        else
            return Mathf.Clamp(value, 10, 150);
    }
    #endregion

    #region DVA management

    internal int dva_rotation { get; private set; }
    internal int dva_character { get; private set; }

    /// <summary>
    /// Fixed per side for the whole DVA axis: set from the Variables velocities in DVA_Start and
    /// not adapted afterwards.
    /// </summary>
    internal float dva_targetVelocity_0 { get; private set; } = 30;
    internal float dva_targetVelocity_1 { get; private set; } = 30;
    internal float dva_targetVelocity
    {
        get
        {
            if ((int)dva_direction % 2 == 0)
                return dva_targetVelocity_0;
            else
                return dva_targetVelocity_1;
        }
    }

    /// <summary>
    /// Acuity staircase per side, even directions in _0 and odd in _1, both starting from
    /// dva_visualAcuity.
    /// </summary>
    internal float dva_targetVisualAcuity_0 { get; private set; } = 0.3f;
    internal float dva_targetVisualAcuity_1 { get; private set; } = 0.3f;
    internal float dva_targetVisualAcuity
    {
        get
        {
            if ((int)dva_direction % 2 == 0)
                return dva_targetVisualAcuity_0;
            else
                return dva_targetVisualAcuity_1;
        }
        // Until any DVA result is a failure, writing one side first lowers the other to the
        // smaller of the two. Example: _0 = 0.1 and _1 = 0.3 on an even side: _1 becomes 0.1, then
        // _0 takes the new value.
        set
        {
            if ((int)dva_direction % 2 == 0)
            {
                if (!Variables.values.dva.rawResults.Any(x => !x.result))
                {
                    dva_targetVisualAcuity_1 = Mathf.Min(dva_targetVisualAcuity_0, dva_targetVisualAcuity_1);
                }

                dva_targetVisualAcuity_0 = value;
            }
            else
            {
                if (!Variables.values.dva.rawResults.Any(x => !x.result))
                {
                    dva_targetVisualAcuity_0 = Mathf.Min(dva_targetVisualAcuity_1, dva_targetVisualAcuity_0);
                }

                dva_targetVisualAcuity_1 = value;
            }
        }
    }
    internal Direction dva_direction { get; private set; }
    internal System.DateTime dva_trainingEndDate { get; private set; }
    /// <summary>
    /// Set when an optotype is triggered and cleared in DVA_Pause; it gates early-answer buffering
    /// and, in target-filling mode, the request for faster movement.
    /// </summary>
    private bool dva_hasBeenDisplayed;

    /// <summary>
    /// Answer buffered by EarlyAnswerSave while an optotype is up: -1 none, 0 valid, 1 invalid, 2
    /// to 5 the left, right, down and up arrows; CommonVerification consumes it and resets it to
    /// -1.
    /// </summary>
    private int previousAnswer = -1;

    /// <summary>
    /// Called at the start of a new DVA test.
    /// </summary>
    private void DVA_Start()
    {
        dva_direction = (Direction)(((int)(CurrentTest?.movement ?? 0) - 1) * 2);

        dva_rotation = UnityEngine.Random.Range(0, 4) * 90;
        dva_character = UnityEngine.Random.Range((ushort)'A', (ushort)('Z' + 1));

        // Velocities come per axis from Variables, which TestEnded fills from the GST results in
        // automatic mode; a movement other than X, Y or Z keeps the previous values, 30 at first.
        switch (CurrentTest?.movement)
        {
            case MovementType.X:
                dva_targetVelocity_0 = Variables.dva_upVelocity;
                dva_targetVelocity_1 = Variables.dva_downVelocity;
                break;
            case MovementType.Y:
                dva_targetVelocity_0 = Variables.dva_leftVelocity;
                dva_targetVelocity_1 = Variables.dva_rightVelocity;
                break;
            case MovementType.Z:
                dva_targetVelocity_0 = Variables.dva_leftTiltVelocity;
                dva_targetVelocity_1 = Variables.dva_rightTiltVelocity;
                break;
        }
        Debug.Log($"DVA velocities assignation: {dva_targetVelocity_0} and {dva_targetVelocity_1}");

        dva_targetVisualAcuity_0 = Variables.dva_visualAcuity;
        dva_targetVisualAcuity_1 = Variables.dva_visualAcuity;

        OptotypeManager.HideFrame();

        // Listeners on both trigger sources are cleared before the mode-specific one is added.
        TrainingManager.Instance.OnApparitionTriggered.RemoveAllListeners();
        DVA_OptotypeLocation.Instance.OnApparitionTriggered.RemoveAllListeners();
        TrainingManager.Instance.OnTrainingDone.RemoveAllListeners();

        // dva_forceDisplayCenter selects TrainingManager as the trigger source; otherwise
        // DVA_OptotypeLocation drives it.
        if (Variables.dva_forceDisplayCenter)
        {
            DVA_TrainingModeSetup();
        }
        else
        {
            DVA_TargetFillingModeSetup();
        }
    }

    private void DVA_TargetFillingModeSetup()
    {
        // Same sign rule as GST, without the one-second wait after training. For Up and Down a
        // wrong sign returns at once; for later directions a wrong sign, with no optotype yet
        // triggered in this step, asks DVA_OptotypeLocation for faster movement.
        DVA_OptotypeLocation.Instance.OnApparitionTriggered.AddListener(speed =>
        {
            if (_state == State.Paused) return;
            if (dva_direction == Direction.Up && speed > 0 || dva_direction == Direction.Down && speed < 0)
            {
                StartCoroutine(DisplayOptotype(Variables.optotypeChoice, dva_targetVisualAcuity, dva_rotation, Variables.dva_visualProcessingTime, dva_character, DVA_Pause));
                dva_hasBeenDisplayed = true;
            }
            else if (dva_direction > Direction.Down)
            {
                if (((int)dva_direction % 2 == 0 && speed < 0) || ((int)dva_direction % 2 != 0 && speed > 0))
                {
                    StartCoroutine(DisplayOptotype(Variables.optotypeChoice, dva_targetVisualAcuity, dva_rotation, Variables.dva_visualProcessingTime, dva_character, DVA_Pause));
                    dva_hasBeenDisplayed = true;
                }
            }
            else return;

            if (!dva_hasBeenDisplayed)
            {
                DVA_OptotypeLocation.Instance.AskForFasterMovement();
            }
        });

        if (!HeadMovements.Instance.calibrationDone) HeadMovements.Instance.StartCalibration();
        if (HeadMovements.Instance.calibrationDone)
            OptotypeManager.DisplayFrame(dva_targetVisualAcuity);

        _state = State.Playing;
        // Velocities are truncated to int for the location driver.
        DVA_OptotypeLocation.Instance.TrainingStart((int)Instance.dva_direction, (int)Instance.dva_targetVelocity_0, (int)Instance.dva_targetVelocity_1);

        Debug.Log("DVA initialized");
    }

    private void DVA_TrainingModeSetup()
    {
        // Mirrors the GST trigger: ignored while paused or within one second of OnTrainingDone,
        // and shown only for a speed whose sign matches the side.
        TrainingManager.Instance.OnApparitionTriggered.AddListener(speed =>
        {
            if (_state == State.Paused) return;
            if ((System.DateTime.Now - dva_trainingEndDate).TotalSeconds >= 1)
            {
                if (dva_direction == Direction.Up && speed > 0 || dva_direction == Direction.Down && speed < 0)
                {
                    StartCoroutine(DisplayOptotype(Variables.optotypeChoice, dva_targetVisualAcuity, dva_rotation, Variables.dva_visualProcessingTime, dva_character, DVA_Pause));
                    dva_hasBeenDisplayed = true;
                }
                else if (dva_direction > Direction.Down)
                {
                    if (((int)dva_direction % 2 == 0 && speed < 0) || ((int)dva_direction % 2 != 0 && speed > 0))
                    {
                        StartCoroutine(DisplayOptotype(Variables.optotypeChoice, dva_targetVisualAcuity, dva_rotation, Variables.dva_visualProcessingTime, dva_character, DVA_Pause));
                        dva_hasBeenDisplayed = true;
                    }
                }
            }
        });
        TrainingManager.Instance.OnTrainingDone.AddListener(() => dva_trainingEndDate = System.DateTime.Now);

        if (!HeadMovements.Instance.calibrationDone) HeadMovements.Instance.StartCalibration();
        if (HeadMovements.Instance.calibrationDone)
            OptotypeManager.DisplayFrame(dva_targetVisualAcuity);

        _state = State.Playing;
        TrainingManager.Instance.StartTraining((int)Instance.dva_direction, (int)Instance.dva_targetVelocity_0, (int)Instance.dva_targetVelocity_1);

        Debug.Log("DVA initialized");
    }

    /// <summary>
    /// Called at the end of a DVA displaying stage.
    /// </summary>
    private void DVA_NextStep()
    {
        UIManager.Instance.CloseValidationPanel();

        // Side selection follows the GST rules: while dirA is open, blocks of five over the count
        // of all DVA results, and dirA whenever dirB has ended.
        Direction dirA = (Direction)(((int)(CurrentTest?.movement ?? 0) - 1) * 2);
        Direction dirB = (Direction)(((int)dirA % 2) == 0 ? ((int)dirA + 1) : ((int)dirA - 1));

        if (!DVA_EndConditionReached_Dir(dirA))
            dva_direction = Variables.values.dva.rawResults.Count % 10 < 5 || DVA_EndConditionReached_Dir(dirB) ? dirA : dirB;
        else
        {
            bool dirADone = (Variables.values.dva.rawResults.Count - Variables.values.dva.rawResults.FindLastIndex(result => result.direction == (int)dirA)) > 5;
            dva_direction = dirADone ? dirA : dirB;
        }

        dva_rotation = UnityEngine.Random.Range(0, 4) * 90;
        dva_character = UnityEngine.Random.Range((ushort)'A', (ushort)('Z' + 1));

        if (HeadMovements.Instance.calibrationDone)
            OptotypeManager.DisplayFrame(dva_targetVisualAcuity);
        _state = State.Playing;

        // Restarts whichever trigger source DVA_Start selected.
        if (Variables.dva_forceDisplayCenter)
        {
            TrainingManager.Instance.StartTraining((int)Instance.dva_direction, (int)Instance.dva_targetVelocity_0, (int)Instance.dva_targetVelocity_1);
        }
        else
        {
            DVA_OptotypeLocation.Instance.TrainingStart((int)Instance.dva_direction, (int)Instance.dva_targetVelocity_0, (int)Instance.dva_targetVelocity_1);
        }


        Debug.Log("DVA next state started");
    }
    /// <summary>
    /// Update loop of a DVA test.
    /// </summary>
    private void DVA_Update()
    {
        // Same structure as GST_Update: answers are read in Paused, after the timed display, and
        // the end needs both sides ended.
        if (_state == State.Paused)
        {
            CommonVerification(dva_rotation, dva_character, DVA_Valid, DVA_Invalid);
            return;
        }
        if (_state == State.Playing)
        {
            if (HeadMovements.Instance.calibrationDone && !OptotypeManager.FrameDisplayed())
                OptotypeManager.DisplayFrame(dva_targetVisualAcuity);

            if (dva_hasBeenDisplayed) EarlyAnswerSave();
            if (DVA_EndConditionReached()) DVA_Stop();
        }
    }
    /// <summary>
    /// Called when the test is considered successful.
    /// </summary>
    private void DVA_Valid()
    {
        // Records the side's acuity and truncated velocity before the staircase moves.
        Variables.values.dva.rawResults.Add(new Variables.Values.DVA.RawResult
        {
            result = true,
            rotation = dva_rotation,
            targetVelocity = (int)dva_targetVelocity,
            direction = (int)dva_direction,
            visualAcuity = dva_targetVisualAcuity,
            distanceToScreen = OptotypeManager.GetDistanceBetweenTrackers()
        });
        // Through the setter the side's acuity drops by 0.1, for example 0.3 to 0.2, and before
        // any failure the other side is lowered to match.
        dva_targetVisualAcuity = Mathf.Clamp(dva_targetVisualAcuity - 0.1f, -0.3f, 1f);
        Debug.Log(Variables.values.dva.rawResults[Variables.values.dva.rawResults.Count - 1]);

        DVA_NextStep();
    }
    /// <summary>
    /// Called when the test is considered unsuccessful.
    /// </summary>
    private void DVA_Invalid()
    {
        Variables.values.dva.rawResults.Add(new Variables.Values.DVA.RawResult
        {
            result = false,
            rotation = dva_rotation,
            targetVelocity = (int)dva_targetVelocity,
            direction = (int)dva_direction,
            visualAcuity = dva_targetVisualAcuity,
            distanceToScreen = OptotypeManager.GetDistanceBetweenTrackers()
        });
        // A wrong answer raises the side's acuity by 0.1, clamped at 1.
        dva_targetVisualAcuity = Mathf.Clamp(dva_targetVisualAcuity + 0.1f, -0.3f, 1f);
        Debug.Log(Variables.values.dva.rawResults[Variables.values.dva.rawResults.Count - 1]);

        DVA_NextStep();
    }

    /// <summary>
    /// Callback of the timed display: stops the active source and switches to Paused for the
    /// answer.
    /// </summary>
    private void DVA_Pause()
    {
        dva_hasBeenDisplayed = false;

        if (Variables.dva_forceDisplayCenter)
        {
            TrainingManager.Instance.StopTraining();
        }
        else
        {
            DVA_OptotypeLocation.Instance.StopTraining();
        }

        _state = State.Paused;
    }

    /// <summary>
    /// Called at the end of a DVA test.
    /// </summary>
    private void DVA_Stop()
    {
        TablesManager.Instance?.DVA_Table();
        TrainingManager.Instance.OnApparitionTriggered.RemoveAllListeners();
        TrainingManager.Instance.OnTrainingDone.RemoveAllListeners();
        TrainingManager.Instance.OnTrainingFailed.RemoveAllListeners();

        DVA_OptotypeLocation.Instance.OnApparitionTriggered.RemoveAllListeners();
        if (Variables.dva_forceDisplayCenter)
        {
            TrainingManager.Instance.StopTraining();
        }
        else
        {
            DVA_OptotypeLocation.Instance.StopTraining();
        }
        OptotypeManager.HideFrame();
        Debug.Log("DVA Stopped");

        // Per-side acuities and success rates come from the DVA raw results for this axis pair; X
        // maps to up and down, Y to left and right, Z to the tilts.
        Direction dirA = (Direction)(((int)(CurrentTest?.movement ?? 0) - 1) * 2);
        Direction dirB = (Direction)(((int)dirA % 2) == 0 ? ((int)dirA + 1) : ((int)dirA - 1));
        (float leftVA, float leftsuccessRate, float rightVA, float rightsuccessRate) rawData = Variables.values.dva.ComputeRawData(dirA, dirB);
        Debug.Log($"{dirA.ToString()}  acuity : {rawData.leftVA.ToString()} ({(100 * rawData.leftsuccessRate).ToString("F0")}%), {dirB.ToString()}  acuity : {rawData.rightVA.ToString()} ({(100 * rawData.rightsuccessRate).ToString("F0")}%)");

        switch ((CurrentTest?.movement ?? MovementType.Y))
        {
            case MovementType.X:
                Variables.values.dva.upVisualAcuity = rawData.leftVA;
                Variables.values.dva.downVisualAcuity = rawData.rightVA;
                break;
            case MovementType.Y:
                Variables.values.dva.leftVisualAcuity = rawData.leftVA;
                Variables.values.dva.rightVisualAcuity = rawData.rightVA;
                break;
            case MovementType.Z:
                Variables.values.dva.leftTiltVisualAcuity = rawData.leftVA;
                Variables.values.dva.rightTiltVisualAcuity = rawData.rightVA;
                break;
        }
        PatientManager.GPv3.TrySetResult("dva_upVisualAcuity", Variables.values.dva.upVisualAcuity);
        PatientManager.GPv3.TrySetResult("dva_downVisualAcuity", Variables.values.dva.downVisualAcuity);
        PatientManager.GPv3.TrySetResult("dva_leftVisualAcuity", Variables.values.dva.leftVisualAcuity);
        PatientManager.GPv3.TrySetResult("dva_rightVisualAcuity", Variables.values.dva.rightVisualAcuity);

        // Loss is the SVA acuity minus the DVA acuity of each side; for example SVA 0.0 and left
        // 0.3 give -0.3. Sides not yet measured use whatever their fields hold.
        float upLoss = Variables.values.sva.visualAcuity - Variables.values.dva.upVisualAcuity;
        float downLoss = Variables.values.sva.visualAcuity - Variables.values.dva.downVisualAcuity;
        float leftLoss = Variables.values.sva.visualAcuity - Variables.values.dva.leftVisualAcuity;
        float rightLoss = Variables.values.sva.visualAcuity - Variables.values.dva.rightVisualAcuity;
        float leftTiltLoss = Variables.values.sva.visualAcuity - Variables.values.dva.leftTiltVisualAcuity;
        float rightTiltLoss = Variables.values.sva.visualAcuity - Variables.values.dva.rightTiltVisualAcuity;

        PatientManager.GPv3.TrySetResult("dva_upLoss", upLoss);
        PatientManager.GPv3.TrySetResult("dva_downLoss", downLoss);
        PatientManager.GPv3.TrySetResult("dva_leftLoss", leftLoss);
        PatientManager.GPv3.TrySetResult("dva_rightLoss", rightLoss);
        // Symmetry of losses with the second side as b; losses can be negative, so the result can
        // fall outside [-1, 1], as -0.3 and 0.1 give 0.4 / -0.2 = -2.
        PatientManager.GPv3.TrySetResult("dva_verticalLossSymmetry", CalculateSymmetry(upLoss, downLoss));
        PatientManager.GPv3.TrySetResult("dva_horizontalLossSymmetry", CalculateSymmetry(leftLoss, rightLoss));

        // Tilt acuities and losses are sent only when tilts are enabled or Z was the single DVA
        // movement.
        if (Variables.enable_tilts || Variables.dva_intialMovement == MovementType.Z)
        {
            PatientManager.GPv3.TrySetResult("dva_leftTiltVisualAcuity", Variables.values.dva.leftTiltVisualAcuity);
            PatientManager.GPv3.TrySetResult("dva_rightTiltVisualAcuity", Variables.values.dva.rightTiltVisualAcuity);
            PatientManager.GPv3.TrySetResult("dva_leftTiltLoss", leftTiltLoss);
            PatientManager.GPv3.TrySetResult("dva_rightTiltLoss", rightTiltLoss);
            PatientManager.GPv3.TrySetResult("dva_tiltLossSymmetry", CalculateSymmetry(leftTiltLoss, rightTiltLoss));
        }
        PatientManager.GPv3.TrySetResult("dva_rawData", Variables.values.dva.rawResults);

        TestEnded();
    }

    /// <summary>
    /// Called to evaluate if the test has any reason to stop.
    /// </summary>
    /// <returns>Returns a boolean, True = test end.</returns>
    private bool DVA_EndConditionReached_Dir(Direction dir)
    {
        var rawResultsOfDir = Variables.values.dva.rawResults.FindAll(x => x.direction == (int)dir);
        // Four failures among the last five results end the direction.
        var lastValues = rawResultsOfDir.Count > 0 ? rawResultsOfDir.GetRange(rawResultsOfDir.Count - Mathf.Clamp(rawResultsOfDir.Count, 0, 5), Mathf.Clamp(rawResultsOfDir.Count, 0, 5)) : new List<Variables.Values.DVA.RawResult>();
        if (lastValues.Count >= 4 && lastValues.FindAll(result => !result.IsSuccess()).Count >= 4)
        {
            return true;
        }

        // Same two rules as GST but grouped by acuity level instead of velocity: three successes
        // at one level, or three failures once five results exist at that level, end the side; for
        // example right at 0.2 three times ends it.
        Dictionary<int, int> successCounter = new Dictionary<int, int>();
        Dictionary<int, int> failCounter = new Dictionary<int, int>();
        foreach (var result in rawResultsOfDir)
        {
            // Acuities are grouped in tenths of logMAR, so float drift from repeated ±0.1 steps,
            // such as 0.3000001 against 0.3 or -0.00000001 against 0, does not split a level.
            int level = Mathf.RoundToInt(result.visualAcuity * 10);
            if (!successCounter.ContainsKey(level))
            {
                successCounter.Add(level, 0);
                failCounter.Add(level, 0);
            }

            if (result.IsSuccess()) ++successCounter[level];
            else ++failCounter[level];

            int successRatio = Mathf.FloorToInt(100 * (successCounter[level] / 5f));
            int failRatio = Mathf.FloorToInt(100 * (failCounter[level] / 5f));
            if ((100 - failRatio) <= 40 && (successCounter[level] + failCounter[level]) >= 5)
                return true;
            else if (successRatio >= 60)
            {
                return true;
            }
        }
        return false;
    }
    private bool DVA_MustTestVelocity(Direction dir, out int velocity)
    {
        if (DVA_EndConditionReached_Dir(dir))
        {
            velocity = -1;
            return false;
        }

        var valuesOfDir = Variables.values.dva.rawResults.FindAll(x => x.direction == (int)dir);
        Dictionary<int, int> successCounter = new Dictionary<int, int>();
        Dictionary<int, int> failCounter = new Dictionary<int, int>();

        foreach (var result in valuesOfDir)
        {
            if (!successCounter.ContainsKey(result.targetVelocity))
            {
                successCounter.Add(result.targetVelocity, 0);
                failCounter.Add(result.targetVelocity, 0);
            }

            if (result.IsSuccess()) ++successCounter[result.targetVelocity];
            else ++failCounter[result.targetVelocity];

            int successRatio = Mathf.FloorToInt(100 * (successCounter[result.targetVelocity] / 5f));
            int failRatio = Mathf.FloorToInt(100 * (failCounter[result.targetVelocity] / 5f));

            velocity = result.targetVelocity;
            return (successCounter[result.targetVelocity] + failCounter[result.targetVelocity]) >= 3 && successRatio == 40;
        }

        velocity = -1;
        return false;
    }
    private bool DVA_EndConditionReached()
    {
        Direction dirA = (Direction)(((int)(CurrentTest?.movement ?? 0) - 1) * 2);
        Direction dirB = (Direction)(((int)dirA % 2) == 0 ? ((int)dirA + 1) : ((int)dirA - 1));
        return DVA_EndConditionReached_Dir(dirA) && DVA_EndConditionReached_Dir(dirB);
    }
    #endregion

    #region UI management

    /// <summary>
    /// Entry point for an external valid answer; it skips the Playing and Paused checks and needs a
    /// current test, since CurrentTest is dereferenced.
    /// </summary>
    public void Valid()
    {
        switch (CurrentTest.test)
        {
            case TestType.None: break;
            case TestType.SVA: SVA_Valid(); break;
            case TestType.PTT: PTT_Valid(); break;
            case TestType.GST: GST_Valid(); break;
            case TestType.DVA: DVA_Valid(); break;
        }
    }
    /// <summary>
    /// Counterpart for an invalid answer, with the same precondition.
    /// </summary>
    public void Invalid()
    {
        switch (CurrentTest.test)
        {
            case TestType.None: break;
            case TestType.SVA: SVA_Invalid(); break;
            case TestType.PTT: PTT_Invalid(); break;
            case TestType.GST: GST_Invalid(); break;
            case TestType.DVA: DVA_Invalid(); break;
        }
    }

    /// <summary>
    /// Only GST changes speed here; the pop-up flag on TrainingManager is cleared for every test
    /// type.
    /// </summary>
    public void ReduceSpeed()
    {
        switch (CurrentTest?.test ?? TestType.None)
        {
            case TestType.GST:
                GST_ReduceSpeed();
                break;
            default:
                break;
        }
        TrainingManager.Instance._reducePopUpClosed = false;
    }

    /// <summary>
    /// Sets the pop-up flag without changing any speed.
    /// </summary>
    public void CancelReduceSpeed()
    {
        TrainingManager.Instance._reducePopUpClosed = true;
    }

    #endregion

    /// <summary>
    /// Shows an optotype for at least duration ms, then hides it and stops training, pads to one
    /// second from the start, hides the frame and runs callback. Example: 250 gives about 250 ms
    /// visible and 750 ms blank; 1200 gives no padding.
    /// </summary>
    private IEnumerator DisplayOptotype(OptotypeManager.OptotypeType optotypeType, float logMar, float rotation, int duration, int characterCode, Action callback)
    {
        OptotypeManager.DisplayOptotype(optotypeType, logMar, rotation, characterCode);

        DateTime date = DateTime.Now;
        float elapsedVerification = 0f;
        float time;
        // The loop ends at the first end of frame at or past the duration, so the optotype stays
        // up to one frame longer, and at least one frame even for zero; wall-clock time decides,
        // not frame time.
        do
        {
            yield return new WaitForEndOfFrame();
            elapsedVerification += Time.deltaTime;
            time = (float)(DateTime.Now - date).TotalSeconds;
        } while (time < (duration / 1000f));

        OptotypeManager.HideOptotype(Color.white);
        // Training is stopped here for every caller, including DVA in location mode.
        TrainingManager.Instance.StopTraining();

        Debug.Log("Optotype displayed during " + (time * 1000).ToString("F0") + "ms (verification timer: " + elapsedVerification + "ms.");
        if ((1f - time) > 0f) yield return new WaitForSecondsRealtime(1f - time);

        OptotypeManager.HideFrame();
        // The callback, which sets Paused for PTT or runs GST_Pause or DVA_Pause, lets the update
        // routine read the answer.
        callback();
    }

    /// <summary>
    /// Rotation of whichever test is current, or 0 with no current test or TestType.None.
    /// </summary>
    internal int GetCurrentRotation()
    {
        switch (CurrentTest?.test ?? TestType.None)
        {
            case TestType.SVA: return sva_rotation;
            case TestType.PTT: return ptt_rotation;
            case TestType.GST: return gst_rotation;
            case TestType.DVA: return dva_rotation;
        }

        return 0;
    }
    /// <summary>
    /// Same dispatch for the character code.
    /// </summary>
    internal int GetCurrentLetter()
    {
        switch (CurrentTest?.test ?? TestType.None)
        {
            case TestType.SVA: return sva_character;
            case TestType.PTT: return ptt_character;
            case TestType.GST: return gst_character;
            case TestType.DVA: return dva_character;
        }

        return 0;
    }

    /// <summary>
    /// Whether the LT trigger was past 0.5 at the last check, so one pull counts as one answer.
    /// </summary>
    private bool LT_down;

    /// <summary>
    /// Called every frame while an answer is awaited. Enter, keypad Enter and C count as valid;
    /// Backspace, A, Q, joystick button 4 and the LT trigger as invalid; previousAnswer replays a
    /// key pressed during the display.
    /// </summary>
    private void CommonVerification(int rotation, int character, Action callback_valid, Action callback_invalid)
    {
        if (previousAnswer == 0 || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.C))
        {
            callback_valid();
        }
        if (previousAnswer == 1 || Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.JoystickButton4))
        {
            callback_invalid();
        }

        // Edge detection on the trigger: it answers on reaching 0.5 or more and re-arms once it is
        // back at 0.5 or below.
        if (!LT_down && Input.GetAxis("LT") >= 0.5f)
        {
            LT_down = true;
            callback_invalid();
        }
        if (Input.GetAxis("LT") <= 0.5f) LT_down = false;


        // Arrow answers only apply to oriented optotypes. Each arrow matches one rotation: left to
        // 180, right to 0, down to 270 and up to 90. The buffered answer is then cleared, whatever
        // the optotype.
        if (Variables.optotypeChoice != OptotypeManager.OptotypeType.Alpha)
        {
            if (previousAnswer == 2 || Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.JoystickButton2))
            {
                if (rotation == 180f) callback_valid();
                else callback_invalid();
            }
            if (previousAnswer == 3 || Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.JoystickButton1))
            {
                if (rotation == 0f) callback_valid();
                else callback_invalid();
            }
            if (previousAnswer == 4 || Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.JoystickButton0))
            {
                if (rotation == 270f) callback_valid();
                else callback_invalid();
            }
            if (previousAnswer == 5 || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.JoystickButton3))
            {
                if (rotation == 90f) callback_valid();
                else callback_invalid();
            }
        }

        previousAnswer = -1;
    }

    /// <summary>
    /// Runs while an optotype is shown and buffers the key for CommonVerification; a later key
    /// overwrites an earlier one, and within one frame valid wins over invalid, which wins over
    /// arrows. Arrows are ignored for the Alpha optotype.
    /// </summary>
    private void EarlyAnswerSave()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.C))
            previousAnswer = 0;
        else if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.JoystickButton4))
            previousAnswer = 1;
        else if (Variables.optotypeChoice != OptotypeManager.OptotypeType.Alpha)
        {
            if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.JoystickButton2))
                previousAnswer = 2;
            else if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.JoystickButton1))
                previousAnswer = 3;
            else if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.JoystickButton0))
                previousAnswer = 4;
            else if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.JoystickButton3))
                previousAnswer = 5;
        }
    }

    #region Logs

    /// <summary>
    /// Milliseconds, used by Update to space waiting messages.
    /// </summary>
    private float _timeSinceLastMessage;
    /// <summary>
    /// Written by the send task in WantsToQuit and read each frame in Update and in WantsToQuit.
    /// </summary>
    private bool _dataSent = false;

    #endregion
}
