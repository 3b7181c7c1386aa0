// Stand-in for the game's networking: the server's ZNet with its peers and admin list, a
// peer's RPC connection, packages, and the routed RPC that shows players messages, chat lines
// and map pings (printed and kept, as the players would see them).
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class ZNet
{
    public static ZNet instance;

    public double m_netTime;
    public string m_worldName = "";
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly HashSet<string> m_adminList = new HashSet<string>();

    public ZNet() { instance = this; }

    public bool IsServer() => true;
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetPeers() => m_peers;
    public string GetWorldName() => m_worldName;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
}

public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public ZRpc m_rpc = new ZRpc();
    public ZSocket m_socket;

    // Peers here are connected and past the handshake.
    public bool IsReady() => true;
}

public sealed class ZSocket
{
    readonly string _host;

    public ZSocket(string host) { _host = host; }

    public string GetHostName() => _host;
}

// One connection: the handlers registered on it, and what the server invoked on it.
public sealed class ZRpc
{
    readonly Dictionary<string, Action<ZRpc, ZPackage>> _handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    public readonly List<KeyValuePair<string, object[]>> Invoked = new List<KeyValuePair<string, object[]>>();

    // A later registration of the same method replaces the earlier one.
    public void Register<T>(string method, Action<ZRpc, T> handler) where T : class
    {
        _handlers[method] = (rpc, pkg) => handler(rpc, (T)(object)pkg);
    }

    public void Invoke(string method, params object[] parameters)
    {
        Invoked.Add(new KeyValuePair<string, object[]>(method, parameters));
    }

    // The client's package handed to the server's handler; false when none is registered.
    public bool Receive(string method, ZPackage package)
    {
        if (!_handlers.TryGetValue(method, out var handler)) return false;
        handler(this, package);
        return true;
    }
}

// Values read back in the order they were written; reading past the end or a value of
// another type throws.
public sealed class ZPackage
{
    readonly List<object> _values = new List<object>();
    int _read;

    public void Write(int value) => _values.Add(value);
    public void Write(string value) => _values.Add(value);
    public int ReadInt() => Read<int>();
    public string ReadString() => Read<string>();

    T Read<T>()
    {
        if (_read >= _values.Count) throw new System.IO.EndOfStreamException("конец пакета");
        if (!(_values[_read] is T value)) throw new InvalidCastException("в пакете не " + typeof(T).Name);
        _read++;
        return value;
    }
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    // What players were shown, one printed line each.
    public readonly List<string> Shown = new List<string>();

    public ZRoutedRpc() { instance = this; }

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        var to = target == 0L ? "всем" : "игроку " + target;
        string line;
        if (method == "ShowMessage")
            line = $"[сообщение {to}] {parameters[1]}";
        else if (method == "ChatMessage" && (int)parameters[1] == (int)Talker.Type.Ping)
            line = $"[пинг {to}] {((UserInfo)parameters[2]).Name} в {Place((Vector3)parameters[0])}";
        else if (method == "ChatMessage")
            line = $"[чат {to}] {((UserInfo)parameters[2]).Name} в {Place((Vector3)parameters[0])}: {parameters[3]}";
        else
            line = $"[{method} {to}] {string.Join(", ", parameters)}";
        Shown.Add(line);
        Console.WriteLine(line);
    }

    static string Place(Vector3 p) => $"({p.x:0}, {p.z:0})";
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public sealed class UserInfo
{
    public string Name = "";
    public Splatform.PlatformUserID UserId;
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public readonly string Id;

        public PlatformUserID(string id) { Id = id; }
    }
}
