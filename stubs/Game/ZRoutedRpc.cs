// Stand-in for the game's ZRoutedRpc (routed RPCs between peers): one-value RPCs carried as text over ZNet's loopback connection.
using System;
using System.Collections.Generic;
using System.Globalization;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, string>> m_functions = new Dictionary<string, Action<long, string>>();

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name] = (sender, value) => f(sender, (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));

    // Target 0 reaches every other peer; a peer id reaches that peer (through the host when not connected directly).
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        string value = parameters.Length > 0 ? Convert.ToString(parameters[0], CultureInfo.InvariantCulture) : "";
        if (targetPeerID == ZNet.GetUID()) { Dispatch(targetPeerID, methodName, value); return; }
        ZNet.Send(new NetFrame { Kind = 'R', Sender = ZNet.GetUID(), Target = targetPeerID, Method = methodName, Payload = value });
    }

    // Called on the main thread (ZNet.Update) with the sender's peer id.
    internal void Dispatch(long sender, string methodName, string value)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, string> f)) f(sender, value);
    }
}
