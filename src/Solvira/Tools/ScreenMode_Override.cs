/*
 * Switches the app to a two-monitor desktop view once communication is up and the
 * "dual_screen_mode" parameter is true. Update polls each frame until
 * Communication.CommunicationEtablished, checks the parameter once, and starts
 * EnableSecondScreenDisplay. That coroutine activates display 1, resets the main camera and
 * attaches a second camera under it that renders to display 1 with copied settings. Both flags are
 * static, so every instance shares them and the check and setup happen at most once per run.
 * StopXR, StartXR and the reflection copy helpers sit alongside as standalone utilities.
 */
#region
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Solvira.PatientManager;
using Solvira.Tools;
using Solvira.SolviraInteractiveObject;
using Solvira.UI;
using UnityEngine.XR.Management;
using System;

#endregion

namespace Solvira.Tools
{
    public class ScreenMode_Override : ScreenMode
    {
        /// <summary>
        /// Set only after the second camera is fully configured, so an early exit from the
        /// coroutine leaves it false.
        /// </summary>
        private static bool s_isScreenModeEnabled = false;
        /// <summary>
        /// Once true, Update never re-reads the parameter, even in another instance or if the value
        /// changes later.
        /// </summary>
        private static bool s_checkDone = false;

        /// <summary>
        /// Falls back to false when GPv3 has no "dual_screen_mode" entry. Being virtual, a subclass
        /// can supply its own rule.
        /// </summary>
        public virtual bool IsScreenMode()
        {
            return GPv3.TryGetParameter<bool>("dual_screen_mode", false);
        }

        void Update()
        {
            // s_checkDone is set even when screen mode is off, so the decision is made on the
            // first frame after communication is established and never again.
            if (Communication.CommunicationEtablished && s_checkDone == false)
            {
                SolviraPackageDebug.Log("Communication etablished", "Screen mode: " + IsScreenMode(), true, new[] { "ScreenMode" });

                if (IsScreenMode() && s_isScreenModeEnabled == false)
                {
                    StartCoroutine(EnableSecondScreenDisplay());
                }

                s_checkDone = true;
            }
        }

        private static void StopXR()
        {
            SolviraPackageDebug.Log("Stopping XR...", "", true, new[] { "ScreenMode" });

            // Stop
            XRGeneralSettings.Instance.Manager.StopSubsystems();
            // Subsystems are stopped before the loader is deinitialized, so they are torn down
            // while their loader still exists.
            XRGeneralSettings.Instance.Manager.DeinitializeLoader();

            SolviraPackageDebug.Log("XR stopped", "", true, new[] { "ScreenMode" });
        }

        private static IEnumerator StartXR()
        {
            //Start XR
            yield return XRGeneralSettings.Instance.Manager.InitializeLoader();

            // activeLoader is read only after the yielded InitializeLoader has finished. A null
            // value means no loader could start.
            if (XRGeneralSettings.Instance.Manager.activeLoader == null)
            {
                Debug.LogError("Initializing XR Failed. Check Editor or Player log for details.");
            }
            else
            {
                Debug.Log("Starting XR...");
                XRGeneralSettings.Instance.Manager.StartSubsystems();
                yield return null;
            }
            // This log runs in both branches, including after a failed initialization.
            SolviraPackageDebug.Log("OpenXR enabled", "", true, new[] { "ScreenMode" });
        }


