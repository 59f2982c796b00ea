// Stand-in for the Unity engine's runtime services: Input, Time, Debug, Application and the attributes
// the scripts carry. Keys are pressed through Input.Press by the start and the tests.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, KeypadEnter,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, LeftControl, RightControl, LeftShift, RightShift,
        JoystickButton0, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5
    }

    public static class Input
    {
        private static readonly List<KeyCode> pressed = new List<KeyCode>();
        private static HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

        /// <summary>Presses a key: it is down on the next frame and up on the frame after.</summary>
        public static void Press(KeyCode key)
        {
            lock (pressed) pressed.Add(key);
        }

        internal static void BeginFrame()
        {
            up = down;
            lock (pressed)
            {
                down = new HashSet<KeyCode>(pressed);
                pressed.Clear();
            }
        }

        internal static void Reset()
        {
            lock (pressed) pressed.Clear();
            down = new HashSet<KeyCode>();
            up = new HashSet<KeyCode>();
        }

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        public static bool GetKeyUp(KeyCode key) => up.Contains(key);

        /// <summary>No analog device is connected: every axis rests at 0.</summary>
        public static float GetAxis(string axisName) => 0f;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine(message);

        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Application
    {
        public static string dataPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "Data");

        public static int targetFrameRate { get; set; } = -1;

        public static event Func<bool> wantsToQuit;

        /// <summary>Asks the player loop to quit; it may be called from any thread.</summary>
        public static void Quit() => PlayerLoop.RequestQuit();

        /// <summary>Asks every wantsToQuit handler, on the player loop's thread; a false cancels the quit.</summary>
        internal static bool AskToQuit()
        {
            bool quit = true;
            if (wantsToQuit != null)
                foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                    quit &= handler();
            return quit;
        }

        internal static void ResetHandlers() => wantsToQuit = null;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header) => this.header = header;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;

        public RequireComponent(Type type) => this.type = type;
    }
}
