/*
 * Estimates head rotation from one or two tracked devices. Pressing R starts a 3 s countdown; when
 * it ends, OnCalibrationDone attaches a calibration child to each tracker and fixes a reference
 * frame from their layout. Each physics step, FixedUpdate measures pitch, yaw and roll of the
 * trackers against that frame and keeps the last two samples per tracker. From these it derives
 * angular speed, decides which tracker is the head by which one moves, and updates a 5-sample
 * history and a 50-sample smoothed history. The public getters read the latest angles, smoothed
 * speeds or the largest recent speed per axis.
 */
using System.Collections.Generic;
using Solvira.Device.Tracker;
using Solvira;
using UnityEngine;
using UnityEngine.UI;
using System.Diagnostics;

public class HeadMovements : Singleton<HeadMovements>
{
    //base reference
    Stopwatch _calibrationWatch = new Stopwatch();
    /// <summary>
    /// Reference axes: world axes until the first calibration. After it, z points from the first
    /// tracker toward the second, or along the single tracker's horizontal facing; y is up and x
    /// completes the frame.
    /// </summary>
    Vector3 _xPlaneNormal = Vector3.right;
    Vector3 _yPlaneNormal = Vector3.up;
    Vector3 _zPlaneNormal = Vector3.forward;

    /// <summary>
    /// Last two angle samples of each tracker, enough for one finite-difference speed.
    /// </summary>
    List<Vector3> _angles_tracker_1 = new List<Vector3>();
    List<Vector3> _angles_tracker_2 = new List<Vector3>();

	public Vector3 headAngles = Vector3.zero;
	public Vector3 screenAngles = Vector3.zero;
    public Vector3 headAngularSpeeds = Vector3.zero;
    
    /// <summary>
    /// Last 5 raw head speeds, the input to GetAngularVelocities.
    /// </summary>
    public List<Vector3> _headAngularSpeedsList = new List<Vector3>();
    /// <summary>
    /// Last 50 smoothed speeds, one second at a 0.02 s fixed step, read by the velocity getters.
    /// </summary>
    public List<Vector3> _smoothAngularSpeedsList = new List<Vector3>();

    //UI
    public Image calibrationTargetImage;
    public GameObject cabrationPanel;
    public bool calibrationDone { get; private set; } = false;

    //GST experimentation    
    bool _invertTrackers = false;
    Vector3 mainTrackerForward = Vector3.zero;


    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        // Recalibration is ignored while the protocol is paused.
        if (Input.GetKeyDown(KeyCode.R) && ProtocolManager.Instance._state != ProtocolManager.State.Paused)
        {
            StartCalibration();
        }

