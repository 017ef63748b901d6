// Stand-in for the Unity engine's player loop: the driver that Unity itself would be. Whoever runs the game
// (a host program or a test) steps it frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class FrameLoop
    {
        /// <summary>Seconds of game time per frame (Time.deltaTime).</summary>
        public static float timeStep = 1f / 60f;

        /// <summary>Set by Application.Quit(); whoever drives the loop stops stepping.</summary>
        public static bool QuitRequested;

        /// <summary>True while Step runs: a coroutine yielding then resumes next frame, between frames in the next one.</summary>
        internal static bool inStep;

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// One frame: Awake every not-yet-awoken component of active objects (all of them before any
        /// Start), Start, Update, coroutines, tweens, then advance Time.
        /// </summary>
        public static void Step()
        {
            inStep = true;
            try
            {
                Time.deltaTime = timeStep;
                Rewired.ReInput.players.BeginFrame();

                MonoBehaviour[] pending;
                while ((pending = Behaviours().Where(b => !b.awoken && b.gameObject.activeInHierarchy).ToArray()).Length > 0)
                    foreach (MonoBehaviour b in pending)
                    {
                        if (b.awoken || !b.gameObject.activeInHierarchy)
                            continue;
                        b.awoken = true;
                        Send(b, "Awake");
                    }

                foreach (MonoBehaviour b in Behaviours())
                    if (b.awoken && !b.started && b.isActiveAndEnabled)
                    {
                        b.started = true;
                        Send(b, "Start");
                    }

                foreach (MonoBehaviour b in Behaviours())
                    if (b.started && b.isActiveAndEnabled)
                        Send(b, "Update");

                foreach (MonoBehaviour b in Behaviours())
                    if (b.gameObject.activeInHierarchy)
                        b.RunCoroutines();

                LeanTween.Advance(timeStep);

                Rewired.ReInput.players.EndFrame();
                Time.Advance(timeStep);
            }
            finally
            {
                inStep = false;
            }
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
                Step();
        }

        /// <summary>Steps as many frames as it takes for the given game time to pass.</summary>
        public static void RunFor(float seconds)
        {
            Run((int)Math.Ceiling(seconds / timeStep - 1e-4));
        }

        /// <summary>OnApplicationQuit on every live behaviour, then PlayerPrefs are written out, as Unity does.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in Behaviours())
                if (b.awoken && b.gameObject.activeInHierarchy)
                    Send(b, "OnApplicationQuit");
            PlayerPrefs.Save();
        }

        /// <summary>
        /// A fresh start: destroys every object, drops tweens, button presses and unsaved PlayerPrefs
        /// (they are read from disk again), resets Time, the time step and QuitRequested.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.live.ToArray())
                if (go.transform.parent == null)
                    Object.Destroy(go);
            GameObject.live.Clear();
            LeanTween.Clear();
            Rewired.ReInput.players.Clear();
            PlayerPrefs.Forget();
            AudioListener.volume = 1f;
            timeStep = 1f / 60f;
            Time.Restart();
            QuitRequested = false;
        }

        static MonoBehaviour[] Behaviours()
        {
            return GameObject.live.ToArray().SelectMany(go => go.components.ToArray()).OfType<MonoBehaviour>()
                .Where(b => !b.destroyed).ToArray();
        }

        /// <summary>Calls the message method of that name (private ones too); like Unity, an exception is logged.</summary>
        internal static void Send(Behaviour target, string message)
        {
            if (target.destroyed)
                return;
            MethodInfo method = FindMessage(target.GetType(), message);
            if (method == null)
                return;
            try
            {
                object result = method.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mono)
                    mono.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException, target);
            }
        }

        static MethodInfo FindMessage(Type type, string message)
        {
            lock (messages)
            {
                if (!messages.TryGetValue((type, message), out MethodInfo found))
                {
                    for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                    messages[(type, message)] = found;
                }
                return found;
            }
        }
    }
}
