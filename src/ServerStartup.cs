using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    /// <summary>
    /// Startup of a dedicated server: a usable Steam app identifier is set before Steam starts, and the last log
    /// lines are kept until the main menu wakes. If the game quits before Steam was initialised, those lines are
    /// printed with the common causes and the console window is kept open instead of the process exiting silently.
    /// </summary>
    internal static class ServerStartup
    {
        private const string GameAppId = "892970";
        // Identifiers the game accepts; a missing or other one is set to the base game's.
        private static readonly string[] AcceptedAppIds = { GameAppId, "1223920" };

        public static void Apply(Harmony harmony)
        {
            // Runs at plugin load, before Steam starts, because the identifier is read when Steam
            // initialises.
            EnsureSteamAppId();
            // Subscribed at load so the lines from the whole startup are captured.
            Application.logMessageReceived += OnLog;
            Application.wantsToQuit += OnWantsToQuit;
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "Awake"),
                postfix: new HarmonyMethod(typeof(ServerStartup), nameof(FejdStartupAwakePostfix)));
        }

        /// <summary>The last lines the log listener below saw, so a failed startup can show what the game had just done.</summary>
        private static readonly Queue<string> Recent = new Queue<string>();
        /// <summary>
        /// Example: after a 13th line is added, the oldest is dropped and 12 remain.
        /// </summary>
        private const int RecentLines = 12;

        private static bool _started;

        /// <summary>The main menu has woken: capture ends, and whether Steam came up decides if a later quit is a startup failure.</summary>
        private static void FejdStartupAwakePostfix()
        {
            _capturing = false;
            // Read by reflection; false means Steam did not come up, and a later quit is treated
            // as a startup failure.
            _started = Traverse.Create(typeof(SteamManager)).Property("Initialized").GetValue<bool>();
        }

        /// <summary>Keeps the most recent non-empty log lines while startup is being captured.</summary>
        private static void OnLog(string message, string stackTrace, LogType type)
        {
            // Blank and whitespace-only messages are skipped so they do not push real lines out of
            // the queue.
            if (!_capturing || string.IsNullOrWhiteSpace(message)) return;
            Recent.Enqueue(message.Trim());
            while (Recent.Count > RecentLines) Recent.Dequeue();
        }

        private static bool _capturing = true;

        /// <summary>A quit before Steam was initialised is a startup failure: show the last lines and keep the window open.</summary>
        private static bool OnWantsToQuit()
        {
            // A quit after Steam came up is normal. Once the error has been shown, the next quit
            // request, such as closing the window, is let through.
            if (_started || StartupError.Shown) return true;
            var lines = new List<string> { "MUCKHEIM: THIS SERVER DID NOT START.", "Valheim stopped during startup. The last lines it logged were:", "" };
            foreach (var line in Recent) lines.Add("  " + line);
            lines.Add("");
            lines.Add("Common causes: Steam is not running (start Steam first), or the password is too short");
            lines.Add("(at least 5 characters) or appears in the server name.");
            StartupError.Show(lines.ToArray());
            // Cancels the quit, so the process and its console window stay open.
            return false;
        }

        /// <summary>An accepted identifier in the `SteamAppId` environment variable is kept; a missing or other one
        /// is replaced with the base game's.</summary>
        private static void EnsureSteamAppId()
        {
            var configured = Environment.GetEnvironmentVariable("SteamAppId");
            // An unset variable gives null, which matches no entry, so it is replaced.
            if (Array.IndexOf(AcceptedAppIds, configured) >= 0)
                return;
            Environment.SetEnvironmentVariable("SteamAppId", GameAppId);
            Plugin.Log.LogInfo("Steam app ID set to " + GameAppId + " for this server (was " + (configured ?? "unset") + ").");
        }
    }

    /// <summary>
    /// Prints a startup failure to the logs framed by rules, and repeats it every few seconds from a hidden object
    /// so it stays readable in the console window.
    /// </summary>
    internal class StartupError : MonoBehaviour
    {
        private const float RepeatSeconds = 15f;
        private static string[] _lines;
        private float _nextAt;

        public static bool Shown => _lines != null;

        public static void Show(params string[] lines)
        {
            var rule = new string('=', 80);
            // Adds four framing lines: a rule, a blank line, a note and a rule. Example: 3 lines
            // become 7.
            _lines = new string[lines.Length + 4];
            _lines[0] = rule;
            lines.CopyTo(_lines, 1);
            _lines[lines.Length + 1] = "";
            _lines[lines.Length + 2] = "This window stays open so you can read this. Close it (or press Ctrl+C) to exit.";
            _lines[lines.Length + 3] = rule;
            Print();
            var host = new GameObject("MuckheimStartupError");
            // Survives scene loads and is hidden, so Update keeps repeating the message.
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            // The first repeat comes 15 s after the initial print. Real time is unaffected by the
            // time scale.
            host.AddComponent<StartupError>()._nextAt = Time.realtimeSinceStartup + RepeatSeconds;
        }

        private static void Print()
        {
            foreach (var line in _lines)
            {
                Plugin.Log.LogError(line);
                // Written to both the BepInEx log and the game's log.
                ZLog.LogError(line);
            }
        }

        private void Update()
        {
            if (Time.realtimeSinceStartup < _nextAt) return;
            _nextAt = Time.realtimeSinceStartup + RepeatSeconds;
            Print();
        }
    }
}
