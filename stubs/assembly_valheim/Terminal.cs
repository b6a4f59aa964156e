// Stand-in for the game (Valheim): holds only what this project uses.
// The base of the game's console and chat: console commands register themselves by name (ConsoleCommand);
// TryRunCommand runs a typed line; AddString prints a line to the terminal (m_chatBuffer keeps them in order).
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands =
        new Dictionary<string, ConsoleCommand>(StringComparer.Ordinal);

    public readonly List<string> m_chatBuffer = new List<string>();

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
    }

    /// <summary>Runs the command the line starts with; an unknown command is reported unless silentFail.</summary>
    public void TryRunCommand(string text, bool silentFail = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var args = new ConsoleEventArgs(text.Trim(), this);
        string name = args.Args[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command '" + args.Args[0] + "'");
            return;
        }

        try
        {
            command.RunAction(args);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }
}
