/*
 * Keeps players out of dungeons at night. A Harmony prefix on Teleport.Interact refuses night-time
 * portal use when the portal's target point lies in an interior. Update, limited to once a second,
 * moves a local player found in an interior at night to a point chosen by TryFindExit. Apply must
 * be called with a Harmony instance for entries to be blocked, while the eject check only runs
 * while the component is attached and enabled.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    // While the sun is down, dungeon entrances are sealed, and a player
    // already inside is sent back to the surface.
    internal sealed class DungeonCurfew : MonoBehaviour
    {
        private const float CheckSeconds = 1f;
        private const string BlockedMessage = "The dungeon is sealed at night.";
        private const string KickedMessage = "Night falls. The dungeon casts you out!";

        /// <summary>
        /// Time.time at which Update next runs its check; it starts at zero, so the first frame
        /// checks at once.
        /// </summary>
        private float _nextCheck;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(
                original: AccessTools.Method(typeof(Teleport), "Interact"),
                prefix: new HarmonyMethod(typeof(DungeonCurfew), nameof(InteractPrefix)));
        }

        // Using a portal that leads into a dungeon at night shows a
        // message and leaves you standing in front of it.
        private static bool InteractPrefix(Teleport __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Held interactions, portals without a target, and daytime all fall through; returning
            // true lets the game's own Interact run.
            if (hold || __instance.m_targetPoint == null || !EnvMan.IsNight()) return true;
            // Only entries from outside into an interior are blocked, so a character already in an
            // interior can still use any portal.
            if (character == null || character.InInterior()
                || !Character.InInterior(__instance.m_targetPoint.transform.position)) return true;

            character.Message(MessageHud.MessageType.Center, BlockedMessage);
            Plugin.Log.LogInfo("Dungeon curfew: blocked a dungeon entry at night.");
            // Returning false skips the original Interact, so __result is the value the caller
            // gets; false reports the interaction as not done.
            __result = false;
            return false;
        }

        // A local player who is inside a dungeon at night is teleported out.
        private void Update()
        {
            if (Time.time < _nextCheck) return;
            // Limits the scan below to once per CheckSeconds: a check at 10.0 s sets the next one
            // to 11.0 s, and frames before that return early.
            _nextCheck = Time.time + CheckSeconds;

            Player player = Player.m_localPlayer;
            if (player == null || EnvMan.instance == null || !EnvMan.IsNight()) return;
            // Dead players and players already teleporting are skipped, so no second teleport is
            // started on top of a running one.
            if (!player.InInterior() || player.IsDead() || player.IsTeleporting()) return;

            if (!TryFindExit(player.transform.position, out Vector3 position, out Quaternion rotation))
            {
                Plugin.Log.LogWarning($"Dungeon curfew: no exit found for the local player at {player.transform.position}.");
                return;
            }

            // The message and log follow only when TeleportTo reports true; otherwise the next
            // check a second later tries again.
            if (player.TeleportTo(position, rotation, false))
            {
                player.Message(MessageHud.MessageType.Center, KickedMessage);
                Plugin.Log.LogInfo("Dungeon curfew: teleported the local player out of a dungeon.");
            }
        }

        // The outside end of the nearest dungeon portal instance;
        // failing that, the surface above the nearest dungeon entrance.
        private static bool TryFindExit(Vector3 from, out Vector3 position, out Quaternion rotation)
        {
            Teleport exit = null;
            float best = float.MaxValue;

            foreach (Teleport portal in UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
            {
                // A portal counts as an exit only if it stands in an interior and its target point
                // is outside.
                if (portal.m_targetPoint == null
                    || !Character.InInterior(portal.transform.position)
                    || Character.InInterior(portal.m_targetPoint.transform.position))
                    continue;

                // Squared distance is enough for comparison, and the strict less-than keeps the
                // first of equally near portals.
                float distance = (portal.transform.position - from).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    exit = portal;
                }
            }

            if (exit != null)
            {
                Transform target = exit.m_targetPoint.transform;
                position = target.position + target.forward - target.up;
                rotation = target.rotation;
                return true;
            }

            // Used when no exit portal is found: the zone location at the player's position,
            // raised to one unit above the ground height at its origin.
            Location dungeon = Location.GetZoneLocation(from);
            if (dungeon != null)
            {
                position = dungeon.transform.position;
                position.y = NightRaids.GroundHeight(position) + 1f;
                rotation = dungeon.transform.rotation;
                return true;
            }

            // With neither a portal nor a location, Update logs a warning and tries again at the
            // next check.
            position = Vector3.zero;
            rotation = default(Quaternion);
            return false;
        }
    }
}
