using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools;

/// <summary>
/// What other players see of a Paid Actor that is a building piece or a flying visitor. Those
/// forms are local copies, so where yours is goes out to everybody ten times a second, and each
/// side shows its own copy of theirs. A hit on a copy of a piece sends its player the poof.
/// </summary>
internal static class ActorNet
{
    private const string PieceMsg = "QuarizaCT_Piece", PoofMsg = "QuarizaCT_Poof";

    private sealed class Seen { public GameObject Go; public string Key; public float At; }

    // Another player's piece form, as shown here: a hit on it poofs them out.
    private sealed class PoofTarget : MonoBehaviour, IDestructible
    {
        public long Owner;

        public void Damage(HitData hit)
        {
            Character a = hit.GetAttacker();
            if (a != null && (a == Player.m_localPlayer || a == Actor.Mob)) ZRoutedRpc.instance.InvokeRoutedRPC(Owner, PoofMsg);
        }

        public DestructibleType GetDestructibleType() { return DestructibleType.Default; }
    }

    private static readonly Dictionary<long, Seen> Others = new Dictionary<long, Seen>();
    private static ZRoutedRpc _rpc;
    private static float _next;
    private static bool _told;

    internal static void Tick()
    {
        ZRoutedRpc r = ZRoutedRpc.instance;
        if (r == null) return;
        if (r != _rpc)
        {
            // a new network: listen on it
            _rpc = r;
            r.Register<ZPackage>(PieceMsg, OnPiece);
            r.Register(PoofMsg, OnPoof);
        }
        GameObject go = Actor.ItemGo;
        // Once the form is gone, an empty name says so.
        if ((go != null || _told) && Time.time >= _next)
        {
            _next = Time.time + 0.1f;
            _told = go != null;
            ZPackage z = new ZPackage();
            z.Write(go != null ? Actor.Entry.Prefab : "");
            if (go != null)
            {
                Transform t = go.transform;
                z.Write(Actor.Entry.Free);
                z.Write(t.position);
                z.Write(t.rotation);
                z.Write(t.localScale);
                // which parts show (one raven of two, a raven that hid)
                Transform[] all = go.GetComponentsInChildren<Transform>(true);
                z.Write(all.Length);
                foreach (Transform c in all) z.Write(c.gameObject.activeSelf);
            }
            r.InvokeRoutedRPC(ZRoutedRpc.Everybody, PieceMsg, z);
        }
        // a copy not heard of for 3 seconds has left with its player
        foreach (long id in new List<long>(Others.Keys)) if (Time.time - Others[id].At > 3f) Drop(id);
    }

    private static void OnPiece(long sender, ZPackage z)
    {
        if (sender == ZDOMan.GetSessionID()) return;   // our own, back from everybody
        string prefab = z.ReadString();
        Seen s;
        Others.TryGetValue(sender, out s);
        if (prefab.Length == 0)
        {
            if (s != null && s.Go != null) Fx.Poof(s.Go.transform.position, true);
            Drop(sender);
            return;
        }
        bool free = z.ReadBool();
        Vector3 pos = z.ReadVector3();
        Quaternion rot = z.ReadQuaternion();
        Vector3 scale = z.ReadVector3();
        if (s == null || s.Go == null || s.Key != prefab + free)
        {
            Drop(sender);
            GameObject go = free ? LoopPieces.VisualCopy(ZNetScene.instance.GetPrefab(prefab), pos, rot, scale)
                : LoopPieces.Copy(new LoopPiece { Prefab = prefab, Scale = scale }, pos, rot, true);
            if (go == null) return;
            go.name = "ContentToolsActorItem";
            if (!free) go.AddComponent<PoofTarget>().Owner = sender;
            Others[sender] = s = new Seen { Go = go, Key = prefab + free };
        }
        s.At = Time.time;
        Transform t = s.Go.transform;
        t.SetPositionAndRotation(pos, rot);
        t.localScale = scale;
        Transform[] all = t.GetComponentsInChildren<Transform>(true);
        int n = z.ReadInt();
        for (int i = 0; i < n; i++)
        {
            bool on = z.ReadBool();
            if (i > 0 && i < all.Length && all[i].gameObject.activeSelf != on) all[i].gameObject.SetActive(on);
        }
    }

    // Only a building piece can be poofed, and only with Others Can Poof You Out Of A Piece on.
    private static void OnPoof(long sender)
    {
        if (!Plugin.PoofByOthers.Value || Actor.ItemGo == null || Actor.Entry == null || Actor.Entry.Free) return;
        ZNetPeer by = ZNet.instance.GetPeer(sender);
        Actor.UnBecome(true, true);
        Plugin.Toast((by != null ? by.m_playerName : "Someone") + " poofed you out of the piece");
    }

    private static void Drop(long id)
    {
        Seen s;
        if (Others.TryGetValue(id, out s) && s.Go != null) Object.Destroy(s.Go);
        Others.Remove(id);
    }
}
