// Stand-ins for the Unity engine's devices and assets: renderer, cameras, displays, screen, audio, gizmos,
// XR management. Nothing is drawn or played; each keeps what it is given.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public enum StereoTargetEyeMask { None, Left, Right, Both }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Sprite : Object { }

    public class Font : Object { }

    public class Material : Object
    {
        public Color color = Color.white;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer { }

    public class Canvas : Behaviour
    {
        public int targetDisplay;
    }

    public class Camera : Behaviour
    {
        public int targetDisplay;
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;
        public int cullingMask = -1;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = Color.black;
        public float fieldOfView = 60f;

        /// <summary>The first enabled camera of the scene.</summary>
        public static Camera main => PlayerLoop.Objects.SelectMany(go => go.GetComponents<Camera>()).FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public class AudioSource : Behaviour
    {
        /// <summary>How many times the sound was started; nothing is heard.</summary>
        public int playCount;

        public void Play() => playCount++;
    }

    public struct Keyframe
    {
        public float time, value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;

        /// <summary>A curve through the keys; with none it runs linearly from 0 to 1.</summary>
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys.Length > 0 ? keys : new[] { new Keyframe(0, 0), new Keyframe(1, 1) };

        public float Evaluate(float time)
        {
            // keys[0] always exists because the constructor fills in two keys when given none. An
            // empty curve in Unity keeps no keys and evaluates to 0.
            if (time <= keys[0].time) return keys[0].value;
            // Interpolates linearly between neighbouring keys and ignores tangents. Unity follows
            // a Hermite curve through the keys' tangents: with keys (0,0) and (1,10), which have
            // zero tangents, time 0.25 gives 2.5 here but 1.5625 in Unity.
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].value;
        }
    }

    public class Display
    {
        /// <summary>Two monitors are plugged in, so dual-screen mode can start.</summary>
        public static Display[] displays;

        static Display() => Reset();

        internal static void Reset() => displays = new[] { new Display { active = true }, new Display() };

        public bool active;
        /// <summary>
        /// Every display reports 1920 by 1080 and only the first starts active. Unity lists the
        /// monitors actually connected, each with its own native size.
        /// </summary>
        public int systemWidth = 1920;
        public int systemHeight = 1080;
        public int renderingWidth, renderingHeight, refreshRate;

        public void Activate(int width, int height, int refreshRate)
        {
            active = true;
            renderingWidth = width;
            renderingHeight = height;
            this.refreshRate = refreshRate;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size takes effect at once. Unity applies a resolution change when the
            // current frame ends, so reads in the same frame still return the old size there.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        /// <summary>The lines drawn, with their color: nothing is drawn outside the editor.</summary>
        public static readonly List<(Vector3 from, Vector3 to, Color color)> lines = new List<(Vector3, Vector3, Color)>();

        public static void DrawLine(Vector3 from, Vector3 to) => lines.Add((from, to, color));
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Scenes are built in code by the start; nothing here is called.</summary>
    public static class SceneManager { }
}

namespace UnityEngine.XR.Management
{
    public class XRLoader { }

    /// <summary>No headset is attached: initializing leaves no active loader.</summary>
    public class XRManagerSettings
    {
        public XRLoader activeLoader { get; private set; }
        public bool subsystemsRunning { get; private set; }

        public IEnumerator InitializeLoader()
        {
            // Unity tries each loader in the manager's list and may take several frames. Here the
            // routine ends at once with activeLoader still null, so StartSubsystems leaves
            // subsystemsRunning false.
            yield break;
        }

        public void DeinitializeLoader() => activeLoader = null;

        public void StartSubsystems() => subsystemsRunning = activeLoader != null;

        public void StopSubsystems() => subsystemsRunning = false;
    }

    public class XRGeneralSettings
    {
        public static XRGeneralSettings Instance { get; } = new XRGeneralSettings();

        public XRManagerSettings Manager { get; } = new XRManagerSettings();
    }
}
