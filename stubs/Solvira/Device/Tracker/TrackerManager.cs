// Stand-in for the platform SDK's motion trackers: tracker 0 on the patient's head, tracker 1 on the screen.
// The host sets how many are connected, their distance, and how the head moves.
using UnityEngine;

namespace Solvira.Device.Tracker
{
    public class TrackerManager : Singleton<TrackerManager>
    {
        public int trackersRequired;

        private const float TrackerHeight = 1.2f;
        // At rest the head tracker's up axis points at the screen (+z).
        private static readonly Quaternion HeadRest = Quaternion.Euler(90f, 0f, 0f);

        private readonly Transform[] trackers = new Transform[2];
        private int connected;
        private bool moving;
        private Vector3 moveAxis;
        private float moveAmplitude;
        private float movePeriod;
        private float moveTime;

        public static int Count
        {
            get { return Instance == null ? 0 : Instance.connected; }
        }

        public static Transform GetTracker(uint index)
        {
            if (Instance == null || index >= Instance.connected)
            {
                return null;
            }
            return Instance.trackers[index];
        }

        protected override void Awake()
        {
            base.Awake();
            for (int i = 0; i < trackers.Length; i++)
            {
                GameObject tracker = new GameObject("Tracker " + i);
                tracker.transform.SetParent(transform, false);
                trackers[i] = tracker.transform;
            }
            trackers[0].position = new Vector3(0f, TrackerHeight, 0f);
            trackers[0].rotation = HeadRest;
            Connect(2);
        }

        // Host entry: connects the first count trackers (0, 1 or 2), the screen's at distanceMm from the head on the floor.
        public void Connect(int count, float distanceMm = 1600)
        {
            connected = Mathf.Clamp(count, 0, trackers.Length);
            trackers[1].position = new Vector3(0f, TrackerHeight, distanceMm / 1000f);
            for (int i = 0; i < trackers.Length; i++)
            {
                trackers[i].gameObject.SetActive(i < connected);
            }
        }

        // Host entry: from rest, the head turns about the world axis 'X' (nod), 'Y' (turn) or 'Z' (tilt)
        // by amplitude * sin(2 pi t / period), t counted in fixed steps from now.
        public void MoveHead(char axis, float amplitudeDegrees, float periodSeconds)
        {
            switch (char.ToUpperInvariant(axis))
            {
                case 'X': moveAxis = Vector3.right; break;
                case 'Y': moveAxis = Vector3.up; break;
                case 'Z': moveAxis = Vector3.forward; break;
                default: Debug.LogError("[TrackerManager] Unknown axis: " + axis); return;
            }
            moveAmplitude = amplitudeDegrees;
            movePeriod = periodSeconds;
            moveTime = 0f;
            moving = periodSeconds > 0f;
            trackers[0].rotation = HeadRest;
        }

        // Host entry: the head goes back to rest and stays there.
        public void HoldStill()
        {
            moving = false;
            trackers[0].rotation = HeadRest;
        }

        private void FixedUpdate()
        {
            if (!moving)
            {
                return;
            }
            moveTime += Time.fixedDeltaTime;
            float angle = moveAmplitude * Mathf.Sin(2f * Mathf.PI * moveTime / movePeriod);
            trackers[0].rotation = Quaternion.AngleAxis(angle, moveAxis) * HeadRest;
        }
    }
}
