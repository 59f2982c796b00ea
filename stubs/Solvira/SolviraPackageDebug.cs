// Stand-in for the platform SDK's logger: one "[tags] title: message" line to the engine's log.
using UnityEngine;

namespace Solvira
{
    public static class SolviraPackageDebug
    {
        public static void Log(string title, string message, bool show, string[] tags)
        {
            if (show)
            {
                Debug.Log(Line(title, message, tags));
            }
        }

        public static void LogError(string title, string message, string[] tags)
        {
            Debug.LogError(Line(title, message, tags));
        }

        private static string Line(string title, string message, string[] tags)
        {
            string line = "[" + string.Join(", ", tags ?? new string[0]) + "] " + title;
            return string.IsNullOrEmpty(message) ? line : line + ": " + message;
        }
    }
}
