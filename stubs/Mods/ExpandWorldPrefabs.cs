// Stand-in for the Expand World Prefabs mod: its plug-in and the Api other mods call by reflection.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ExpandWorld.Prefab
{
    [BepInPlugin("expand_world_prefabs", "Expand World Prefabs", "1.0.0")]
    public class ExpandWorldPrefabsPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            Api.Log = Logger;
            new Terminal.ConsoleCommand("ewp_function", "Prints the value of a registered function.", args =>
                args.Context.AddString(args.Args.Length > 1 ? args.Args[1] + " = " + Api.Call(args.Args[1]) : "Give a function name."));
        }
    }

    public static class Api
    {
        internal static ManualLogSource Log;
        static readonly Dictionary<string, Func<string>> Functions = new Dictionary<string, Func<string>>();
        // Host control: every custom trigger fired, in order.
        public static readonly List<(Vector3 Position, string[] Args)> Triggered = new List<(Vector3, string[])>();

        public static void TriggerCustom(Vector3 pos, string[] args)
        {
            Triggered.Add((pos, args));
            Log?.LogInfo("Custom trigger " + string.Join(" ", args) + " at " + pos);
        }

        public static void RegisterFunctionHandler(string name, Func<string> handler) { Functions[name] = handler; }

        // Host control: the value of a registered function, as a rule would read it.
        public static string Call(string name) => Functions.TryGetValue(name, out Func<string> f) ? f() : null;
    }
}
