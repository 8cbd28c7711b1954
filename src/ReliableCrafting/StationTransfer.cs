/*
 * Moves one item from a player's inventory into a smelter's fuel or a cooking station slot,
 * debiting first and undoing the debit if the station never records it. Fuel and Input check
 * access and eligibility, then hand Move a validity check, a commit test read from station state
 * and a write that invokes the station's RPC handler by reflection. Both return a Harmony prefix
 * value: true hands the call to the original method, false skips it, with the outcome in result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ReliableCrafting;

internal static class StationTransfer
{
    /// <summary>
    /// Throws before any change unless valid() holds and the item is present with a positive stack;
    /// the inventory's Changed is raised with (false, false) on success and on failure.
    /// </summary>
    internal static void Move(Inventory inventory, ItemDrop.ItemData item,
        Func<bool> valid, Func<bool> committed, Action write)
    {
        if (!valid() || !inventory.ContainsItem(item) || item.m_stack <= 0)
            throw new InvalidOperationException("Transfer eligibility changed before debit.");
        var items = inventory.GetAllItems();
        int index = items.IndexOf(item), stack = item.m_stack;
        // A single item at index 3 drops to stack 0 and is removed; on failure it returns with
        // stack 1 at index min(3, count).
        item.m_stack--;
        if (item.m_stack == 0) items.Remove(item);
        try
        {
            if (!valid()) throw new InvalidOperationException("Ownership/access changed before station commit.");
            write();
            if (!committed()) throw new InvalidOperationException("Station did not accept its input.");
        }
        catch
        {
            // Restored only if the station did not take the item, so a write that committed before
            // a later throw is not duplicated.
            if (!committed())
            {
                item.m_stack = stack;
                if (!items.Contains(item)) items.Insert(Math.Min(index, items.Count), item);
            }
            Storage.Changed.Invoke(inventory, new object[] { false, false });
            throw;
        }
        Storage.Changed.Invoke(inventory, new object[] { false, false });
    }

    internal static bool Fuel(Component station, Player player, ItemDrop.ItemData? supplied, ItemDrop fuel, int capacity, ref bool result)
    {
        var plugin = Plugin.Instance; result = false;
        if (!StationAccess.Ready(station, player)) return false;
        string name = fuel.m_itemData.m_shared.m_name;
        // A supplied item of another kind is left to the original method.
        if (supplied != null && supplied.m_shared.m_name != name) return true;
        var getter = AccessTools.Method(station.GetType(), "GetFuel")!;
        float before = (float)getter.Invoke(station, null)!;
        // Needs a whole unit of room: with capacity 10, fuel 9.2 exceeds 9 and is refused.
        if (float.IsNaN(before) || float.IsInfinity(before) || before < 0 || before > capacity - 1) { plugin.Tell("Station fuel is full or unavailable; nothing consumed."); return false; }
        var inventory = player.GetInventory();
        Func<ItemDrop.ItemData?> source = () => inventory.GetAllItems().FirstOrDefault(i => i.m_stack > 0 && i.m_shared.m_name == name && i.m_worldLevel >= Game.m_worldLevel);
        var item = supplied ?? source();
        // If the inventory has none, Prepare is asked for one unit and the search repeats.
        if (item == null && plugin.Prepare(player, new List<Need> { new Need { Name = name, Amount = 1 } })) item = source();
        if (item == null) return false;
        var add = AccessTools.Method(station.GetType(), "RPC_AddFuel", new[] { typeof(long) })!;
        Move(inventory, item, () => StationAccess.Ready(station, player), () => (float)getter.Invoke(station, null)! != before,
            () => add.Invoke(station, new object[] { ZDOMan.GetSessionID() }));
        result = true; return false;
    }

    internal static bool Input(CookingStation station, Player player, ItemDrop.ItemData? item, ref bool result)
    {
        result = false;
        if (!StationAccess.Ready(station, player)) return false;
        if (item == null || !item.m_dropPrefab) return false;
        // Incompatible or disallowed items go to the original method; a station with no free slot
        // returns false with result false.
        if (station.m_incompatibleItems.Any(c => c.m_item && c.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)) return true;
        var allowed = AccessTools.Method(typeof(CookingStation), "IsItemAllowed", new[] { typeof(ItemDrop.ItemData) })!;
        if (!(bool)allowed.Invoke(station, new object[] { item })) return true;
        var getSlot = AccessTools.Method(typeof(CookingStation), "GetFreeSlot")!;
        int slot = (int)getSlot.Invoke(station, null)!;
        if (slot < 0) return false;
        var zdo = station.GetComponent<ZNetView>().GetZDO();
        // The slot found above counts as committed once its ZDO string is non-empty.
        Move(player.GetInventory(), item, () => StationAccess.Ready(station, player), () => zdo.GetString("slot" + slot, "") != "",
            () => AccessTools.Method(typeof(CookingStation), "RPC_AddItem")!.Invoke(station,
                new object[] { ZDOMan.GetSessionID(), item.m_dropPrefab.name, item.m_cheated }));
        result = true; return false;
    }
}
