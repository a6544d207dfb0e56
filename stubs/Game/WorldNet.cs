// Stand-in for the game's networking: NetPackage, NetPackageManager, ConnectionManager, ClientInfo,
// PooledBinaryWriter/Reader and SingletonMonoBehaviour. This process is a listen host, the server
// and its only client: SendToServer processes the package here after writing it out and reading it
// back; a send to other clients reaches nobody (it is recorded in SentToClients, and printed
// while remote clients are connected: the start's `join` adds them).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T>
{
    public static T Instance;

    protected virtual void Awake()
    {
        Instance = (T)this;
    }

    protected virtual void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}

public class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter() : base(new MemoryStream())
    {
    }

    public byte[] ToArray()
    {
        Flush();
        return ((MemoryStream)BaseStream).ToArray();
    }
}

public class PooledBinaryReader : BinaryReader
{
    public PooledBinaryReader(byte[] _data) : base(new MemoryStream(_data))
    {
    }
}

public class ClientInfo
{
    public int entityId = -1;
    public PlatformUserIdentifierAbs InternalId;
    public string playerName;
}

public abstract class NetPackage
{
    // The client that sent this package (set on the receiving side).
    public ClientInfo Sender;

    public virtual bool ReliableDelivery
    {
        get { return true; }
    }

    public virtual void read(PooledBinaryReader _reader)
    {
    }

    // The base writes the package's type name, which the receiver reads to make the package.
    public virtual void write(PooledBinaryWriter _writer)
    {
        _writer.Write(GetType().AssemblyQualifiedName);
    }

    public abstract void ProcessPackage(World _world, GameManager _callbacks);
}

public static class NetPackageManager
{
    public static T GetPackage<T>() where T : NetPackage, new()
    {
        return new T();
    }

    // Writes a package out and reads it back as a new package of the type named in the data.
    public static NetPackage RoundTrip(NetPackage _package)
    {
        PooledBinaryWriter w = new PooledBinaryWriter();
        _package.write(w);
        PooledBinaryReader r = new PooledBinaryReader(w.ToArray());
        Type t = Type.GetType(r.ReadString(), true);
        NetPackage copy = (NetPackage)Activator.CreateInstance(t);
        copy.read(r);
        return copy;
    }
}

public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    // Remote clients connected to this server: none.
    public readonly List<ClientInfo> Clients = new List<ClientInfo>();

    // Every package sent to the (absent) other clients, in order.
    public readonly List<NetPackage> SentToClients = new List<NetPackage>();

    public bool IsServer
    {
        get { return true; }
    }

    public bool IsClient
    {
        get { return false; }
    }

    // The host's own client: the local player.
    public ClientInfo LocalClient()
    {
        ClientInfo ci = new ClientInfo();
        World w = GameManager.Instance != null ? GameManager.Instance.World : null;
        EntityPlayerLocal p = w != null ? w.GetPrimaryPlayer() : null;
        if (p != null)
        {
            ci.entityId = p.entityId;
            PersistentPlayerData pd = GameManager.Instance.persistentPlayers.GetPlayerDataFromEntityID(p.entityId);
            ci.InternalId = pd != null ? pd.PrimaryId : null;
            ci.playerName = "Player";
        }
        return ci;
    }

    // Processes the package here, as sent by this host's own client.
    public void SendToServer(NetPackage _package, bool _flush = false)
    {
        NetPackage copy = NetPackageManager.RoundTrip(_package);
        copy.Sender = LocalClient();
        GameManager gm = GameManager.Instance;
        copy.ProcessPackage(gm != null ? gm.World : null, gm);
    }

    public void SendPackage(NetPackage _package, bool _onlyClientsAttachedToAnEntity = false, int _attachedToEntityId = -1, int _allButAttachedToEntityId = -1, int _entitiesInRangeOfEntity = -1, Vector3? _entitiesInRangeOfWorldPos = null, int _range = 192, bool _onlyClientsNotAttachedToAnEntity = false)
    {
        SentToClients.Add(_package);
        if (Clients.Count > 0)
        {
            Console.WriteLine("sent " + _package.GetType().Name + " to the other clients (all but player " + _allButAttachedToEntityId + ")");
        }
    }
}
