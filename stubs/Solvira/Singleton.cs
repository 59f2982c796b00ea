// Stand-in for the platform SDK's singleton components: the component whose Awake ran last is the Instance.
using UnityEngine;

namespace Solvira
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = this as T;
        }
    }

    // Kept across scene loads on the platform; here there is one scene, so it is a Singleton.
    public class PersistentSingleton<T> : Singleton<T> where T : MonoBehaviour
    {
    }
}
