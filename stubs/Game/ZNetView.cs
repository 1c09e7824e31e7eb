// Stand-in for the game's ZNetView: ties a live object to its ZDO (made in Awake, unless init is turned off) and carries its RPCs.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    public bool m_persistent;
    private ZDO m_zdo;
    private readonly RpcTable m_rpc = new RpcTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
        m_zdo.Persistent = m_persistent;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_rpc.Register(name, f);
    public void Register<T>(string name, Action<long, T> f) => m_rpc.Register(name, f);
    public void InvokeRPC(long targetID, string method, params object[] parameters) { if (IsValid()) m_rpc.Route(targetID, method, parameters); }
}
