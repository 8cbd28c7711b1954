/*
 * Tracks player-placed storage, including carts and boats, near the local player so crafting can
 * count and draw on its contents. Containers register through Add and leave through Remove, which
 * ChestLifetime calls on destroy; entries sit in a grid of cells, and mobile ones are re-bucketed
 * as they move. Nearby gathers in-range entries nearest first, Tick refreshes them round-robin
 * within a millisecond budget, and Count sums their cached counts only when something marked the
 * aggregate dirty. For chests owned by another peer, Ready sends a RequestOpen RPC and keeps an
 * OpenRequest until Response records the reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ReliableCrafting;

/// <summary>
/// Cached state for one registered container: grid cell, parked flag, last access result, the ZDO
/// DataRevision of its last rebuild and when to check again. Counts and Examples are keyed by
/// Key(name, quality) and also by Key(name, -1) for any quality.
/// </summary>
internal sealed class Entry
{
    internal Container Chest = null!; internal ZNetView View = null!; internal Inventory Inventory = null!;
    internal StorageKind Kind; internal Vector3 Position; internal bool Parked; internal int X, Z;
    internal bool Allowed; internal uint Revision; internal float NextCheck; internal Action Changed = null!; internal bool Dirty = true;
    internal readonly Dictionary<string, int> Counts = new();
    internal readonly Dictionary<string, ItemDrop.ItemData> Examples = new();
}

/// <summary>
/// Added to each registered chest's object so destroying it drops the entry from Storage.
/// </summary>
public sealed class ChestLifetime : MonoBehaviour
{
    internal Container Chest = null!;
    private void OnDestroy() { if (Plugin.Instance != null) Plugin.Instance.Storage.Remove(Chest); }
}

internal sealed class Storage : IDisposable
{
    private readonly Plugin plugin;
    private readonly Dictionary<Container, Entry> entries = new();
    /// <summary>
    /// Grid buckets keyed by CellKey of Policy.Cell coordinates; an entry sits in the bucket
    /// matching its X and Z.
    /// </summary>
    private readonly Dictionary<long, List<Entry>> cells = new();
    private readonly List<Entry> mobile = new(), nearby = new();
    private readonly Dictionary<string, int> totals = new();
    private readonly ChestAccessRoutes<Container> accessRoutes = new();
    private readonly ActivityWindow activity = new();
    private readonly Stopwatch timer = new();
    /// <summary>
    /// origin and nextNearby cache the last Nearby scan; cursor carries Tick's round-robin position
    /// across frames; aggregateDirty makes Count rebuild totals.
    /// </summary>
    private Vector3 origin; private float nextNearby; private int cursor; private bool aggregateDirty = true;
    private Dictionary<Container, OpenRequest> requests => accessRoutes.Requests;
    internal long Refreshes, InventoryRebuilds, Requests;
    internal static readonly MethodInfo Load = AccessTools.Method(typeof(Container), "Load", Type.EmptyTypes)!;
    internal static readonly MethodInfo Access = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) })!;
    internal static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) })!;
    internal Storage(Plugin owner) => plugin = owner;
    /// <summary>
    /// x fills the high 32 bits and z, cast to uint, the low 32, so negative coordinates stay
    /// distinct: (1, -1) gives 0x1FFFFFFFF.
    /// </summary>
    private static long CellKey(int x, int z) => ((long)x << 32) ^ (uint)z;
    /// <summary>
    /// Refresh uses quality -1 as the any-quality key.
    /// </summary>
    internal static string Key(string name, int quality) => name + "\n" + quality;

    internal static ZNetView? View(Container chest) => chest == null ? null : chest.m_rootObjectOverride ? chest.m_rootObjectOverride : chest.GetComponent<ZNetView>();
    private static StorageKind Kind(Container chest, ZNetView? view)
    {
        if (chest == null || view == null) return StorageKind.Unsupported;
        var kind = Policy.StorageType(view.name);
        // Mobile kinds must be children of the overriding view, carts tied to its Vagon and boats
        // carrying a Ship; other kinds must share the view's game object.
        if (Policy.Mobile(kind))
        {
            if (chest.m_rootObjectOverride != view || !chest.transform.IsChildOf(view.transform) ||
                (kind == StorageKind.Cart && (view.GetComponent<Vagon>() == null || chest.m_wagon != view.GetComponent<Vagon>())) ||
                (kind == StorageKind.Boat && view.GetComponent<Ship>() == null))
                return StorageKind.Unsupported;
        }
        else if (chest.gameObject != view.gameObject)
            return StorageKind.Unsupported;
        return kind;
    }

    private bool SourceEnabled(StorageKind kind) => Policy.StorageEnabled(kind, plugin.Wardrobes.Value, plugin.Carts.Value, plugin.Boats.Value);
    private static bool Parked(ZNetView? view, StorageKind kind)
    {
        // Stationary kinds always count as parked; a mobile one needs a non-kinematic Rigidbody
        // whose motion Policy.Stationary accepts.
        if (!Policy.Mobile(kind)) return true;
        if (view == null) return false;
        var body = view.GetComponent<Rigidbody>();
        if (body == null || body.isKinematic) return false;
        var velocity = body.linearVelocity; var spin = body.angularVelocity;
        // Boats ignore vertical drift and pitch and roll spin, so bobbing in place still counts as
        // parked.
        if (kind == StorageKind.Boat) { velocity.y = 0; spin.x = 0; spin.z = 0; }
        return Policy.Stationary(velocity.sqrMagnitude, spin.sqrMagnitude);
    }

    internal void Add(Container? chest)
    {
        if (chest == null || entries.ContainsKey(chest)) return;
        var view = View(chest); var kind = Kind(chest, view);
        if (kind == StorageKind.Unsupported) return;
        var piece = view == null ? null : view.GetComponent<Piece>();
        if (view == null || !view.IsValid() || piece == null || chest.GetInventory() == null) return;
        var entry = new Entry
        {
            Chest = chest, View = view, Inventory = chest.GetInventory(), Kind = kind,
            Position = chest.transform.position, Parked = Parked(view, kind),
            X = Policy.Cell(chest.transform.position.x), Z = Policy.Cell(chest.transform.position.z)
        };
        // Stored so Remove and Dispose can unsubscribe the same delegate instance.
        entry.Changed = (() => { entry.Dirty = true; aggregateDirty = true; });
        entry.Inventory.m_onChanged += entry.Changed;
        entries.Add(chest, entry);
        long key = CellKey(entry.X, entry.Z);
        if (!cells.TryGetValue(key, out var bucket)) cells[key] = bucket = new List<Entry>();
        bucket.Add(entry);
        if (Policy.Mobile(kind)) mobile.Add(entry);
        var life = chest.GetComponent<ChestLifetime>();
        if (life == null) life = chest.gameObject.AddComponent<ChestLifetime>();
        // nextNearby = 0 forces the next Nearby call to rescan.
        life.Chest = chest; nextNearby = 0;
    }
    internal void Remove(Container chest)
    {
        // ReferenceEquals rather than ==, since Unity reports destroyed objects as equal to null
        // while their references still key the dictionaries.
        if (ReferenceEquals(chest, null)) return;
        accessRoutes.Remove(chest);
        if (!entries.TryGetValue(chest, out var entry)) return;
        entry.Inventory.m_onChanged -= entry.Changed;
        entries.Remove(chest);
        long key = CellKey(entry.X, entry.Z);
        if (cells.TryGetValue(key, out var bucket)) { bucket.Remove(entry); if (bucket.Count == 0) cells.Remove(key); }
        nearby.Remove(entry); mobile.Remove(entry); nextNearby = 0; aggregateDirty = true;
    }

    internal bool Allowed(Container? chest, Player player, float radius, bool requireOwner)
    {
        if (chest == null || player == null || !Policy.InRange((chest.transform.position - player.transform.position).sqrMagnitude, radius)) return false;
        var view = View(chest);
        var kind = Kind(chest, view);
        if (!SourceEnabled(kind)) return false;
        var piece = view == null ? null : view.GetComponent<Piece>();
        if (piece == null || !piece.IsPlacedByPlayer()) return false;
        // Mobile storage, and any chest when requireOwner is set, must be owned by this peer.
        if (view == null || !view.IsValid() ||
            (requireOwner || Policy.Mobile(kind)) && !view.IsOwner())
            return false;
        if (!Parked(view, kind)) return false;
        // Busy if in use locally or flagged in use in the shared ZDO.
        if (chest.IsInUse() || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0) return false;
        if (Policy.Mobile(kind) && chest.m_privacy != Container.PrivacySetting.Public) return false;
        // Last come the chest's own access check by player ID and the ward check at its position.
        return (bool)Access.Invoke(chest, new object[] { player.GetPlayerID() }) && PrivateArea.CheckAccess(chest.transform.position, 0, false, true);
    }

    internal List<Entry> Nearby(Player player, bool activate = true)
    {
        if (activate) activity.Touch(Time.unscaledTime);
        UpdateMobilePositions();
        // Reuses the last list for up to 0.5 s while the player stays within 0.5 units (squared
        // 0.25) of the scan origin.
        if (Time.unscaledTime < nextNearby && (origin - player.transform.position).sqrMagnitude < 0.25f) return nearby;
        origin = player.transform.position; nextNearby = Time.unscaledTime + 0.5f; nearby.Clear();
        // Scans the square of cells covering origin ± range, then keeps parked, enabled entries
        // inside the true radius.
        float range = plugin.Range.Value; int minX = Policy.Cell(origin.x - range), maxX = Policy.Cell(origin.x + range);
        int minZ = Policy.Cell(origin.z - range), maxZ = Policy.Cell(origin.z + range);
        for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++)
            if (cells.TryGetValue(CellKey(x, z), out var bucket)) foreach (var entry in bucket)
                if (entry.Chest != null && entry.Parked && SourceEnabled(entry.Kind) &&
                    Policy.InRange((entry.Chest.transform.position - origin).sqrMagnitude, range)) nearby.Add(entry);
        // Nearest first, so Example returns an item from the closest allowed chest.
        nearby.Sort((a, b) => (a.Chest.transform.position - origin).sqrMagnitude.CompareTo((b.Chest.transform.position - origin).sqrMagnitude));
        aggregateDirty = true;
        return nearby;
    }

    private void UpdateMobilePositions()
    {
        // Walks backwards because Remove can delete from mobile during the loop.
        for (int i = mobile.Count - 1; i >= 0; i--)
        {
            var entry = mobile[i];
            // A destroyed chest compares equal to null, yet its reference still finds the entry to
            // remove.
            if (entry.Chest == null) { Remove(entry.Chest!); continue; }
            var position = entry.Chest.transform.position;
            bool parked = Parked(entry.View, entry.Kind);
            if (position.Equals(entry.Position) && parked == entry.Parked) continue;
            int x = Policy.Cell(position.x), z = Policy.Cell(position.z);
            if (x != entry.X || z != entry.Z)
            {
                long oldKey = CellKey(entry.X, entry.Z);
                if (cells.TryGetValue(oldKey, out var oldCell)) { oldCell.Remove(entry); if (oldCell.Count == 0) cells.Remove(oldKey); }
                long newKey = CellKey(x, z);
                if (!cells.TryGetValue(newKey, out var newCell)) cells[newKey] = newCell = new List<Entry>();
                newCell.Add(entry); entry.X = x; entry.Z = z;
            }
            // A move or parked change forces a recheck of this entry and rescans of nearby and
            // totals.
            entry.Position = position; entry.Parked = parked; entry.NextCheck = 0; nextNearby = 0; aggregateDirty = true;
        }
    }
    internal void Tick(Player player)
    {
        if (player == null || !activity.IsActive(Time.unscaledTime)) return;
        Nearby(player, false); timer.Restart(); int visited = 0;
        // Visits each nearby entry at most once per tick and stops once elapsed time reaches
        // Budget milliseconds; cursor resumes there next tick.
        while (nearby.Count > 0 && visited++ < nearby.Count && timer.Elapsed.TotalMilliseconds < plugin.Budget.Value)
        {
            if (cursor >= nearby.Count) cursor = 0;
            var entry = nearby[cursor++];
            if (entry.Chest == null) { Remove(entry.Chest!); continue; }
            // Dirty entries last found allowed refresh at once; others wait until NextCheck
            // passes.
            if (entry.Dirty && entry.Allowed || Time.unscaledTime >= entry.NextCheck) Refresh(entry, player);
        }
    }
    internal void Refresh(Entry entry, Player player)
    {
        // NextCheck moves forward before the access check, so a refused entry waits a full Refresh
        // interval.
        Refreshes++; entry.NextCheck = Time.unscaledTime + plugin.Refresh.Value;
        bool allowed = Allowed(entry.Chest, player, plugin.Range.Value, false);
        if (entry.Allowed != allowed) aggregateDirty = true;
        entry.Allowed = allowed;
        if (!allowed) return;
        var revision = entry.View.GetZDO().DataRevision;
        // Skips the rebuild when no inventory change was seen and the DataRevision matches the
        // last rebuild.
        if (!entry.Dirty && revision == entry.Revision) return;
        Load.Invoke(entry.Chest!, null);
        entry.Counts.Clear(); entry.Examples.Clear();
        // Each stack counts under its exact quality and under -1: stacks of 5 at quality 1 and 3
        // at quality 2 give 5, 3 and 8. Examples keep the last matching stack.
        foreach (var item in entry.Inventory!.GetAllItems())
            if (item.m_stack > 0 && item.m_worldLevel >= Game.m_worldLevel)
            {
                AddCount(entry.Counts, Key(item.m_shared.m_name, item.m_quality), item.m_stack);
                AddCount(entry.Counts, Key(item.m_shared.m_name, -1), item.m_stack);
                entry.Examples[Key(item.m_shared.m_name, item.m_quality)] = item;
                entry.Examples[Key(item.m_shared.m_name, -1)] = item;
            }
        // Revision is read after Load so it matches the data just counted.
        entry.Revision = entry.View.GetZDO().DataRevision; entry.Dirty = false; aggregateDirty = true; InventoryRebuilds++;
    }
    private static void AddCount(Dictionary<string, int> counts, string key, int value)
    {
        // checked makes an overflowing sum throw OverflowException instead of wrapping.
        counts.TryGetValue(key, out int existing); counts[key] = checked(existing + value);
    }
    internal int Count(Player player, string name, int quality)
    {
        // Totals are rebuilt from allowed nearby entries only after something set aggregateDirty;
        // a missing key gives 0.
        Nearby(player); if (aggregateDirty)
        {
            totals.Clear();
            foreach (var entry in nearby)
                if (entry.Allowed && entry.Chest != null)
                    foreach (var item in entry.Counts) AddCount(totals, item.Key, item.Value);
            aggregateDirty = false;
        }
        totals.TryGetValue(Key(name, quality), out var result); return result;
    }
    internal ItemDrop.ItemData? Example(Player player, string name, int quality)
    {
        foreach (var entry in Nearby(player))
            if (entry.Allowed && entry.Examples.TryGetValue(Key(name, quality), out var item)) return item.Clone();
        return null;
    }
    internal bool Ready(Container? chest, Player player, float radius)
    {
        if (!Allowed(chest, player, radius, false)) { plugin.Tell("Storage disabled, busy, protected, out of range or vehicle moving/not locally owned; nothing pulled."); return false; }
        var view = View(chest!)!;
        // A pending request that Ready accepts is consumed and allows this action; one still
        // inside its timeout refuses; a timed-out one is discarded and a new request may follow.
        if (requests.TryGetValue(chest!, out var pending))
        {
            if (pending.Ready(view.IsOwner(), Time.unscaledTime))
            {
                plugin.AccessLog("approval consumed on action retry", chest!, pending.Owner); requests.Remove(chest!); return true;
            }
            if (!pending.TimedOut(Time.unscaledTime)) return false;
            requests.Remove(chest!);
        }
        if (view.IsOwner()) return true;
        if (!view.HasOwner()) { plugin.Tell("Chest has no confirmed owner yet; retry shortly."); return false; }
        // A non-owned chest with an owner gets an assisted route, an OpenRequest and a RequestOpen
        // RPC; this call still returns false, so the action must be retried.
        accessRoutes.BeginAssisted(chest!);
        requests[chest!] = new OpenRequest { Owner = view.GetZDO().GetOwner(), Started = Time.unscaledTime }; Requests++;
        plugin.AccessLog("request sent", chest!, view.GetZDO().GetOwner());
        view.InvokeRPC("RequestOpen", new object[] { player.GetPlayerID() });
        plugin.Tell(plugin.AutomaticCraftContext ? "Waiting for chest access; crafting will continue automatically." : "Requesting chest access; retry the action shortly."); return false;
    }
    internal bool Response(Container chest, long sender, bool granted)
    {
        // Untracked chests and replies on a native route return true; with no pending request,
        // true only if the route was never assisted. Replies for a pending request go through
        // Accept and return false.
        if (!entries.ContainsKey(chest)) return true;
        if (accessRoutes.IsNative(chest)) { accessRoutes.CompleteManual(chest); plugin.AccessLog("manual reply passed through; granted=" + granted, chest, sender); return true; }
        if (!requests.TryGetValue(chest, out var pending)) return !accessRoutes.WasAssisted(chest);
        if (!pending.Accept(sender, granted, Time.unscaledTime)) { plugin.AccessLog("ignored mismatched or duplicate reply", chest, sender); return false; }
        plugin.AccessLog("crafting reply granted=" + granted + "; elapsed=" + (Time.unscaledTime - pending.Started), chest, sender);
        return false;
    }
    internal void ManualOpen(Container chest)
    {
        // Cancels pending plugin work for any chest, tracked or not.
        plugin.CancelPending("chest opened manually");
        if (!entries.ContainsKey(chest)) return;
        if (accessRoutes.UseNative(chest)) plugin.AccessLog("manual interaction takes priority for this interaction", chest, 0L);
    }
    /// <summary>
    /// Forces a rescan, a totals rebuild and a recheck of every entry.
    /// </summary>
    internal void Invalidate() { nextNearby = 0; aggregateDirty = true; foreach (var entry in entries.Values) entry.NextCheck = 0; }

    /// <summary>
    /// True when each source is tracked, allowed and valid, and either has a pending request
    /// neither timed out nor denied or is owned locally.
    /// </summary>
    internal bool CanAwait(List<Container> sources)
    {
        foreach (var chest in sources)
        {
            if (chest == null || !entries.ContainsKey(chest) || !Allowed(chest, Player.m_localPlayer, plugin.Range.Value, false)) return false;
            var view = View(chest);
            if (view == null || !view.IsValid()) return false;
            if (requests.TryGetValue(chest, out var pending)) { if (pending.TimedOut(Time.unscaledTime) || pending.Answered && !pending.Granted) return false; continue; }
            if (!view.IsOwner()) return false;
        }
        return true;
    }
    /// <summary>
    /// Stricter than CanAwait: each source must pass the owner-requiring Allowed check, be owned
    /// locally, and have any pending request ready.
    /// </summary>
    internal bool AwaitReady(List<Container> sources)
    {
        foreach (var chest in sources)
        {
            if (!Allowed(chest, Player.m_localPlayer, plugin.Range.Value, true)) return false;
            var view = View(chest);
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            if (requests.TryGetValue(chest, out var pending) && !pending.Ready(true, Time.unscaledTime)) return false;
        }
        return true;
    }
    public void Dispose()
    {
        // Unsubscribes each entry's stored Changed delegate before the maps are cleared.
        foreach (var entry in entries.Values) entry.Inventory.m_onChanged -= entry.Changed;
        entries.Clear(); cells.Clear(); mobile.Clear(); nearby.Clear(); totals.Clear(); accessRoutes.Clear();
    }
}

/// <summary>
/// Record of an item moved between two lists, with its copy and an amount.
/// </summary>
internal sealed class Move<T> where T : class { internal IList<T> Source = null!, Destination = null!; internal T Item = null!, Copy = null!; internal int Amount; }