        private static IEnumerator EnableSecondScreenDisplay()
        {
            if (s_isScreenModeEnabled)
            {
                yield break;
            }

            // Display.displays includes the primary monitor, so at least two entries are needed.
            if (Display.displays.Length <= 1)
            {
                SolviraPackageDebug.LogError("Can't enable second screen mode", "Not enought display detected", new[] { "SecondScreenDisplay" });
                yield break;
            }
            // Display 1 opens at its native size at 60 Hz, and the primary window becomes a
            // windowed view sized to display 0.
            Display.displays[1].Activate(Display.displays[1].systemWidth, Display.displays[1].systemHeight, 60);
            Screen.SetResolution(Display.displays[0].systemWidth, Display.displays[0].systemHeight, FullScreenMode.Windowed);

            if (Camera.main == null)
            {
                SolviraPackageDebug.LogError("Can't enable screen mode", "Can't access the main camera", new[] { "ScreenMode" });
                yield break;
            }
            // Fix camera position into the local space
            Camera.main.transform.localPosition = new Vector3(0f, CameraHeight, 0f);
            // The main camera sits at the local origin raised by CameraHeight with level rotation,
            // so its view no longer depends on its previous pose.
            Camera.main.transform.localEulerAngles = Vector3.zero;

            // Create second screen camera
            var secCameraGo = Singleton<ScreenMode>.Instance?.secCamera?.gameObject;
            if (secCameraGo == null)
            {
                secCameraGo = new GameObject("[ScreenMode] SecondScreenCamera");
            }

            // Copy position
            secCameraGo.transform.SetParent(Camera.main.transform);
            // With zero local offsets and unit scale under the main camera, the second camera
            // always shares the main camera's pose.
            secCameraGo.transform.localPosition = Vector3.zero;
            secCameraGo.transform.localEulerAngles = Vector3.zero;
            secCameraGo.transform.localScale = Vector3.one;

            if (Singleton<ScreenMode>.Instance?.secCamera == null)
            {
                Singleton<ScreenMode>.Instance.secCamera = secCameraGo.AddComponent<Camera>();
            }
            // Copy camera parameters
            Singleton<ScreenMode>.Instance.secCamera.targetDisplay = 1;
            // A targetDisplay of 1 sends output to the second monitor, and
            // StereoTargetEyeMask.None renders a single non-stereo image.
            Singleton<ScreenMode>.Instance.secCamera.stereoTargetEye = StereoTargetEyeMask.None;
            Singleton<ScreenMode>.Instance.secCamera.cullingMask = Camera.main.cullingMask;
            Singleton<ScreenMode>.Instance.secCamera.nearClipPlane = Camera.main.nearClipPlane;
            Singleton<ScreenMode>.Instance.secCamera.farClipPlane = Camera.main.farClipPlane;
            Singleton<ScreenMode>.Instance.secCamera.clearFlags = Camera.main.clearFlags;
            Singleton<ScreenMode>.Instance.secCamera.backgroundColor = Camera.main.backgroundColor;

            // Both cameras use ScreenMode.FieldOfView, so the two screens show matching views.
            Camera.main.fieldOfView = ScreenMode.FieldOfView;
            Singleton<ScreenMode>.Instance.secCamera.fieldOfView = ScreenMode.FieldOfView;

            //Disable VSync
            QualitySettings.vSyncCount = 0;

            //Set desired FPS
            Application.targetFrameRate = 90;

            s_isScreenModeEnabled = true;

            SolviraPackageDebug.Log("Second screen enabled", "", true, new[] { "ScreenMode" });
        }

        private static void DuplicateAllComponents(GameObject source, GameObject destination)
        {
            var components = source.GetComponents<Component>();
            foreach (var comp in components)
            {
                // Transform is skipped because every GameObject already has one and AddComponent
                // cannot add a second.
                if (comp.GetType() != typeof(Transform))
                {
                    CopyComponent(comp, destination);
                }
            }
        }

        /// <summary>
        /// Adds a component of the source's runtime type, then copies each public property by
        /// reflection, skipping the names in badNames.
        /// </summary>
        static T CopyComponent<T>(T component, GameObject destination) where T : Component
        {
            System.Type type = component.GetType();
            Component copy = destination.AddComponent(type);

            List<string> badNames = new List<string>
            {
                "name",
                "transform",
                "gameObject",
                "rigidbody",
                "camera",
                "scene",
            };

            // Copied fields can be restricted with BindingFlags
            System.Reflection.PropertyInfo[] properties = type.GetProperties();
            foreach (PropertyInfo field in properties)
            {
                try
                {
                    if (badNames.Contains(field.Name))
                    {
                        continue;
                    }
                    // Properties that can't be read or written throw here. The exception is
                    // swallowed, so that property keeps its default and the loop goes on to the
                    // next one.
                    field.SetValue(copy, field.GetValue(component));
                }
                catch (Exception)
                {
                    //let's ignores errors on purpose
                }
            }
            return copy as T;
        }
    }
}
