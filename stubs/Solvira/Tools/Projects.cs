// Stand-in for the platform SDK's project information: the build's version, read from the loaded
// scripts' assembly (Assembly-CSharp, whose project file sets <Version>).
using System;
using System.Reflection;
using UnityEngine;

namespace Solvira.Tools
{
    public static class Projects
    {
        public class Project
        {
            public BuildData buildData;
        }

        public class BuildData
        {
            public string Version;
            public Vector3Int version;
        }

        public static Project GetProject()
        {
            Version found = new Version(0, 0, 0);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName name = assembly.GetName();
                if (name.Name == "Assembly-CSharp" && name.Version != null)
                {
                    found = name.Version;
                }
            }
            Vector3Int version = new Vector3Int(found.Major, found.Minor, Math.Max(found.Build, 0));
            return new Project
            {
                buildData = new BuildData
                {
                    Version = version.x + "." + version.y + "." + version.z,
                    version = version
                }
            };
        }
    }
}
