using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// One undo list for everything Content Tools changes in the world: placing,
// editing and removing recordings, making pieces real and removing them
// again, and pieces built by a creature. `ct_undo` undoes and `ct_redo`
// redoes. The length is a config setting (1 to 100000 steps), and the oldest
// steps drop off beyond it. A fresh action clears the redo list. When Server
// Devcommands is installed, its undo and this list share one order through
// JereUndoHook.
namespace Quariza.ContentTools
{
    internal static class Undo
    {
        private sealed class Step
        {
            public string Label;
            public Action Undo;
            public Action Redo;
            /// <summary>
            /// Jere steps are placeholders for entries of the other mod's undo. They keep the
            /// shared order and carry no actions.
            /// </summary>
            public bool Jere;
        }

        private static readonly List<Step> Steps = new List<Step>();
        private static readonly List<Step> Redos = new List<Step>();
        private static bool _busy;

        // Falls back to 100 steps when the setting is missing.
        private static int Max
        {
            get { return Mathf.Clamp(Plugin.UndoSteps != null ? Plugin.UndoSteps.Value : 100, 1, 100000); }
        }

        public static bool Busy { get { return _busy; } }

        public static void Push(string label, Action undo, Action redo = null)
        {
            // Pushes during an undo or redo of our own are ignored, so replaying a step does not
            // record itself again.
            if (_busy || undo == null) return;
            Redos.Clear();
            Add(Steps, new Step { Label = label, Undo = undo, Redo = redo });
        }

        internal static void PushJere()
        {
            // A fresh action in the other mod also starts a new branch, so our redo list is
            // cleared as well.
            Redos.Clear();
            Add(Steps, new Step { Label = "", Jere = true });
        }

        internal static void ClearJere()
        {
            Steps.RemoveAll(s => s.Jere);
            Redos.RemoveAll(s => s.Jere);
        }

        public static void Clear()
        {
            Steps.Clear();
            Redos.Clear();
        }

        private static void Add(List<Step> list, Step s)
        {
            list.Add(s);
            // Beyond the limit the oldest entries are dropped from the front. With Max 3 and four
            // steps, the first one is lost.
            int max = Max;
            while (list.Count > max) list.RemoveAt(0);
        }

        private static void Say(Terminal t, string text)
        {
            Plugin.Toast(text);
            try { if (t != null) t.AddString(text); } catch { }
        }

        // The newest entry that is not a Server Devcommands entry (those are only
        // undone through its own command).
        private static int Newest(List<Step> list)
        {
            int i = list.Count - 1;
            while (i >= 0 && list[i].Jere) i--;
            return i;
        }

        public static bool Run(Terminal t)
        {
            if (!Admin.CanChange) { Admin.Deny(); return false; }
            int i = Newest(Steps);
            if (i < 0) { Say(t, "Content Tools: nothing to undo."); return false; }
            Step s = Steps[i];
            // The step is taken off before it runs. When it fails, it is lost rather than put
            // back, so a broken step cannot block the list.
            Steps.RemoveAt(i);
            if (Exec(s.Undo, "Undone: " + s.Label, "Could not undo: " + s.Label, t))
            {
                Add(Redos, s);
                return true;
            }
            return false;
        }

        public static bool Redo(Terminal t)
        {
            if (!Admin.CanChange) { Admin.Deny(); return false; }
            int i = Newest(Redos);
            if (i < 0) { Say(t, "Content Tools: nothing to redo."); return false; }
            Step s = Redos[i];
            Redos.RemoveAt(i);
            // Steps pushed without a redo action are dropped here and cannot be redone.
            if (s.Redo == null)
            {
                Say(t, "Cannot redo: " + s.Label);
                return false;
            }
            if (Exec(s.Redo, "Redone: " + s.Label, "Could not redo: " + s.Label, t))
            {
                Add(Steps, s);
                return true;
            }
            return false;
        }

        private static bool Exec(Action a, string ok, string fail, Terminal t)
        {
            // _busy blocks Push while the action runs, so the undo's own world changes are not
            // recorded as new steps.
            _busy = true;
            try { a(); Say(t, ok); return true; }
            catch (Exception e) { Plugin.Warn(fail + ": " + e.Message); Say(t, fail); return false; }
            finally { _busy = false; }
        }

        // ---- Cooperation with the undo of Server Devcommands ----
        internal static bool JereUndo(Terminal t)
        {
            // Returning true lets the other mod's command run. Returning false means Content Tools
            // handled the newest entry itself.
            if (Steps.Count == 0) return true;
            if (Steps[Steps.Count - 1].Jere) return true;
            Run(t);
            return false;
        }

        internal static bool JereRedo(Terminal t)
        {
            if (Redos.Count == 0) return true;
            if (Redos[Redos.Count - 1].Jere) return true;
            Redo(t);
            return false;
        }

        // after an entry moved between the other mod's two lists: mirror it into
        // ours so the orders stay identical
        internal static void JereMoved(bool undone)
        {
            List<Step> from = undone ? Steps : Redos;
            List<Step> to = undone ? Redos : Steps;
            int ind = from.Count - 1;
            // Our placeholder on top of the list matches the entry the other mod just moved. It
            // moves to the other list so both orders stay identical.
            if (ind >= 0 && from[ind].Jere) from.RemoveAt(ind);
            Add(to, new Step { Label = "", Jere = true });
        }

