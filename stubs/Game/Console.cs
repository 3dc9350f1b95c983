// Stand-in for the game's translation table and its console (F5): words by key, console commands by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public partial class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    /// <summary>The language the host starts the game in.</summary>
    public static string StandInLanguage = "English";

    public static Localization instance
    {
        get
        {
            if (m_instance == null) { m_instance = new Localization(); m_instance.SetupLanguage(StandInLanguage); }
            return m_instance;
        }
    }

    public string GetSelectedLanguage() => m_language;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        // Only records the language and empties the table, and always returns true; the game
        // instead loads that language's translations here, so in this stub a word has text only if
        // AddWord gave it one.
        m_language = language;
        m_translations.Clear();
        return true;
    }

    private void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Each $word with a translation becomes its text; then $1, $2 ... become the words given.</summary>
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$([A-Za-z_][A-Za-z0-9_]*)",
        m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}

public partial class Terminal
{
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    private static bool m_terminalInitialized;
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public partial class ConsoleCommand
    {
        public readonly string Command, Description;
        private readonly ConsoleEventFailable _action;
        public readonly ConsoleOptionsFetcher OptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool isSilent = false)
        {
            // Every flag except the options fetcher is dropped, so a command marked as a cheat
            // runs here even while cheats are off, unlike the game, which refuses it.
            Command = command; Description = description; _action = action; OptionsFetcher = optionsFetcher;
            commands[command] = this;
        }

        public object RunAction(ConsoleEventArgs args) => _action(args);
    }

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line; Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    protected virtual void Awake()
    {
        new ConsoleCommand("help", "lists the commands", args =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description);
            return true;
        });
        m_terminalInitialized = true;
    }

    /// <summary>What the console shows.</summary>
    public void AddString(string text) => Print(text);

    /// <summary>A line on standard output, where the stand-in shows what the game shows.</summary>
    public static void Print(string text) => System.Console.Out.WriteLine(text);

    /// <summary>A line typed into the console.</summary>
    public void TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line, this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0], out ConsoleCommand command)) { AddString("unknown command: " + args[0]); return; }
        object result = command.RunAction(args);
        if (result is string error) AddString(error);
    }
}

public partial class Console
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }
}
