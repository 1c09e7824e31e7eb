using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    // One place for undo and redo: every change Content Tools makes adds its own closure
    // here, one after the other. Shift+Alt+Z / Shift+Alt+X and ct_undo / ct_redo call these.
    internal static class Undo
    {
        private sealed class Step
        {
            public string Label;
            public Action Undo, Redo;
            /// <summary>
            /// A marker for one step on Jere's stack. It has no closures, and our undo and redo
            /// pass over it.
            /// </summary>
            public bool Jere;
        }

        private static readonly List<Step> Steps = new List<Step>();
        private static readonly List<Step> Redos = new List<Step>();
        private static bool _busy;

        /// <summary>
        /// Without the config entry, 100 steps are kept. The value is held between 1 and 100000.
        /// </summary>
        private static int Max => Mathf.Clamp(Plugin.UndoSteps != null ? Plugin.UndoSteps.Value : 100, 1, 100000);

        public static bool Busy => _busy;

        // Called by a change, with a closure that does the opposite and, optionally, one that
        // does the change again. Nothing is recorded while a step runs.
        public static void Push(string label, Action undo, Action redo = null)
        {
            // Changes made by a running undo or redo closure are not recorded again.
            if (_busy || undo == null) return;
            // A new change ends the redo chain.
            Redos.Clear();
            Add(Steps, new Step { Label = label, Undo = undo, Redo = redo });
        }

        // Only from the patch on Jere's Add: a marker step in the same stack, so one undo
        // order covers both.
        internal static void PushJere()
        {
            Redos.Clear();
            Add(Steps, new Step { Label = "", Jere = true });
        }

        internal static void ClearJere()
        {
            // His stack was emptied, so only his markers go. Our steps stay.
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
            var max = Max;
            while (list.Count > max) list.RemoveAt(0);
        }

        private static void Say(Terminal t, string text)
        {
            Plugin.Toast(text);
            // A terminal that fails to print does not stop the undo.
            try { if (t != null) t.AddString(text); } catch { }
        }

        // the newest step that is ours, skipping Jere's markers
        private static int Newest(List<Step> list)
        {
            // Returns -1 when the list is empty or holds only markers.
            var i = list.Count - 1;
            while (i >= 0 && list[i].Jere) i--;
            return i;
        }

        // -- undo: hold on while it runs, and put back what the change put away --

        public static bool Run(Terminal t)
        {
            if (!Admin.CanChange) { Admin.Deny(); return false; }
            var at = Newest(Steps);
            if (at < 0)
            {
                Say(t, "Content Tools: nothing to undo.");
                return false;
            }
            var s = Steps[at];
            // The step is removed before it runs. If it fails, it is neither put back nor moved to
            // redo.
            Steps.RemoveAt(at);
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
            var at = Newest(Redos);
            if (at < 0)
            {
                Say(t, "Content Tools: nothing to redo.");
                return false;
            }
            var s = Redos[at];
            Redos.RemoveAt(at);
            // A step pushed without a redo closure is used up here.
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

        // a step goes back only once, even if its closure broke off in the middle
        private static bool Exec(Action a, string ok, string fail, Terminal t)
        {
            _busy = true;
            try
            {
                a();
                Say(t, ok);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Warn(fail + ": " + e.Message);
                Say(t, fail);
                return false;
            }
            finally { _busy = false; }
        }

        // -- Jere's own stack shares this order (Server Devcommands installed) --

        internal static bool JereUndo(Terminal t)
        {
            // True lets his own undo run: our list is empty, or his marker is the newest. False
            // means ours ran instead, and his is skipped.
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

        // Jere's own undo or redo ran: his marker moves to the other list.
        internal static void JereMoved(bool undone)
        {
            var from = undone ? Steps : Redos;
            var to = undone ? Redos : Steps;
            var last = from.Count - 1;
            // Only his marker on top is moved. A marker is still added to the other list, so the
            // two stay in step.
            if (last >= 0 && from[last].Jere) from.RemoveAt(last);
            Add(to, new Step { Label = "", Jere = true });
        }

        internal static void Register()
        {
            new Terminal.ConsoleCommand("ct_undo", "Undoes the last thing Content Tools did " +
                "(placing, removing or moving a recording, its order, group, delay, hiding, making " +
                "pieces real, pieces built by a creature). Shift+Alt+Z does the same.", args => { Run(args.Context); });
            new Terminal.ConsoleCommand("ct_redo", "Does the last thing that was undone with ct_undo " +
                "again. Shift+Alt+X does the same.", args => { Redo(args.Context); });
            new Terminal.ConsoleCommand("ct_export_api", "Saves the developer files (readme with cheat " +
                "sheet, API reference, client file) in the Developer Support folder next to Recordings.",
                args => args.Context.AddString(DevReference.Export()));
        }
    }

    internal static class UndoPatches
    {
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void Init() => Undo.Register();
    }

    // Server Devcommands by Jere is installed: his own undo and redo shares one order with
    // Content Tools' undo and redo. His Undo and Redo first give way to a newer step of ours;
    // his Add and Clear keep his markers in the shared order.
    internal static class JereUndoHook
    {
        private static bool _tried;
        private static bool _busy;

        internal static void Setup(Harmony h)
        {
            // Set before searching, so the search runs only once. An assembly loaded after this
            // call is not looked at.
            if (_tried) return;
            _tried = true;
            try
            {
                Type mgr = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Found by full type name in any loaded assembly, since there is no reference
                    // to it at build time.
                    mgr = asm.GetType("ServerDevcommands.UndoManager");
                    if (mgr != null) break;
                }
                if (mgr == null)
                {
                    Plugin.Dbg("Compatibility: Jere's undo (Server Devcommands) was not found.");
                    return;
                }

                var hooked = 0;
                foreach (var m in mgr.GetMethods(System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.DeclaredOnly))
                {
                    var n = m.GetParameters().Length;
                    if (m.Name == "Undo" && n == 1)
                    {
                        h.Patch(m, prefix: new HarmonyMethod(typeof(JereUndoHook), nameof(UndoPrefix)),
                            finalizer: new HarmonyMethod(typeof(JereUndoHook), nameof(UndoDone)));
                        hooked++;
                    }
                    else if (m.Name == "Redo" && n == 1)
                    {
                        h.Patch(m, prefix: new HarmonyMethod(typeof(JereUndoHook), nameof(RedoPrefix)),
                            finalizer: new HarmonyMethod(typeof(JereUndoHook), nameof(RedoDone)));
                        hooked++;
                    }
                    // 'Add' with one object: a new entry on his stack
                    else if (m.Name == "Add" && n == 1 && m.GetParameters()[0].ParameterType == typeof(object))
                    {
                        h.Patch(m, postfix: new HarmonyMethod(typeof(JereUndoHook), nameof(Added)));
                        hooked++;
                    }
                    // 'Clear' empties his stack
                    else if (m.Name == "Clear" && n == 0)
                    {
                        h.Patch(m, postfix: new HarmonyMethod(typeof(JereUndoHook), nameof(Cleared)));
                        hooked++;
                    }
                }
                Plugin.Dbg("Compatibility: Jere's undo hooked (" + hooked + " methods): his 'undo' and " +
                    "Content Tools' undo share one order.");
            }
            catch (Exception e) { Plugin.Warn("Compatibility: Jere's undo could not be hooked: " + e.Message); }
        }

        private static bool UndoPrefix(ref bool __result, Terminal __0)
        {
            // Even with the option off, _busy is set, so the finalizer still moves his marker and
            // his own Add calls are not counted.
            if (!Plugin.CompatJere.Value) { _busy = true; return true; }
            if (!Undo.JereUndo(__0))
            {
                // Skipping his method while reporting success to his caller.
                __result = true;
                return false;
            }
            _busy = true;
            return true;
        }

        private static Exception UndoDone(Exception __exception, bool __result)
        {
            // His method ran only if _busy was set here. After a skipped call, a failed call or a
            // thrown one, nothing moves. Returning the exception lets it be thrown as before.
            if (_busy && __result && __exception == null) Undo.JereMoved(true);
            _busy = false;
            return __exception;
        }

        private static bool RedoPrefix(ref bool __result, Terminal __0)
        {
            if (!Plugin.CompatJere.Value) { _busy = true; return true; }
            if (!Undo.JereRedo(__0))
            {
                __result = true;
                return false;
            }
            _busy = true;
            return true;
        }

        private static Exception RedoDone(Exception __exception, bool __result)
        {
            if (_busy && __result && __exception == null) Undo.JereMoved(false);
            _busy = false;
            return __exception;
        }

        private static void Added()
        {
            // An Add made while his undo or redo runs is not a new step. JereMoved already
            // accounts for it.
            if (!_busy) Undo.PushJere();
        }

        private static void Cleared() => Undo.ClearJere();
    }
}
