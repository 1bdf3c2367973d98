/*
 * Sets up the mod and draws its menu messages. Awake creates one Harmony instance and patches
 * three FejdStartup methods to keep the static _leavingMenu flag current. It hands the same
 * Harmony instance to every feature class's Apply and adds the feature components to the plugin's
 * own GameObject. On each OnGUI call, a save-folder reminder is drawn while a character or
 * start-game panel is active and the player is not leaving the menu. A warning set through Warn is
 * then drawn until its time runs out.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string PluginGuid = "com.muckheim.mod";
        public const string PluginName = "Muckheim";
        public const string PluginVersion = "0.2.1";

        /// <summary>
        /// Measured against Time.realtimeSinceStartup, so time scaling does not stretch or shorten
        /// how long a warning stays up.
        /// </summary>
        private const float WarningSeconds = 8f;

        /// <summary>
        /// Assigned at the start of Awake, so Warn relies on Awake having run first.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Only one warning is kept; a later Warn call replaces the text and restarts the timer.
        /// </summary>
        private static string _warning;
        private static float _warningHideAt;
        private GUIStyle _warnStyle;
        private GUIStyle _reminderStyle;

        private const string SaveReminder =
            "These are your Muckheim characters and worlds, kept in their own folder. " +
            "Your normal Valheim characters and worlds stay safe in their usual folder " +
            "so they don't get mucked up. Disable Muckheim to play them.";

        // Set when the player leaves the character-selection menu for the world, so the
        // reminder doesn't linger on top of the loading screen.
        private static bool _leavingMenu;

        private void Awake()
        {
            Log = Logger;
            Harmony harmony = new Harmony(PluginGuid);

            // Runs after every menu Awake and clears _leavingMenu, so the reminder can show again
            // when the menu reloads.
            harmony.Patch(
                AccessTools.Method(typeof(FejdStartup), "Awake"),
                postfix: new HarmonyMethod(typeof(Plugin), "MenuAwakePostfix"));

            // Entering the world goes through this method; the reminder is hidden from then on.
            harmony.Patch(
                AccessTools.Method(typeof(FejdStartup), "TransitionToMainScene"),
                prefix: new HarmonyMethod(typeof(Plugin), "TransitionToMainScenePrefix"));

            // A failed connection returns to the menu, so the reminder shows again.
            harmony.Patch(
                AccessTools.Method(typeof(FejdStartup), "OnConnectionFailedOk"),
                postfix: new HarmonyMethod(typeof(Plugin), "MenuAwakePostfix"));

            SaveFolders.Apply(harmony);

            ServerConfig.LoadLocal();

            gameObject.AddComponent<NightRaids>();
            gameObject.AddComponent<DungeonCurfew>();
            gameObject.AddComponent<TestDummies>();
            gameObject.AddComponent<DeathRevival>();
            gameObject.AddComponent<GameRestart>();

            // When WinCondition.Enabled is false, both this component and the later
            // WinCondition.Apply are skipped.
            if (WinCondition.Enabled)
            {
                gameObject.AddComponent<WinCondition>();
            }

            DayNightCycle.Apply(harmony);
            GuardianPowerCooldown.Apply(harmony);
            GuardianPowerDuration.Apply(harmony);

            NightRaids.ApplyCommands(harmony);
            DungeonCurfew.Apply(harmony);
            TestDummies.Apply(harmony);
            DeathRevival.Apply(harmony);
            GameRestart.Apply(harmony);
            SkillCap.Apply(harmony);
            PlayerCapacity.Apply(harmony);
            BuffChests.Apply(harmony);
            LocationLoot.Apply(harmony);
            GoldDrops.Apply(harmony);
            Recipes.Apply(harmony);
            StationSpeed.Apply(harmony);
            PlantGrowth.Apply(harmony);

            if (WinCondition.Enabled)
            {
                WinCondition.Apply(harmony);
            }

            TerrainPatcher.Apply(harmony);
            ServerConfig.Apply(harmony);
            NoAchievements.Apply(harmony);

            gameObject.AddComponent<GameLogos>();

            // Only when MUCKHEIM_TERRAIN_CAPTURE is set.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MUCKHEIM_TERRAIN_CAPTURE")))
            {
                gameObject.AddComponent<TerrainCaptureRunner>();
            }

            // Dedicated server only: a server runs on the null graphics device.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                ServerStartup.Apply(harmony);
            }
        }

        /// <summary>
        /// Logs the message and shows it on screen for WarningSeconds; a call at realtime 100 s
        /// hides it once the clock passes 108 s.
        /// </summary>
        internal static void Warn(string message)
        {
            Log.LogWarning(message);
            _warning = message;
            _warningHideAt = Time.realtimeSinceStartup + WarningSeconds;
        }

        private static void MenuAwakePostfix()
        {
            _leavingMenu = false;
        }

        private static void TransitionToMainScenePrefix()
        {
            _leavingMenu = true;
        }

        /// <summary>
        /// Draws nothing unless the character-select or start-game panel is active in the hierarchy
        /// and the game is not moving to the main scene.
        /// </summary>
        private void DrawSaveReminder(FejdStartup fejd)
        {
            bool onSelection =
                (fejd.m_selectCharacterPanel != null && fejd.m_selectCharacterPanel.activeInHierarchy) ||
                (fejd.m_startGamePanel != null && fejd.m_startGamePanel.activeInHierarchy);
            if (!onSelection || _leavingMenu)
            {
                return;
            }

            // Built on first use inside OnGUI, where GUI.skin is available, and reused afterwards.
            if (_reminderStyle == null)
            {
                _reminderStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true
                };
                _reminderStyle.normal.textColor = new Color(1f, 0.85f, 0.4f);
            }

            // Centred band covering 70% of the screen width, 130 px from the top and 60 px tall;
            // on a 1920 px wide screen it starts at x = 288 and is 1344 px wide.
            Rect box = new Rect(Screen.width * 0.15f, 130f, Screen.width * 0.7f, 60f);
            // Dark backing drawn first.
            Color before = GUI.color;
            // DrawTexture tints by GUI.color, so the white texture becomes 55% opaque black; the
            // colour is restored before the label so the text is not tinted.
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = before;
            GUI.Label(box, SaveReminder, _reminderStyle);
        }

        private void OnGUI()
        {
            if (FejdStartup.instance != null)
            {
                DrawSaveReminder(FejdStartup.instance);
            }

            // Checked after the reminder so that a missing or expired warning does not stop the
            // reminder from drawing.
            if (_warning == null || Time.realtimeSinceStartup > _warningHideAt)
            {
                return;
            }

            if (_warnStyle == null)
            {
                _warnStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 28,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true
                };
                _warnStyle.normal.textColor = new Color(1f, 0.35f, 0.3f);
            }

            // Uses 80% of the width, starting 40% of the way down the screen.
            GUI.Label(new Rect(Screen.width * 0.1f, Screen.height * 0.4f, Screen.width * 0.8f, 160f), _warning, _warnStyle);
        }
    }
}
