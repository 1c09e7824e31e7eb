using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    /// <summary>
    /// Shares what an admin places, and how it plays, with every player who has the mod. Routed
    /// messages go through the server, so a server without the mod just relays them.
    /// </summary>
    internal static class Net
    {
        // One placed recording as it is shared.
        internal sealed class Item
        {
            public string Id;
            public int Key;
            public Vector3 Pos;
            public Quaternion Rot;
            public int Tag, Group;
            public float Delay, StartT, PlaceT;
            public bool LoopFrom;
        }

        // The playback settings of the side in control.
        internal sealed class Shared
        {
            public bool PiecesOverTime, SequenceLoops, KeepLooping;
            public float MergeWindow;
        }

        private const string Hello = "QuarizaCT_Hello", Snap = "QuarizaCT_Snap", State = "QuarizaCT_State", Need = "QuarizaCT_Need", Data = "QuarizaCT_Data";

        /// <summary>Received from the side in control; null until then.</summary>
        internal static Shared Settings;
        private static List<Item> _last;
        private static long _from;
        private static readonly HashSet<string> _asked = new HashSet<string>();
        private static bool _dirty, _applying, _greeted;
        private static string _flags = "";
        private static float _wait;

        /// <summary>Only the side in control moves a numbered sequence on and says how things play.</summary>
        internal static bool Controlling { get { return !Admin.Follower; } }

        /// <summary>The same on every computer for the same placement: the entry, the spot to the centimetre and the turn.</summary>
        internal static int KeyOf(string id, Vector3 pos, Quaternion rot)
        {
            Vector3 e = rot.eulerAngles;
            int h = id.GetStableHashCode();
            foreach (float f in new[] { pos.x, pos.y, pos.z, e.x, e.y, e.z }) h = h * 31 + Mathf.RoundToInt(f * 100f);
            return h;
        }

        // The placements changed here; they go out on the next Tick. What was just received is not sent back.
        internal static void MarkChanged() { if (!_applying) _dirty = true; }

        // A new network: forget the last one and listen.
        internal static void Start()
        {
            Settings = null; _last = null; _asked.Clear(); _dirty = _greeted = false;
            ZRoutedRpc r = ZRoutedRpc.instance;
            r.Register<ZPackage>(Hello, OnHello);
            r.Register<ZPackage>(Snap, OnSnap);
            r.Register<ZPackage>(State, OnState);
            r.Register<ZPackage>(Need, OnNeed);
            r.Register<ZPackage>(Data, OnData);
        }

        private static void Send(long to, string name, ZPackage z) { ZRoutedRpc.instance.InvokeRoutedRPC(to, name, z); }

        internal static void Tick(float dt)
        {
            if (ZRoutedRpc.instance == null || !Admin.Sync) return;
            // A client asks once it is in the world; whoever is in control answers.
            if (!_greeted && Player.m_localPlayer != null && !ZNet.instance.IsServer())
            {
                _greeted = true;
                Send(ZRoutedRpc.Everybody, Hello, new ZPackage());
            }
            if (_dirty && Admin.CanChange) { _dirty = false; Send(ZRoutedRpc.Everybody, Snap, SnapPkg()); _wait = 0f; }
            if (!Controlling || !Instances.Any) return;
            // The play state goes out each second, and at once when something starts or stops.
            string flags = "";
            foreach (Placed p in Instances.List) flags += p.Inst.On ? "1" : "0";
            if (flags == _flags && (_wait -= dt) > 0f) return;
            _flags = flags;
            _wait = 1f;
            Send(ZRoutedRpc.Everybody, State, StatePkg());
        }

        private static ZPackage SnapPkg()
        {
            ZPackage z = new ZPackage();
            z.Write(Instances.List.Count);
            foreach (Placed p in Instances.List)
            {
                z.Write(p.Rec.Meta.Id); z.Write(p.Key); z.Write(p.Pos); z.Write(p.Rot); z.Write(p.Tag); z.Write(p.Group);
                z.Write(p.Delay); z.Write(p.StartT); z.Write(p.PlaceT); z.Write(p.LoopFrom);
            }
            return z;
        }

        private static ZPackage StatePkg()
        {
            ZPackage z = new ZPackage();
            z.Write(Plugin.PiecesOverTime.Value); z.Write(Plugin.MergeWindow.Value); z.Write(Plugin.SequenceLoops.Value); z.Write(Plugin.KeepLooping.Value);
            z.Write(Instances.List.Count);
            foreach (Placed p in Instances.List) { z.Write(p.Key); z.Write(p.Inst.Now); z.Write(p.Inst.On); z.Write(p.Inst.TS); }
            return z;
        }

        // Our own messages to everybody come back to us too.
        private static bool Skip(long from) { return from == ZDOMan.GetSessionID() || !Admin.Sync; }

        private static void OnHello(long from, ZPackage z)
        {
            if (Skip(from) || Admin.Follower) return;
            Send(from, Snap, SnapPkg());
            Send(from, State, StatePkg());
        }

        private static void OnSnap(long from, ZPackage z)
        {
            if (Skip(from)) return;
            List<Item> l = new List<Item>();
            for (int n = z.ReadInt(); n > 0; n--)
                l.Add(new Item
                {
                    Id = z.ReadString(), Key = z.ReadInt(), Pos = z.ReadVector3(), Rot = z.ReadQuaternion(), Tag = z.ReadInt(), Group = z.ReadInt(),
                    Delay = z.ReadSingle(), StartT = z.ReadSingle(), PlaceT = z.ReadSingle(), LoopFrom = z.ReadBool()
                });
            _last = l;
            _from = from;
            Apply();
        }

        // Files this side lacks are asked for once; the rest is placed now, the others when their file arrives.
        private static void Apply()
        {
            foreach (Item it in _last)
            {
                if (Library.Get(it.Id) != null || !_asked.Add(it.Id)) continue;
                ZPackage z = new ZPackage();
                z.Write(it.Id);
                Send(_from, Need, z);
            }
            _applying = true;
            Instances.SyncTo(_last);
            if (!Admin.Follower) Instances.Persist();
            _applying = false;
        }

        private static void OnState(long from, ZPackage z)
        {
            if (Skip(from) || !Admin.Follower) return;
            Settings = new Shared { PiecesOverTime = z.ReadBool(), MergeWindow = z.ReadSingle(), SequenceLoops = z.ReadBool(), KeepLooping = z.ReadBool() };
            for (int n = z.ReadInt(); n > 0; n--)
            {
                int key = z.ReadInt(); float t = z.ReadSingle(); bool on = z.ReadBool(); float ts = z.ReadSingle();
                foreach (Placed p in Instances.List)
                {
                    if (p.Key != key) continue;
                    p.Inst.TS = ts;
                    p.Inst.Follow(t, on);
                }
            }
        }

        private static void OnNeed(long from, ZPackage z)
        {
            RecEntry e = Library.Get(z.ReadString());
            if (Skip(from) || e == null || !File.Exists(e.Path)) return;
            ZPackage d = new ZPackage();
            d.Write(Path.GetFileName(e.Path));
            d.Write(File.ReadAllBytes(e.Path));
            Send(from, Data, d);
        }

        private static void OnData(long from, ZPackage z)
        {
            if (Skip(from)) return;
            string path = Path.Combine(Plugin.DataDir, Path.GetFileName(z.ReadString()));
            try
            {
                Directory.CreateDirectory(Plugin.DataDir);
                if (!File.Exists(path)) File.WriteAllBytes(path, z.ReadByteArray());
            }
            catch (Exception e) { Plugin.Warn("Could not write the shared recording " + path + ": " + e.Message); return; }
            Plugin.Dbg("Received the recording file " + Path.GetFileName(path) + ".");
            Library.Rescan();
            if (_last != null) Apply();
        }
    }

    [HarmonyPatch]
    internal static class NetPatches
    {
        // the routed messages are registered as each network starts
        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void NetAwake()
        {
            Net.Start();
        }
    }
}
