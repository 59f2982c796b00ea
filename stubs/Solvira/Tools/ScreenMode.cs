// Stand-in for the platform SDK's screen mode component (the base of the project's ScreenMode_Override):
// the second screen's camera, and the camera height and field of view used on a screen.
using UnityEngine;

namespace Solvira.Tools
{
    public class ScreenMode : Singleton<ScreenMode>
    {
        public Camera secCamera;

        public static float CameraHeight = 1.2f;
        public static float FieldOfView = 60f;
    }
}