        internal static void Register()
        {
            new Terminal.ConsoleCommand("ct_undo", "Undoes the last thing Content Tools did (placing, removing or moving a recording, its order, group, delay, hiding, making pieces real, pieces built by a creature). Shift+Alt+Z does the same.", (args) => { Run(args.Context); }, false, false, false, false, false, false, null, false, false, false);
            new Terminal.ConsoleCommand("ct_redo", "Does the last thing that was undone with ct_undo again. Shift+Alt+X does the same.", (args) => { Redo(args.Context); }, false, false, false, false, false, false, null, false, false, false);
            new Terminal.ConsoleCommand("ct_export_api", "Saves the developer files (readme with cheat sheet, API reference, client file) in the Developer Support folder next to Recordings.", (args) => { args.Context.AddString(DevReference.Export()); }, false, false, false, false, false, false, null, false, false, false);
        }
    }

    internal static class UndoPatches
    {
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void Init() { Undo.Register(); }
    }

    // --- Hooks the undo of Server Devcommands into the same order ---
    // When its undo or redo runs, Content Tools is asked first: if the newest
    // entry is its own, Content Tools handles it and the other mod's command is
    // skipped; otherwise the other mod's command runs and the move is mirrored.
    internal static class JereUndoHook
    {
        private static bool _tried;
        private static bool _busy;

        internal static void Setup(Harmony h)
        {
            // Patching is tried once per session, whether it succeeded or not.
            if (_tried) return;
            _tried = true;
            try
            {
                Type mgr = null;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    mgr = a.GetType("ServerDevcommands.UndoManager");
                    if (mgr != null) break;
                }
                if (mgr == null)
                {
                    Plugin.Dbg("Compatibility: Taavi's undo (Server Devcommands) was not found.");
                    return; // not installed: Content Tools' own undo stands alone
                }
                int n = 0;
                foreach (MethodInfo m in mgr.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    int pc = m.GetParameters().Length;
                    // Methods are matched by name and parameter count, because the type is only
                    // known through reflection.
                    if (m.Name == "Undo" && pc == 1)
                    {
                        h.Patch(m, prefix: new HarmonyMethod(typeof(JereUndoHook), nameof(UndoPrefix)), finalizer: new HarmonyMethod(typeof(JereUndoHook), nameof(UndoDone)));
                        n++;
                    }
                    else if (m.Name == "Redo" && pc == 1)
                    {
                        h.Patch(m, prefix: new HarmonyMethod(typeof(JereUndoHook), nameof(RedoPrefix)), finalizer: new HarmonyMethod(typeof(JereUndoHook), nameof(RedoDone)));
                        n++;
                    }
                    else if (m.Name == "Add" && pc == 1 && m.GetParameters()[0].ParameterType == typeof(object))
                    {
                        h.Patch(m, postfix: new HarmonyMethod(typeof(JereUndoHook), nameof(Added)));
                        n++;
                    }
                    else if (m.Name == "Clear" && pc == 0)
                    {
                        h.Patch(m, postfix: new HarmonyMethod(typeof(JereUndoHook), nameof(Cleared)));
                        n++;
                    }
                }
                Plugin.Dbg("Compatibility: Taavi's undo hooked (" + n + " methods): his 'undo' and Content Tools' undo share one order.");
            }
            catch (Exception e) { Plugin.Warn("Compatibility: Taavi's undo could not be hooked: " + e.Message); }
        }

        private static bool UndoPrefix(ref bool __result, Terminal __0)
        {
            // When compatibility is off, _busy is still set so that the moves of the other mod are
            // mirrored in the finalizer.
            if (!Plugin.CompatJere.Value) { _busy = true; return true; } // turned off: the other mod's code only
            // When our step ran, the original is skipped and reports success.
            if (!Undo.JereUndo(__0)) { __result = true; return false; } // we handled it
            _busy = true;
            return true;
        }

        private static Exception UndoDone(Exception __exception, bool __result)
        {
            // Only a successful run of the other mod's method, with no exception, moves a
            // placeholder.
            if (_busy && __result && __exception == null) Undo.JereMoved(true);
            _busy = false;
            return __exception;
        }

        private static bool RedoPrefix(ref bool __result, Terminal __0)
        {
            if (!Plugin.CompatJere.Value) { _busy = true; return true; }
            if (!Undo.JereRedo(__0)) { __result = true; return false; }
            _busy = true;
            return true;
        }

        private static Exception RedoDone(Exception __exception, bool __result)
        {
            if (_busy && __result && __exception == null) Undo.JereMoved(false);
            _busy = false;
            return __exception;
        }

        /// <summary>
        /// Adds caused by the other mod's own undo and redo are skipped through _busy. Only real
        /// new actions push a placeholder.
        /// </summary>
        private static void Added() { if (!_busy) Undo.PushJere(); } // a fresh action there clears our redo list too
        private static void Cleared() { Undo.ClearJere(); }
    }
}
