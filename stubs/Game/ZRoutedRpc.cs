// Stand-in for the game's routed RPCs, in process: calls to everybody or to us run the local handlers, calls to other peers are kept for the host.
using System;
using System.Collections.Generic;
using System.Linq;

// The handlers of one RPC endpoint by method name; the arguments reach them as the game would read them back.
public class RpcTable
{
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2), Arg<B>(a, 3));

    private static T Arg<T>(object[] a, int i) => a[i] is T t ? t : (T)Convert.ChangeType(a[i], typeof(T));
    internal static object[] Copy(object[] args) => args.Select(o => o is ZPackage p ? new ZPackage(p.GetArray()) : o).ToArray();

    // What goes to another peer is kept in ZRoutedRpc.Sent; what is for everybody or for us runs here.
    internal void Route(long target, string method, object[] args)
    {
        long me = ZNet.instance.GetUID();
        if (target != me && (target != ZRoutedRpc.Everybody || ZNet.instance.GetPeers().Count > 0)) ZRoutedRpc.Sent.Add((target, method, Copy(args)));
        if (target == ZRoutedRpc.Everybody || target == me) Handle(me, method, args);
    }

    internal void Handle(long sender, string method, object[] args)
    {
        if (m_functions.TryGetValue(method, out Action<long, object[]> f)) f(sender, Copy(args));
    }
}

public class ZRoutedRpc : RpcTable
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    // Host: the messages sent to other peers (or to everybody while peers are connected), oldest first.
    public static readonly List<(long target, string method, object[] args)> Sent = new List<(long, string, object[])>();

    public ZRoutedRpc() { instance = this; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => Route(targetPeerID, methodName, parameters);
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => Route(ZNet.instance.IsServer() ? ZNet.instance.GetUID() : ZNet.instance.GetServerPeer().m_uid, methodName, parameters);

    // Host: a message arrives from a peer.
    public static void Deliver(long sender, string method, params object[] args) => instance.Handle(sender, method, args);
}
