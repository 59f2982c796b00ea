// Stand-in for the Unity engine's player loop: scene load, messages and their order, coroutines,
// fixed steps, destruction at the end of the frame and the quit handshake. The start and the tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Nothing here sends OnDestroy: a destroyed object or component gets OnDisable if it was awake
    /// and enabled, and is then only flagged and unlinked, unlike Unity, which calls OnDestroy on
    /// each awoken script it destroys.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static int holdMessages;
        private static int frameCount;
        private static float fixedTime;
        private static int quitRequested;

        internal static double RealTime => clock.Elapsed.TotalSeconds;

        /// <summary>True once Application.Quit was accepted by every wantsToQuit handler.</summary>
        public static bool Quitted { get; private set; }

        /// <summary>Every live GameObject, in creation order.</summary>
        public static IEnumerable<GameObject> Objects => objects.Where(Object.Alive).ToArray();

        /// <summary>Destroys every object and clears the engine's state, as a new run of the program.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects) Mark(go);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            holdMessages = 0;
            frameCount = 0;
            fixedTime = 0;
            quitRequested = 0;
            Quitted = false;
            Application.ResetHandlers();
            Input.Reset();
            Display.Reset();
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            QualitySettings.vSyncCount = 1;
            Gizmos.lines.Clear();
            Application.targetFrameRate = -1;
        }

        /// <summary>Runs build with messages held back, then wakes every active object in creation order.</summary>
        public static void Load(Action build)
        {
            int first = objects.Count;
            holdMessages++;
            try { build(); }
            finally { holdMessages--; }
            foreach (GameObject go in objects.Skip(first).ToArray())
                if (go.activeInHierarchy) WakeOwn(go);
        }

        /// <summary>One frame: Starts, fixed steps, Updates, coroutines, end of frame, destruction, quit check.</summary>
        public static void Frame(float deltaTime)
        {
            frameCount++;
            Input.BeginFrame();
            foreach (Behaviour b in behaviours.ToArray())
                if (b.awoken && !b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }

            fixedTime += Math.Min(deltaTime, 0.3333f);
            while (fixedTime >= Time.fixedDeltaTime)
            {
                fixedTime -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (Behaviour b in behaviours.ToArray())
                    if (b.started && b.isActiveAndEnabled) Send(b, "FixedUpdate");
            }

            Time.deltaTime = deltaTime;
            foreach (Behaviour b in behaviours.ToArray())
                if (b.started && b.isActiveAndEnabled) Send(b, "Update");

            // A coroutine resumes only after yielding null or a WaitForSecondsRealtime whose time
            // has come, or in the pass below after WaitForEndOfFrame; any other yielded value,
            // such as WaitForSeconds or a Coroutine, leaves it waiting for good, unlike Unity,
            // which resumes those when the game time has passed or the inner coroutine ends.
            foreach (Coroutine c in coroutines.ToArray())
                if (c.yieldFrame < frameCount && (c.waitFor is null || c.waitFor is WaitForSecondsRealtime w && RealTime >= w.until)) Resume(c);
            foreach (Coroutine c in coroutines.ToArray())
                if (c.waitFor is WaitForEndOfFrame) Resume(c);

            foreach (Object o in pendingDestroy.ToArray()) DestroyNow(o);
            pendingDestroy.Clear();
            behaviours.RemoveAll(b => b.destroyed);
            objects.RemoveAll(go => go.destroyed);

            if (Interlocked.Exchange(ref quitRequested, 0) == 1 && Application.AskToQuit()) Quitted = true;
        }

        internal static void RequestQuit() => Interlocked.Exchange(ref quitRequested, 1);

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Added(Component component)
        {
            if (!(component is Behaviour b)) return;
            behaviours.Add(b);
            if (holdMessages == 0 && b.gameObject.activeInHierarchy) WakeBehaviour(b);
        }

        /// <summary>Sends Awake/OnEnable or OnDisable through the subtree whose active state changed.</summary>
        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            if (holdMessages > 0 || go.activeInHierarchy == wasActive) return;
            if (wasActive) Disable(go, true);
            else Wake(go);
        }

        private static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            WakeOwn(go);
            foreach (Transform child in go.transform.children.ToArray()) Wake(child.gameObject);
        }

        private static void WakeOwn(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is Behaviour b && !b.destroyed) WakeBehaviour(b);
        }

        private static void WakeBehaviour(Behaviour b)
        {
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.enabled && Object.Alive(b) && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        private static void Disable(GameObject go, bool root)
        {
            if (!root && !go.activeSelf) return;
            foreach (Component c in go.components.ToArray())
                if (c is Behaviour b && b.awoken && b.enabled && !b.destroyed) Send(b, "OnDisable");
            foreach (Transform child in go.transform.children.ToArray()) Disable(child.gameObject, false);
        }

        /// <summary>Calls a message by name, whatever its access; an exception is logged and the frame goes on.</summary>
        internal static void Send(Behaviour b, string message)
        {
            MethodInfo method = Find(b.GetType(), message);
            if (method is null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found is null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = found;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Resume(c);
            if (!c.done) coroutines.Add(c);
            return c;
        }

        private static void Resume(Coroutine c)
        {
            if (!Object.Alive(c.owner) || !c.owner.gameObject.activeInHierarchy) { Stop(c); return; }
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(c); return; }
                if (!moved) { c.stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waitFor = top.Current;
                c.yieldFrame = frameCount;
                return;
            }
            Stop(c);
        }

        private static void Stop(Coroutine c)
        {
            c.done = true;
            coroutines.Remove(c);
        }

        internal static void DestroyLater(Object obj)
        {
            if (Object.Alive(obj) && !pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Disable(go, true);
                go.transform.parent?.children.Remove(go.transform);
                Mark(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c is Behaviour b && b.awoken && b.enabled && c.gameObject.activeInHierarchy) Send(b, "OnDisable");
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        private static void Mark(GameObject go)
        {
            go.destroyed = true;
            foreach (Component c in go.components) c.destroyed = true;
            foreach (Transform child in go.transform.children) Mark(child.gameObject);
        }

        /// <summary>Copies a hierarchy with messages held back, then wakes the copy.</summary>
        internal static GameObject CloneHeld(Func<GameObject> clone)
        {
            holdMessages++;
            GameObject copy;
            try { copy = clone(); }
            finally { holdMessages--; }
            Wake(copy);
            return copy;
        }
    }
}