        cabrationPanel.SetActive(_calibrationWatch.IsRunning);
        if(_calibrationWatch.IsRunning)
        {
            // Fill runs from 0 to 1 over the 3000 ms countdown; at the end the watch is reset, so
            // IsRunning hides the panel on the next frame.
            calibrationTargetImage.fillAmount = _calibrationWatch.ElapsedMilliseconds / 3000f;

            if(_calibrationWatch.ElapsedMilliseconds >= 3000f)
            {
                _calibrationWatch.Stop();
                _calibrationWatch.Reset();
                OnCalibrationDone();
            }
        }
    }

    private void FixedUpdate()
    {
        var angularVelocitiesTracker1 = Vector3.zero;
        var angularVelocitiesTracker2 = Vector3.zero;

        if (calibrationDone)
        {
            // Sampling needs two trackers, or one when a screen distance is set; in that case the
            // second series is recorded as zeros.
            if (TrackerManager.Count >= 2 || (TrackerManager.Count >= 1 && Variables.distanceToScreen > 0))
            {
                _angles_tracker_1.Add(CurrentTrackerAngles(TrackerManager.GetTracker(0).Find("calibration"), false));
                _angles_tracker_2.Add((Variables.distanceToScreen > 0) ? (new Vector3(0,0,0)) : (CurrentTrackerAngles(TrackerManager.GetTracker(1).Find("calibration"), true)));

                // Only two samples per tracker are kept, so the speed reflects the latest step
                // alone.
                while(_angles_tracker_1.Count>2)
                {
                    _angles_tracker_1.RemoveAt(0);
                }
                while(_angles_tracker_2.Count>2)
                {
                    _angles_tracker_2.RemoveAt(0);
                }
            }


            // With two samples, ComputeSpeed is the plain difference over one step. Example: yaw
            // going from 10 to 10.5 degrees at a 0.02 s step gives 25 degrees/s.
            angularVelocitiesTracker1 = ComputeSpeed(_angles_tracker_1);
            angularVelocitiesTracker2 = ComputeSpeed(_angles_tracker_2);

            // The head tracker is the one that moves: if one turns faster than 25 deg/s while the
            // other stays under 10, it becomes the head. Between those cases the previous choice
            // holds.
            if (angularVelocitiesTracker2.magnitude > 25 && angularVelocitiesTracker1.magnitude < 10)
            {
                _invertTrackers = true;
            }

            if (angularVelocitiesTracker1.magnitude > 25 && angularVelocitiesTracker2.magnitude < 10)
            {
                _invertTrackers = false;
            }


            mainTrackerForward = TrackerManager.GetTracker(_invertTrackers ? (uint)1 : 0).Find("calibration").forward;
        }

		// Outputs fall back to zero while a series is empty, e.g. right after StartCalibration
		// clears it.
		headAngles = _invertTrackers ? ((_angles_tracker_2.Count > 0) ? _angles_tracker_2[_angles_tracker_2.Count - 1] : Vector3.zero) : ((_angles_tracker_1.Count > 0) ? _angles_tracker_1[_angles_tracker_1.Count - 1] : Vector3.zero);
		screenAngles = _invertTrackers ? ((_angles_tracker_1.Count > 0) ? _angles_tracker_1[_angles_tracker_1.Count - 1] : Vector3.zero) : ((_angles_tracker_2.Count > 0) ? _angles_tracker_2[_angles_tracker_2.Count - 1] : Vector3.zero);

        headAngularSpeeds = _invertTrackers ? angularVelocitiesTracker2 : angularVelocitiesTracker1;        
        _headAngularSpeedsList.Add(headAngularSpeeds);

        while(_headAngularSpeedsList.Count > 5)
        {
            _headAngularSpeedsList.RemoveAt(0);
        }

        //Update smoothedHeadAngularSpeeds
        _smoothAngularSpeedsList.Add(GetAngularVelocities());
        // A smoothed value is appended every step, even before calibration, when the raw speeds
        // are zero.
        while(_smoothAngularSpeedsList.Count > 50)
        {
            _smoothAngularSpeedsList.RemoveAt(0);
        }
    }

    public Vector3 GetHeadAngles()
    {
        return headAngles;    
    }

    public float GetHeadAngle(ProtocolManager.MovementType movement){
        switch(movement)
        {
            case ProtocolManager.MovementType.X: return HeadMovements.Instance.GetHeadAngles().x;
            case ProtocolManager.MovementType.Y:return HeadMovements.Instance.GetHeadAngles().y;
            case ProtocolManager.MovementType.Z:return HeadMovements.Instance.GetHeadAngles().z;
            default:return 0;
        }
    }

    private Vector3 GetAngularVelocities()
    {
        var smoothedSpeeds = Vector3.zero;
        float coeffSum = 0.0f;
        
        // Weighted average over the newest samples, with the newest weighted most. count is capped
        // by 0.4 s worth of steps and by the list, which holds at most 5. With 5 samples the
        // weights are 5, 4, 3, 2, 1, summing to 15.
        var count = Mathf.FloorToInt(Mathf.Min(0.4f / Time.fixedDeltaTime, _headAngularSpeedsList.Count));

        for(int i=0; i< count; ++i)
        {
            float coeff = count - i;
            smoothedSpeeds += coeff * _headAngularSpeedsList[_headAngularSpeedsList.Count-1-i];
            coeffSum += coeff;
        }

        // A zero sum happens when count is 0, e.g. with a fixed step above 0.4 s; the raw speed is
        // returned then.
        if(coeffSum == 0.0f)
            return headAngularSpeeds;

        return smoothedSpeeds / coeffSum;
    }

    public float GetAngluarVelocity(ProtocolManager.MovementType movementType)
    {
        // Returns the latest smoothed speed: X and Z pick their axis, and any other movement type
        // gets y. Before the first sample it returns zero.
        var currentSpeeds = _smoothAngularSpeedsList.Count == 0 ? Vector3.zero : _smoothAngularSpeedsList[_smoothAngularSpeedsList.Count - 1];

        return (movementType == ProtocolManager.MovementType.X) ? 
                currentSpeeds.x : 
               (movementType == ProtocolManager.MovementType.Z) ? 
                currentSpeeds.z : 
                currentSpeeds.y;
    }

    /// <summary>
    /// Per axis, returns the smoothed speed with the largest magnitude, sign kept, over the last ms
    /// milliseconds. With ms = 500 and a 0.02 s step the loop covers the newest sample plus 24
    /// older ones. The break stops early while fewer samples exist, and the 50-sample history caps
    /// how far back it reaches.
    /// </summary>
    public float GetLastAngluarVelocitySpike(ProtocolManager.MovementType movementType, int ms = 500)
    {
        if(_smoothAngularSpeedsList.Count == 0)
        {
            return 0.0f;
        }

        var angularVelocitySpikes = _smoothAngularSpeedsList[_smoothAngularSpeedsList.Count - 1];

        for(int i=1; i < ms / 1000.0f / Time.fixedDeltaTime; ++i)
        {
            var index = _smoothAngularSpeedsList.Count - 1 - i;

            if(index < 0)
                break;

            angularVelocitySpikes.x = Mathf.Abs(angularVelocitySpikes.x) < Mathf.Abs(_smoothAngularSpeedsList[index].x) ? _smoothAngularSpeedsList[index].x : angularVelocitySpikes.x;
            angularVelocitySpikes.y = Mathf.Abs(angularVelocitySpikes.y) < Mathf.Abs(_smoothAngularSpeedsList[index].y) ? _smoothAngularSpeedsList[index].y : angularVelocitySpikes.y;
            angularVelocitySpikes.z = Mathf.Abs(angularVelocitySpikes.z) < Mathf.Abs(_smoothAngularSpeedsList[index].z) ? _smoothAngularSpeedsList[index].z : angularVelocitySpikes.z;
        }
        
        return (movementType == ProtocolManager.MovementType.X) ? angularVelocitySpikes.x :
               (movementType == ProtocolManager.MovementType.Z) ? angularVelocitySpikes.z : angularVelocitySpikes.y;
    }

    
    /// <summary>
    /// Weighted mean of successive differences divided by the fixed step, with later differences
    /// weighted more (i + 1); fewer than two samples give zero. FixedUpdate keeps two samples, so
    /// here it reduces to a single difference.
    /// </summary>
    private Vector3 ComputeSpeed(List<Vector3> angles)
    {
        if (angles.Count <= 1)
            return Vector3.zero;

        var speed = Vector3.zero;
        float coeffSum = 0;
        for (int i = 1; i < angles.Count; i++)
        {
            var s = (angles[i] - angles[i-1])/Time.fixedDeltaTime;
            var coeff = i + 1;
            speed += s * coeff;
            coeffSum += coeff;
        }

        if(coeffSum != 0)
            return speed / coeffSum;

        return Vector3.zero;
    }


    public void StartCalibration()
    {

        // Clearing the flag stops sampling in FixedUpdate until OnCalibrationDone sets it again.
        calibrationDone = false;
        // Samples taken against the old reference would make a false speed spike with the new one.
        _angles_tracker_1.Clear();
        _angles_tracker_2.Clear();

        // Stopwatch.Start resumes a running watch without resetting it, so pressing R again
        // mid-countdown does not extend the 3 s wait.
        _calibrationWatch.Start();
    }

    private void OnCalibrationDone()
    {
    
	    // Each tracker gets a child named calibration, created with a ForwardDrawer if missing and
	    // reset to the tracker's pose. Later angles are read from this child, so the rotation set
	    // here becomes the zero reference that moves with the tracker.
	    var trackers = new List<Transform>();
	    for (uint i = 0; i < TrackerManager.Count; ++i)
	    {
	        var tracker = TrackerManager.GetTracker(i).Find("calibration");
	        if (tracker == null)
	        {
	            tracker = new GameObject("calibration").transform;
				tracker.gameObject.AddComponent<ForwardDrawer>();
	            tracker.SetParent(TrackerManager.GetTracker(i));
	        }

	        tracker.localPosition = Vector3.zero;
	        tracker.localRotation = Quaternion.identity;
	        trackers.Add(tracker);
	    }

	    // With two trackers they face each other and z runs from tracker 0 to tracker 1. With one,
	    // tracker 0 faces the horizontal projection of its own up axis. x = -(z × up), so z =
	    // forward gives x = right.
	    if (trackers.Count >= 2)
	    {
            trackers[0].LookAt(trackers[1], Vector3.up);
            trackers[1].LookAt(trackers[0], Vector3.up);
	        _zPlaneNormal = (trackers[1].position - trackers[0].position).normalized;
	    }
	    else
	    {
	        trackers[0].LookAt(trackers[0].position + Vector3.ProjectOnPlane(TrackerManager.GetTracker(0).up, Vector3.up).normalized, Vector3.up);
	        
	        _zPlaneNormal = trackers[0].forward;
	    }
	    _yPlaneNormal = Vector3.up;
	    _xPlaneNormal = -Vector3.Cross(_zPlaneNormal, _yPlaneNormal).normalized;
        calibrationDone = true;
    }

    private Vector3 CurrentTrackerAngles(Transform tracker, bool inverted)
    {
        var angles = Vector3.zero;

        // inverted serves tracker 1, which faces back along -z at calibration; flipping the
        // reference makes it read zero then as well. x is pitch in the plane normal to x, y is yaw
        // (negated) about up, and z is roll of the up axis about z.
        float sign = inverted ? -1 : 1;

        angles.x = Vector3.SignedAngle(Vector3.ProjectOnPlane(tracker.forward, _xPlaneNormal).normalized, Vector3.ProjectOnPlane(_zPlaneNormal, _xPlaneNormal).normalized * sign, _xPlaneNormal * sign);
        angles.y = -1*Vector3.SignedAngle(Vector3.ProjectOnPlane(tracker.forward, _yPlaneNormal).normalized, Vector3.ProjectOnPlane(_zPlaneNormal, _yPlaneNormal).normalized * sign, _yPlaneNormal);
        angles.z = Vector3.SignedAngle(Vector3.ProjectOnPlane(tracker.up, _zPlaneNormal).normalized, Vector3.ProjectOnPlane(_yPlaneNormal, _zPlaneNormal).normalized, _zPlaneNormal * sign);

        return angles;
    }
}
