// Stand-in for Valheim's network layer (assembly_valheim): ZDOs and their manager, the net scene, peers, packages
// and routed RPCs. The whole network is this process: an RPC to this peer or to everybody calls this peer's
// handler, every RPC to another peer is kept in ZRoutedRpc.m_sent for the host to read, and the host hands in an
// RPC that came from another peer through ZRoutedRpc.HandleRoutedRPC.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    /// <summary>
    /// These keys come from string.GetHashCode, which on .NET Core can differ from one run to the
    /// next, unlike the game's stable hashes, so they hold only within one process.
    /// </summary>
    public static readonly int s_tamed = "tamed".GetHashCode();
    public static readonly int s_dead = "dead".GetHashCode();
    public static readonly int s_health = "health".GetHashCode();
    public static readonly int s_follow = "follow".GetHashCode();
    public static readonly int s_playerName = "playerName".GetHashCode();
    public static readonly int s_patrol = "patrol".GetHashCode();
    public static readonly int s_velHash = "vel".GetHashCode();
    public static readonly int s_velRelHash = "velRel".GetHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetHashCode();
    public static readonly int s_bodyVelocity = "BodyVelocity".GetHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned }
}

public sealed class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private long owner;
    private Vector3 position;

    /// <summary>
    /// Values of every type share one table keyed by hash, so reading a key as a type other than
    /// the one it was set with throws InvalidCastException, while the game keeps a separate store
    /// per type.
    /// </summary>
    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out var value) ? (T)value : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public void Set(int hash, bool value) => values[hash] = value;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(int hash, Vector3 value) => values[hash] = value;
    public void SetConnection(ZDOExtraData.ConnectionType connectionType, ZDOID target) => connections[connectionType] = target;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZNet.GetUID();
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1U;

    public ZDOMan()
    {
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), m_nextUid++) };
        zdo.SetOwner(ZNet.GetUID());
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    // Every peer of this process reads the same ZDO, so there is nothing to send.
    public void ForceSendZDO(ZDOID id)
    {
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public bool m_server;
}

public sealed class ZNet
{
    public static ZNet instance;
    private static long s_uid;
    private readonly bool m_isServer;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZNet(long uid, bool isServer)
    {
        instance = this;
        s_uid = uid;
        m_isServer = isServer;
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(peer => peer.m_server);
}

// The loaded objects: a ZDO has a game object only while it is loaded here.
public sealed class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDOID, GameObject> m_instances = new Dictionary<ZDOID, GameObject>();

    public ZNetScene()
    {
        instance = this;
    }

    public GameObject CreateObject(string name, ZDO zdo)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.position = zdo.GetPosition();
        gameObject.AddComponent<ZNetView>().m_zdo = zdo;
        m_instances[zdo.m_uid] = gameObject;
        return gameObject;
    }

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var gameObject) ? gameObject : null;
}

public sealed class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (!IsOwner()) m_zdo.SetOwner(ZNet.GetUID());
    }
}

// A real binary package: an int takes 4 bytes, a ZDOID and a Vector3 12 each.
public sealed class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
}

public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    // What this peer sent to other peers, in order: the target (Everybody for all), the method and its arguments.
    public readonly List<(long target, string method, object[] parameters)> m_sent = new List<(long, string, object[])>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        // Only a one-argument handler can be registered, and the argument reaches it as the very
        // object passed to InvokeRoutedRPC, cast to T, instead of being written to and read back
        // from a package as the game does.
        m_functions[name] = (sender, parameters) => f(sender, (T)parameters[0]);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != ZNet.GetUID()) m_sent.Add((targetPeerID, methodName, parameters));
        if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) HandleRoutedRPC(ZNet.GetUID(), methodName, parameters);
    }

    // Runs this peer's handler for an RPC from the sender.
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out var function)) function(sender, parameters);
    }
}
