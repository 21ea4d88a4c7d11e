// Stand-in for the Unity engine's player loop, time and log. FrameLoop is the stand-in's own entry
// point: the host program (example/, tests/) steps frames with it, as the engine would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class FrameLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object target, float at)> pendingDestroys = new List<(Object, float)>();

        internal static void ScheduleDestroy(Object obj, float at)
        {
            pendingDestroys.Add((obj, at));
        }

        // One frame: Start once before the first Update, Update, coroutines, LateUpdate, then the
        // objects whose Destroy time has come.
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // Only Awake, Start, Update, LateUpdate and coroutines reach behaviours here; there is
            // no FixedUpdate, OnEnable or OnDisable as there is in Unity.
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.started || !Runs(behaviour)) continue;
                behaviour.started = true;
                if (behaviour.Call("Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.started && Runs(behaviour)) behaviour.Call("Update");
            }
            foreach (MonoBehaviour behaviour in Live())
            {
                if (Runs(behaviour)) behaviour.StepCoroutines();
            }
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.started && Runs(behaviour)) behaviour.Call("LateUpdate");
            }
            foreach (var pending in pendingDestroys.Where(p => p.at <= Time.time).ToList())
            {
                pendingDestroys.Remove(pending);
                pending.target.DestroyNow();
            }
        }

        public static void Run(float seconds, float deltaTime)
        {
            for (float t = 0f; t < seconds - deltaTime / 2f; t += deltaTime) Step(deltaTime);
        }

        // Ends the scene: every object in it is destroyed at once. Time goes on, as in Unity.
        public static void Clear()
        {
            foreach (GameObject go in objects.ToArray()) go.DestroyNow();
            pendingDestroys.Clear();
        }

        private static List<MonoBehaviour> Live()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.ToList();
        }

        private static bool Runs(MonoBehaviour behaviour)
        {
            return !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3
    }

    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static class Application
    {
        public static event LogCallback logMessageReceived;

        internal static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine("[" + (type == LogType.Log ? "Info" : type.ToString()) + "] " + text);
            logMessageReceived?.Invoke(text, "", type);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Application.Write(LogType.Log, message);
        }

        public static void LogWarning(object message)
        {
            Application.Write(LogType.Warning, message);
        }

        public static void LogError(object message)
        {
            Application.Write(LogType.Error, message);
        }
    }
}
