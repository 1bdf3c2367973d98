// Stand-in for Unity: the simulated clock and the coroutine yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time, s_unscaledTime, s_realtime;
        private static float s_deltaTime, s_unscaledDeltaTime;
        private static int s_frameCount;
        private static float s_timeScale = 1f;

        internal static void Advance(float step)
        {
            s_frameCount++;
            s_unscaledDeltaTime = step;
            s_deltaTime = step * s_timeScale;
            s_time += s_deltaTime;
            s_unscaledTime += step;
            s_realtime += step;
        }

        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float deltaTime => s_deltaTime;
        public static float smoothDeltaTime => s_deltaTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static double unscaledTimeAsDouble => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float realtimeSinceStartup => (float)s_realtime;
        public static double realtimeSinceStartupAsDouble => s_realtime;
        public static float fixedTime => (float)s_time;
        public static double fixedTimeAsDouble => s_time;
        /// <summary>FixedUpdate runs once per frame here, so the fixed step is the frame's step (setting it is ignored).</summary>
        public static float fixedDeltaTime { get => s_deltaTime; set { } }
        public static float fixedUnscaledDeltaTime => s_unscaledDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeSinceLevelLoad => (float)(s_time - SceneManagement.SceneManager.s_loadTime);
        public static int frameCount => s_frameCount;
        public static int captureFramerate { get; set; }
        public static float timeScale { get => s_timeScale; set => s_timeScale = Math.Max(0f, value); }
        public static bool inFixedTimeStep => false;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal string m_methodName;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal int m_yieldFrame;
        internal double m_until;
        internal bool m_done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    // Not a CustomYieldInstruction to the engine's runner: the wait is measured from the moment it is yielded.
    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }
}
