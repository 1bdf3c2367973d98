// Stand-in for Unity: the simulated clock and the coroutine yield instructions.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time, s_realtime;
        private static float s_deltaTime;
        internal static int s_frameCount;
        /// <summary>
        /// realtimeSinceStartup advances by the same simulated step as time here, while in Unity it
        /// follows the real clock.
        /// </summary>
        internal static void Advance(float step) { s_frameCount++; s_deltaTime = step; s_time += step; s_realtime += step; }
        public static float time => (float)s_time;
        public static float deltaTime => s_deltaTime;
        public static float realtimeSinceStartup => (float)s_realtime;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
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

    // The wait is measured from the moment it is yielded.
    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }
}
