// Stand-in for the Server Devcommands mod: its plug-in and its own undo stack.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace ServerDevcommands
{
    [BepInPlugin("server_devcommands", "Server Devcommands", "1.0.0")]
    public class ServerDevcommandsPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            new Terminal.ConsoleCommand("undo", "Undoes the last change on the undo stack.", args => UndoManager.Undo(args.Context));
            new Terminal.ConsoleCommand("redo", "Redoes the last undone change.", args => UndoManager.Redo(args.Context));
            new Terminal.ConsoleCommand("spawn_object", "Spawns a prefab 3 m in front of the player (undoable).", args => UndoManager.Add(new Spawned(args.Args[1])));
        }
    }

    // One of its own undoable changes: a spawned object, removed by undo and spawned again by redo.
    sealed class Spawned : IUndoAction
    {
        readonly string _name;
        readonly Vector3 _at;
        GameObject _go;
        public Spawned(string name) { Transform t = Player.m_localPlayer.transform; _name = name; _at = t.position + t.forward * 3f; Redo(); }
        public string Undo() { Object.Destroy(_go); return "removed " + _name; }
        public string Redo() { _go = Object.Instantiate(ZNetScene.instance.GetPrefab(_name), _at, Quaternion.identity); return "spawned " + _name; }
    }

    // An entry on the undo stack; each returns the text shown for it.
    public interface IUndoAction
    {
        string Undo();
        string Redo();
    }

    public static class UndoManager
    {
        static readonly List<object> Undos = new List<object>(), Redos = new List<object>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Add(object action) { Undos.Add(action); Redos.Clear(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Clear() { Undos.Clear(); Redos.Clear(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Undo(Terminal context) => Move(Undos, Redos, context, true);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Redo(Terminal context) => Move(Redos, Undos, context, false);

        static bool Move(List<object> from, List<object> to, Terminal context, bool undo)
        {
            if (from.Count == 0) { context?.AddString(undo ? "Nothing to undo." : "Nothing to redo."); return false; }
            object a = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            string text = a is IUndoAction u ? (undo ? u.Undo() : u.Redo()) : a.ToString();
            to.Add(a);
            context?.AddString((undo ? "Undo: " : "Redo: ") + text);
            return true;
        }
    }
}
