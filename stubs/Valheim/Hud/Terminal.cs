// Stand-in for Valheim (the game): Terminal, the console's base with the static command registry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public abstract partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];

        public int TryParameterInt(int parameterIndex, int defaultValue = 1)
        {
            return parameterIndex < Args.Length && int.TryParse(Args[parameterIndex], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        }

        public float TryParameterFloat(int parameterIndex, float defaultValue = 1f)
        {
            return parameterIndex < Args.Length && float.TryParse(Args[parameterIndex], NumberStyles.Float,
                CultureInfo.InvariantCulture, out float value) ? value : defaultValue;
        }
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool OnlyServer;
        public bool IsSecret;
        private ConsoleEvent action;

        /// <summary>As in the game, a new command registers itself under its lower-case name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInMainMenu = false,
            bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            // Only the name, description, action, onlyServer and isSecret are kept here; isCheat
            // and the other flags are dropped. The game's console uses them, for instance to
            // refuse a cheat command until devcommands is turned on.
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            commands[Command] = this;
        }

        /// <summary>Server-only commands need a server; cheats are allowed in this stand-in's console.</summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer())) return false;
            return true;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            action?.Invoke(args);
        }
    }

    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;
    protected const int m_maxBufferLength = 300;
    protected List<string> m_chatBuffer = new List<string>();
    private List<string> m_commandList = new List<string>();

    protected virtual void Awake()
    {
        InitTerminal();
        updateCommandList();
    }

    /// <summary>Registers the game's console commands once per process (patched by the plug-in).</summary>
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        AddGameCommands();
    }

    private void updateCommandList()
    {
        m_commandList.Clear();
        foreach (KeyValuePair<string, ConsoleCommand> pair in commands)
        {
            if (pair.Value.IsValid(this) && !pair.Value.IsSecret) m_commandList.Add(pair.Key);
        }
        m_commandList.Sort(StringComparer.Ordinal);
    }

    /// <summary>Prints the line as the console shows it and keeps it among the recent lines.</summary>
    public void AddString(string text)
    {
        if (text == null) return;
        foreach (string line in text.Split('\n'))
        {
            m_chatBuffer.Add(line);
            EngineLoop.Output("[Console] " + line);
        }
        while (m_chatBuffer.Count > m_maxBufferLength) m_chatBuffer.RemoveAt(0);
    }

    /// <summary>The last lines shown, oldest first.</summary>
    public List<string> GetRecentLines(int count)
    {
        return m_chatBuffer.Skip(Math.Max(0, m_chatBuffer.Count - count)).ToList();
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string name = words[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            if (!silentFail)
                AddString("'" + words[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + words[0] + "' is not valid in the current context.");
            return;
        }
        try
        {
            command.RunAction(new ConsoleEventArgs(text.Trim(), this));
        }
        catch (Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }
}
