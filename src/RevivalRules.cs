/*
 * Implements the timing rules for bed revival: a respawn delay that grows with each death and
 * shrinks with each sunrise, a fixed revive time and radius, and a game-over test.
 * RevivalParticipant holds one player's state and calls RevivalRules for the delay. Once the death
 * countdown reaches zero, it uses a RevivalProgress to total how long revivers have stood nearby.
 * RevivalStateWire carries that state over a ZPackage, writing and reading its fields in one fixed
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Muckheim
{
    /// The pure rules behind bed revival; the classes below add the per-player state.
    internal static class RevivalRules
    {
        /// <summary>
        /// All delays are in seconds: the delay never drops below 30, grows by 30 per death after
        /// the first, and falls by 10 per sunrise.
        /// </summary>
        internal const int MinimumDelaySeconds = 30;
        internal const int DeathIncreaseSeconds = 30;
        internal const int SunriseReductionSeconds = 10;
        internal const double RevivalSeconds = 5.0;
        internal const double RevivalRadius = 2.5;

        internal static int DelayAfterDeath(int currentDelay, bool firstDeath)
        {
            if (currentDelay < MinimumDelaySeconds)
            {
                throw new ArgumentOutOfRangeException(nameof(currentDelay));
            }
            // The first death resets the delay to the 30 second minimum whatever its current
            // value; later deaths add 30, giving 30, 60, 90. Checked arithmetic throws
            // OverflowException rather than wrapping past int.MaxValue.
            return firstDeath ? MinimumDelaySeconds : checked(currentDelay + DeathIncreaseSeconds);
        }

        internal static int DelayAfterSunrises(int currentDelay, int sunrises)
        {
            if (currentDelay < MinimumDelaySeconds)
            {
                throw new ArgumentOutOfRangeException(nameof(currentDelay));
            }
            if (sunrises < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sunrises));
            }
            // Computed in long so a large sunrise count cannot overflow. The result is floored at
            // 30 and never exceeds currentDelay, so the cast back to int is exact. Example: 90
            // with 4 sunrises gives 50; with 10 sunrises it gives 30.
            long reduced = (long)currentDelay - ((long)sunrises * SunriseReductionSeconds);
            return (int)Math.Max(MinimumDelaySeconds, reduced);
        }

        internal static bool IsGameOver(int onlineParticipants, int livingParticipants)
        {
            if (onlineParticipants < 0 || livingParticipants < 0 || livingParticipants > onlineParticipants)
            {
                throw new ArgumentOutOfRangeException(nameof(livingParticipants));
            }
            // With nobody online the game is not over; it ends only when at least one participant
            // is online and none is alive.
            return onlineParticipants > 0 && livingParticipants == 0;
        }

        internal static bool IsWithinRevivalRadiusSquared(double squaredDistance)
        {
            if (double.IsNaN(squaredDistance) || double.IsInfinity(squaredDistance) || squaredDistance < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(squaredDistance));
            }
            // Callers pass the squared distance, which avoids a square root; the limit is 2.5
            // squared, 6.25.
            return squaredDistance <= RevivalRadius * RevivalRadius;
        }
    }

    /// Counts down while each reviver stands in range. Leaving forgets that
    /// reviver; when everyone leaves, the countdown starts again from zero.
    internal sealed class RevivalProgress<T>
    {
        private readonly Dictionary<T, double> _attempts = new Dictionary<T, double>();

        internal double RemainingSeconds
        {
            get
            {
                double attempt = 0;
                foreach (double value in _attempts.Values)
                {
                    attempt = Math.Max(attempt, value);
                }
                // Example: revivers at 1.5 and 3.0 seconds leave 2.0. The result is clamped at
                // zero, and with no revivers it is the full 5 seconds.
                return Math.Max(0, RevivalRules.RevivalSeconds - attempt);
            }
        }

        internal bool Update(IEnumerable<T> reviversInRange, double elapsedSeconds, bool countdownComplete)
        {
            if (double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds) || elapsedSeconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(elapsedSeconds));
            }
            // Before the death countdown ends, all progress is discarded; participants pass false
            // with no revivers to reset it.
            if (!countdownComplete)
            {
                _attempts.Clear();
                return false;
            }
            var supported = new HashSet<T>(reviversInRange);
            // The keys are copied into a list because removing from a dictionary while enumerating
            // its keys would throw.
            foreach (T reviver in new List<T>(_attempts.Keys))
            {
                if (!supported.Contains(reviver))
                {
                    _attempts.Remove(reviver);
                }
            }
            foreach (T reviver in supported)
            {
                double value;
                // A reviver new this tick is stored at 0 without this tick's elapsed time. With 1
                // second ticks, a reviver first seen on tick one reaches 5 seconds and succeeds on
                // tick six.
                if (_attempts.TryGetValue(reviver, out value))
                {
                    value += elapsedSeconds;
                }
                _attempts[reviver] = value;
                if (value >= RevivalRules.RevivalSeconds)
                {
                    // Returns as soon as one reviver reaches the revive time, so any revivers
                    // after it in the set are not updated this tick.
                    return true;
                }
            }
            return false;
        }
    }

    /// Everything Muckheim remembers about one player across deaths and sessions.
    internal sealed class RevivalParticipant<T>
    {
        internal int DelaySeconds { get; private set; } = RevivalRules.MinimumDelaySeconds;
        internal bool HasDied { get; private set; }
        internal bool IsDead { get; private set; }
        internal double RemainingSeconds { get; private set; }

        private readonly RevivalProgress<T> _progress = new RevivalProgress<T>();
        internal double ReviveRemainingSeconds => _progress.RemainingSeconds;

        internal static RevivalParticipant<T> Restore(int delaySeconds, bool hasDied, bool isDead)
        {
            if (delaySeconds < RevivalRules.MinimumDelaySeconds)
            {
                throw new ArgumentOutOfRangeException(nameof(delaySeconds));
            }
            // A participant who never died must be alive at the minimum delay, matching a fresh
            // instance. A dead one restarts its countdown from the full delay, since no remaining
            // time is restored.
            if (!hasDied && (isDead || delaySeconds != RevivalRules.MinimumDelaySeconds))
            {
                throw new ArgumentException("An undied participant cannot be dead or have a penalty.");
            }
            return new RevivalParticipant<T>
            {
                DelaySeconds = delaySeconds,
                HasDied = hasDied,
                IsDead = isDead,
                RemainingSeconds = isDead ? delaySeconds : 0
            };
        }

        internal void Die()
        {
            if (IsDead)
            {
                throw new InvalidOperationException("The participant is already dead.");
            }
            // !HasDied marks the first death, which resets the delay to the minimum before the
            // countdown is set to it.
            DelaySeconds = RevivalRules.DelayAfterDeath(DelaySeconds, !HasDied);
            HasDied = true;
            IsDead = true;
            RemainingSeconds = DelaySeconds;
            // Clears any revive progress so revivers from an earlier death do not carry over.
            _progress.Update(Array.Empty<T>(), 0, false);
        }

        internal bool TryDie()
        {
            if (IsDead)
            {
                return false;
            }
            Die();
            return true;
        }

        internal bool ReviveImmediately()
        {
            if (!IsDead)
            {
                return false;
            }
            IsDead = false;
            RemainingSeconds = 0;
            _progress.Update(Array.Empty<T>(), 0, false);
            return true;
        }

        internal void Sunrise(int count)
        {
            DelaySeconds = RevivalRules.DelayAfterSunrises(DelaySeconds, count);
        }

        internal bool Update(double elapsedSeconds, IEnumerable<T> nearbyRevivers)
        {
            if (double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds) || elapsedSeconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(elapsedSeconds));
            }
            if (!IsDead)
            {
                throw new InvalidOperationException("The participant is not dead.");
            }
            // While the countdown runs, revive progress is kept empty. The tick that reaches zero
            // does not start revival: leftover elapsed time is dropped and revivers count from the
            // next call.
            if (RemainingSeconds > 0)
            {
                RemainingSeconds = Math.Max(0, RemainingSeconds - elapsedSeconds);
                _progress.Update(Array.Empty<T>(), 0, false);
                return false;
            }
            if (!_progress.Update(nearbyRevivers, elapsedSeconds, true))
            {
                return false;
            }
            // RemainingSeconds is already zero here, so only the dead flag changes; DelaySeconds
            // keeps its penalty for the next death.
            IsDead = false;
            return true;
        }

        internal void RestartCountdown()
        {
            if (!IsDead)
            {
                throw new InvalidOperationException("The participant is not dead.");
            }
            RemainingSeconds = DelaySeconds;
            _progress.Update(Array.Empty<T>(), 0, false);
        }
    }

    /// What is written over a multiplayer connection: the dead one's everything.
    internal struct RevivalStateWire
    {
        internal bool Dead;
        internal int Delay;
        internal float Remaining;
        internal bool Pending;
        internal bool HasGrave;
        internal UnityEngine.Vector3 GravePosition;
        internal string Name;
        internal bool HasReviver;
        internal float ReviveRemaining;

        /// <summary>
        /// Starting state for an unknown player: alive, minimum delay, full revive time, and every
        /// other field at its default.
        /// </summary>
        internal static RevivalStateWire NewPlayer()
        {
            return new RevivalStateWire
            {
                Delay = RevivalRules.MinimumDelaySeconds,
                ReviveRemaining = (float)RevivalRules.RevivalSeconds
            };
        }

        /// <summary>
        /// Fields are written in the same order Read reads them; changing one side without the
        /// other misaligns every later field. A null Name is written as an empty string, so it
        /// reads back as empty.
        /// </summary>
        internal void Write(ZPackage package)
        {
            package.Write(Dead);
            package.Write(Delay);
            package.Write(Remaining);
            package.Write(Pending);
            package.Write(HasGrave);
            package.Write(GravePosition);
            package.Write(Name ?? "");
            package.Write(HasReviver);
            package.Write(ReviveRemaining);
        }

        internal static RevivalStateWire Read(ZPackage package)
        {
            return new RevivalStateWire
            {
                Dead = package.ReadBool(),
                Delay = package.ReadInt(),
                Remaining = package.ReadSingle(),
                Pending = package.ReadBool(),
                HasGrave = package.ReadBool(),
                GravePosition = package.ReadVector3(),
                Name = package.ReadString(),
                HasReviver = package.ReadBool(),
                ReviveRemaining = package.ReadSingle()
            };
        }
    }
}
