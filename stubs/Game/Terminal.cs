// Stand-in for the game's Terminal (console commands), Console and Chat; what they print goes out as "[console] text".
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    // The game's own commands, made once when the first terminal wakes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Lists the commands.", args => { foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description); });
    }

    protected virtual void Awake() => InitTerminal();

    public void AddString(string text) => System.Console.WriteLine("[console] " + text);

    // A typed line: the command named by its first word runs with the words as arguments.
    public void TryRunCommand(string text)
    {
        string[] a = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        if (commands.TryGetValue(a[0].ToLowerInvariant(), out ConsoleCommand c)) c.RunAction(new ConsoleEventArgs { Args = a, FullLine = text, Context = this });
        else AddString("Unknown command: " + a[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    private bool m_visible;

    protected override void Awake() { instance = this; base.Awake(); }
    private void Update() { if (Input.GetKeyDown(KeyCode.F5)) m_visible = !m_visible; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake() { instance = this; base.Awake(); }
    public bool HasFocus() => false;    // the host never types into the chat
}
