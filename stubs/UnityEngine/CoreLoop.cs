// Stand-in for Unity's player loop and Time: HostLoop is the frame driver that the host's Main
// calls (one rendered frame of 1/60 s, fixed steps of Time.fixedDeltaTime with physics, then
// Start, Update, coroutines, LateUpdate and OnGUI on each live script in [DefaultExecutionOrder]
// order, then the queued destroys) and, when the game closes, the quit. Time reads back what the
// loop advanced.
using System;

namespace UnityEngine
{
    public static class HostLoop
    {
        public const float FrameStep = 1f / 60f;

        // One rendered frame.
        public static void Frame()
        {
            Time.HostBeginFrame(FrameStep);
            Input.HostBeginFrame();
            Object.HostFlushDestroys();
            Starts();
            while (Time.hostFixedTime + Time.fixedDeltaTime <= Time.hostTime + 1e-9)
            {
                Time.hostFixedTime += Time.fixedDeltaTime;
                Time.hostInFixed = true;
                try
                {
                    Each("FixedUpdate");
                    try
                    {
                        Physics.Simulate(Time.fixedDeltaTime);
                    }
                    catch (Exception e)
                    {
                        HostReport(e);
                    }
                }
                finally
                {
                    Time.hostInFixed = false;
                }
            }
            Starts();
            Each("Update");
            Coroutine.HostRunAll();
            Each("LateUpdate");
            Camera.HostRenderAll();
            GUI.BeginPass();
            Each("OnGUI");
            Object.HostFlushDestroys();
        }

        // Frames for that many seconds of game time.
        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameStep);
            for (int i = 0; i < frames; i++)
            {
                Frame();
            }
        }

        // The game is closing: OnApplicationQuit on every live script, then every live object is
        // destroyed (each script's OnDestroy runs), the roots in the order they were made.
        public static void Quit()
        {
            foreach (MonoBehaviour mb in MonoBehaviour.hostAll.ToArray())
            {
                if (!mb.hostDestroyed && mb.hostAwoken)
                {
                    mb.HostCall("OnApplicationQuit");
                }
            }
            foreach (GameObject go in GameObject.hostAll.ToArray())
            {
                if (!go.hostDestroyed && go.transform.parent == null)
                {
                    go.HostDestroyTree();
                }
            }
        }

        // An exception thrown by a script is printed and the loop goes on, as in Unity.
        internal static void HostReport(Exception e)
        {
            Console.WriteLine("EXC " + e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }

        private static void Starts()
        {
            foreach (MonoBehaviour mb in MonoBehaviour.hostAll.ToArray())
            {
                if (mb.hostOn && !mb.hostStarted && !mb.hostDestroyed)
                {
                    mb.hostStarted = true;
                    mb.HostCall("Start");
                }
            }
        }

        private static void Each(string message)
        {
            foreach (MonoBehaviour mb in MonoBehaviour.hostAll.ToArray())
            {
                if (mb.hostOn && mb.hostStarted && !mb.hostDestroyed)
                {
                    mb.HostCall(message);
                }
            }
        }
    }

    public static class Time
    {
        internal static double hostTime;
        internal static double hostFixedTime;
        internal static bool hostInFixed;
        private static float hostDelta;
        private static int hostFrames;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        // Inside FixedUpdate, time and deltaTime are those of the fixed step, as in Unity.
        public static float time
        {
            get { return (float)(hostInFixed ? hostFixedTime : hostTime); }
        }

        public static float deltaTime
        {
            get { return hostInFixed ? fixedDeltaTime : hostDelta; }
        }

        public static float unscaledTime
        {
            get { return (float)hostTime; }
        }

        public static float unscaledDeltaTime
        {
            get { return hostDelta; }
        }

        public static int frameCount
        {
            get { return hostFrames; }
        }

        internal static void HostBeginFrame(float step)
        {
            hostDelta = step;
            hostTime += step;
            hostFrames++;
        }
    }
}
