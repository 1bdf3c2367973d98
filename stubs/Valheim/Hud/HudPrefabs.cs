// Stand-in for Valheim (the game): the HUD, console, camera and environment prefabs, and the host's /screen action.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;

public static partial class GamePrefabs
{
    static partial void BuildHud()
    {
        Create("_EnvMan").AddComponent<EnvMan>();

        GameObject hudRoot = Create("_Hud");
        Hud hud = hudRoot.AddComponent<Hud>();
        MessageHud messages = hudRoot.AddComponent<MessageHud>();
        hudRoot.AddComponent<InventoryGui>();
        GameObject loading = new GameObject("LoadingScreen", typeof(RectTransform));
        loading.transform.SetParent(hudRoot.transform);
        hud.m_loadingScreen = loading.AddComponent<CanvasGroup>();
        GameObject canvas = new GameObject("HudCanvas", typeof(RectTransform));
        canvas.transform.SetParent(hudRoot.transform);
        messages.m_messageCenterText = AddText(canvas, "MessageCenter", 32f);
        messages.m_messageText = AddText(canvas, "MessageTopLeft", 20f);

        Create("_Console").AddComponent<Console>();

        GameObject cameraRoot = Create("_GameCamera");
        cameraRoot.AddComponent<Camera>();
        cameraRoot.AddComponent<GameCamera>();
    }

    static TMP_Text AddText(GameObject parent, string name, float fontSize)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform);
        TMP_Text text = go.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        text.text = "";
        return text;
    }
}

public static partial class HostActions
{
    static partial void RegisterHudActions()
    {
        Actions["/screen"] = args => ShowScreen(args.Length > 0 && int.TryParse(args[0], out int n) ? n : 5);
        // The player lies down in a bed: with everyone asleep, the night is skipped to the morning.
        Actions["/sleep"] = args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null || EnvMan.instance == null || !ZNet.instance.IsServer()) Say("Nobody here can sleep the night away.");
            else if (!EnvMan.IsNight()) Say("You can only sleep at night.");
            else
            {
                player.SetSleeping(true);
                EnvMan.instance.SkipToMorning();
                Say("Sleeping until morning.");
            }
        };
    }

    /// <summary>What a person sees now: GUI labels, HUD messages and status texts, the black screen, open panels, the console's last lines.</summary>
    static void ShowScreen(int consoleLines)
    {
        List<string> lines = new List<string>();
        foreach (string label in EngineLoop.ScreenLabels) lines.Add("GUI: " + OneLine(label));

        MessageHud messages = MessageHud.instance;
        if (messages != null)
        {
            foreach (string message in messages.GetShownMessages()) lines.Add("HUD: " + OneLine(message));
            foreach (TMP_Text text in messages.GetComponentsInChildren<TMP_Text>())
            {
                if (text == messages.m_messageCenterText || text == messages.m_messageText) continue;
                if (text.gameObject.activeInHierarchy && !string.IsNullOrEmpty(text.text))
                    lines.Add("Status: " + OneLine(text.text));
            }
        }

        Player player = Player.m_localPlayer;
        if (player != null)
        {
            lines.Add("Health: " + Number(player.GetHealth()) + "/" + Number(player.GetMaxHealth()) + (player.IsDead() ? " (dead)" : ""));
            if (player.GetSEMan() != null)
                foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
                    lines.Add("Effect: " + Localization.instance.Localize(effect.m_name)
                        + (effect.m_ttl > 0f ? " " + Number(Mathf.Max(0f, effect.GetRemaningTime())) + " s left" : ""));
            player.GetGuardianPowerHUD(out StatusEffect power, out float cooldown);
            if (power != null)
                lines.Add("Forsaken power: " + Localization.instance.Localize(power.m_name)
                    + (cooldown > 0f ? " (cooldown " + Number(cooldown) + " s)" : " (ready)"));
        }

        EnvMan env = EnvMan.instance;
        if (env != null && ZNet.instance != null)
        {
            float fraction = env.GetDayFraction();
            lines.Add("World: day " + env.GetDay() + ", " + (EnvMan.IsNight() ? "night" : "day") + " (time of day "
                + fraction.ToString("0.00", CultureInfo.InvariantCulture) + (env.IsTimeSkipping() ? ", skipping to morning" : "") + ")");
        }

        float black = Hud.instance != null ? Hud.instance.GetBlackScreenAlpha() : 0f;
        if (black > 0f) lines.Add("Black screen (alpha " + black.ToString("0.00", CultureInfo.InvariantCulture) + ")");

        foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            foreach (FieldInfo field in behaviour.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.FieldType != typeof(GameObject) || !IsPanelName(field.Name)) continue;
                GameObject panel = field.GetValue(behaviour) as GameObject;
                if (panel == null || !panel.activeInHierarchy) continue;
                List<string> texts = new List<string>();
                foreach (TMP_Text text in panel.GetComponentsInChildren<TMP_Text>())
                    if (text.gameObject.activeInHierarchy && !string.IsNullOrEmpty(text.text)) texts.Add(OneLine(text.text));
                lines.Add("Panel: " + field.Name + " (" + panel.name + ")" + (texts.Count > 0 ? ": " + string.Join(" | ", texts) : ""));
            }
        }

        if (global::Console.instance != null)
            foreach (string line in global::Console.instance.GetRecentLines(consoleLines)) lines.Add("Console: " + line);

        Say("Screen:" + (lines.Count == 0 ? " (nothing shown)" : ""));
        foreach (string line in lines) Say("  " + line);
    }

    static bool IsPanelName(string name)
    {
        foreach (string word in new[] { "panel", "screen", "menu", "dialog", "window" })
            if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    static string Number(float value)
    {
        return Mathf.CeilToInt(value).ToString(CultureInfo.InvariantCulture);
    }

    static string OneLine(string text)
    {
        return text.Replace("\r", "").Replace("\n", " / ");
    }
}
