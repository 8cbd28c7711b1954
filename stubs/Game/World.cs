// Stand-in for the game's world and network objects (views, ZDOs, the scene, wards, containers): only the
// members that the plug-in calls, with plain behaviour. The network is not rebuilt: InvokeRPC records the
// call, and the host plays the receiving peer.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class ZDO
{
    private static uint lastId;
    private readonly Dictionary<string, object> values = new();
    private long owner;
    public readonly uint m_uid = ++lastId;
    public uint DataRevision { get; private set; }

    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public int GetInt(string name, int defaultValue) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue) => Get(name, defaultValue);
    public void Set(string name, object value) { values[name] = value; DataRevision++; }
    private T Get<T>(string name, T defaultValue) => values.TryGetValue(name, out var value) && value is T typed ? typed : defaultValue;
}

public static class ZDOVars { public static readonly string s_inUse = "inUse"; }

public static class ZDOMan
{
    /// <summary>
    /// This client's id, set by the host.
    /// </summary>
    public static long m_sessionID = 1;
    public static long GetSessionID() => m_sessionID;
}

/// <summary>
/// A new view gets a ZDO owned by this client.
/// </summary>
public sealed class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public readonly List<(string Method, object[] Parameters)> m_sent = new();
    public void Awake() { m_zdo = new ZDO(); m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public bool HasOwner() => IsValid() && m_zdo.GetOwner() != 0;
    public ZDO GetZDO() => m_zdo;
    public void InvokeRPC(string method, params object[] parameters) => m_sent.Add((method, parameters));
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public void Awake() => instance = this;
}

public enum GlobalKeys { NoCraftCost }

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<GlobalKeys> m_globalKeys = new();
    public void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public static class Game { public static int m_worldLevel; }

public static class MessageHud { public enum MessageType { TopLeft } }

public sealed class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;

    /// <summary>
    /// False inside any ward's radius.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).All(ward => (ward.transform.position - point).sqrMagnitude > (ward.m_radius + radius) * (ward.m_radius + radius));
}

public sealed class Vagon : MonoBehaviour { }
public sealed class Ship : MonoBehaviour { }
public sealed class Switch : MonoBehaviour { }

public sealed class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Inventory m_inventory;
    public bool m_inUse;

    public void Awake() => m_inventory = new Inventory(6, 4);
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    /// <summary>
    /// The game reloads the inventory from the network here; nothing to do.
    /// </summary>
    public void Load() { }
    public bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public || GetComponent<Piece>()?.m_creator == playerID;

    /// <summary>
    /// The game's own open: asks the owner through the view.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        (m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>()).InvokeRPC("RequestOpen", ((Player)character).GetPlayerID());
        return true;
    }

    /// <summary>
    /// The game's own reply: granted opens the container.
    /// </summary>
    public void RPC_OpenResponse(long uid, bool granted) { if (granted) m_inUse = true; }
}
