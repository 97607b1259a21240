// Stand-in for the Unity engine: the player loop and the active scene. Engine is the stand-in's own
// entry point; the real engine runs its loop itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Networking;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        internal class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public int frame;
            public double resumeTime;
        }

        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        static List<Routine> routines = new List<Routine>();
        static List<Action> posted = new List<Action>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        static int frame;
        internal static bool quit;

        /// <summary>
        /// Makes a GameObject outside the scene, as the editor makes a prefab: it gets no messages.
        /// </summary>
        public static GameObject CreatePrefab(string name)
        {
            return new GameObject(name, false);
        }

        /// <summary>
        /// Runs one frame. Returns false once Application.Quit has been called.
        /// </summary>
        public static bool Step()
        {
            if (quit)
            {
                return false;
            }
            frame++;
            Time.Advance();
            List<Action> due = posted;
            posted = new List<Action>();
            foreach (Action action in due)
            {
                action();
            }
            foreach (Component c in Live())
            {
                if (!c.started)
                {
                    c.started = true;
                    Send(c, "Start");
                }
            }
            Broadcast("FixedUpdate");
            if (Physics.autoSimulation)
            {
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Broadcast("Update");
            RunRoutines(false);
            Broadcast("OnGUI");
            RunRoutines(true);
            return !quit;
        }

        /// <summary>
        /// Destroys every scene object and resets time, physics and the network.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject root in roots.ToArray())
            {
                root.Destroy();
            }
            NetworkClient.ShutdownAll();
            NetworkServer.Shutdown();
            NetworkManager.singleton = null;
            roots.Clear();
            components.Clear();
            routines.Clear();
            posted.Clear();
            Time.Reset();
            Physics.autoSimulation = true;
            frame = 0;
            quit = false;
        }

        internal static void Post(Action action)
        {
            posted.Add(action);
        }

        internal static List<Component> Live()
        {
            return components.FindAll(c => c.gameObject.inScene && c.gameObject.activeInHierarchy);
        }

        static void Broadcast(string message)
        {
            foreach (Component c in Live())
            {
                if (!c.destroyed)
                {
                    Send(c, message);
                }
            }
        }

        internal static void Wake(GameObject go)
        {
            if (!go.inScene || !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.components.ToArray())
            {
                if (!c.awoken)
                {
                    c.awoken = true;
                    Send(c, "Awake");
                }
            }
            for (int i = 0; i < go.transform.childCount; i++)
            {
                Wake(go.transform.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Calls a message by name at any access level, the nearest declaration up the type chain.
        /// An exception is logged, as the engine does, and the frame goes on.
        /// </summary>
        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            string key = type.FullName + "." + message;
            MethodInfo method;
            if (!messages.TryGetValue(key, out method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = method;
            }
            if (method != null)
            {
                try
                {
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException);
                }
            }
        }

        internal static void Resume(Routine routine)
        {
            if (routine.owner.destroyed)
            {
                return;
            }
            routine.frame = frame;
            bool more;
            try
            {
                more = routine.body.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return;
            }
            if (more)
            {
                WaitForSeconds wait = routine.body.Current as WaitForSeconds;
                routine.resumeTime = wait == null ? 0 : Time.time + wait.seconds;
                routines.Add(routine);
            }
        }

        /// <summary>
        /// Resumes the routines waiting for the end of the frame, or else those waiting on null
        /// (from an earlier frame) or on seconds that have passed.
        /// </summary>
        static void RunRoutines(bool endOfFrame)
        {
            foreach (Routine routine in routines.ToArray())
            {
                bool atEnd = routine.body.Current is WaitForEndOfFrame;
                bool due = endOfFrame ? atEnd : !atEnd && routine.frame < frame && Time.time >= routine.resumeTime;
                if (due)
                {
                    routines.Remove(routine);
                    Resume(routine);
                }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public GameObject[] GetRootGameObjects()
        {
            return StandIn.Engine.roots.ToArray();
        }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene();
        }
    }
}
