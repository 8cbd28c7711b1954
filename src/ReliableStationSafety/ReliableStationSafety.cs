/*
 * Guards food going into cooking stations until the station's synced slot state shows room or
 * shows the previous input. After each cooking update, owners publish their slot count and owner
 * id into the station's ZDO. Begin reads those values and the slot strings to decide whether a
 * slot is free. When a conversion exists, Begin arms a PendingFood marker with a copy of the slot
 * strings. Harmony patches feed snapshots and slot-visual RPCs to that marker, which clears once a
 * formerly empty slot shows the input or its output, or through Finish.
 */
using HarmonyLib;
using System;
using UnityEngine;
namespace ReliableStationSafety;
/// <summary>
/// Per-station marker for one unconfirmed food input, compared against the slot strings captured in
/// Before.
/// </summary>
public sealed class PendingFood : MonoBehaviour
{
  internal bool Waiting;
  internal string Input;
  internal string Output;
  internal long Owner;
  internal string[] Before;
  internal float Started;
  /// <summary>
  /// -1 means no slot has yet been seen taking the food.
  /// </summary>
  internal int AcceptedSlot = -1;
  internal void Observe (long sender, int slot, string item)
  {
    // Only RPCs from the owner recorded in Begin count, and slots outside the snapshot are
    // ignored.
    if (!Waiting || sender != Owner || slot < 0 || slot >= Before.Length) return;
    // A slot is accepted when it was empty before and now shows the input or output, and a later
    // empty report for that same slot settles the marker.
    if (Before[slot] == "" && (item == Input || item == Output)) AcceptedSlot = slot;
    if (slot == AcceptedSlot && item == "") Waiting = false;
  }
  /// <summary>
  /// Returns true when not waiting, or when any slot empty in Before now holds the input or output
  /// in the ZDO, clearing Waiting then.
  /// </summary>
  internal bool Confirmed (ZDO state)
  {
    if (!Waiting) return true;
    for (var index = 0; index < Before.Length; index++)
    {
      var current = state.GetString("slot" + index, "");
      if (Before[index] == "" && (current == Input || current == Output))
      {
        Waiting = false;
        return true;
      }
    }
    return false;
  }
}
/// <summary>
/// Carries what Finish needs: the armed marker, the player's inventory, and the item count taken
/// before insertion.
/// </summary>
internal sealed class FoodAttempt
{
  internal PendingFood Pending;
  internal Inventory Inventory;
  internal string Name;
  internal int Count;
}
internal static class RemoteFoodInput
{
  const string CapacityKey = "reliable_workstations_food_capacity";
  const string OwnerKey = "reliable_workstations_food_capacity_owner";
  /// <summary>
  /// Slot counts by prefab name with any clone suffix stripped; any other name gives 0, so Publish
  /// skips that station.
  /// </summary>
  internal static int NativeCapacity (string name) => (name ?? "").Replace("(Clone)", "").Trim() switch { "piece_oven" => 4, "piece_cookingstation_iron" => 5, "piece_cookingstation" => 2, _ => 0 };
  internal static void Publish (CookingStation station)
  {
    if (NativeCapacity(station.name) == 0 || station.m_slots == null) return;
    var view = station.GetComponent<ZNetView>();
    // Only the current owner writes, and the stored owner id lets readers discard values left by a
    // previous owner.
    if (view == null || !view.IsValid() || !view.IsOwner()) return;
    var state = view.GetZDO();
    state.Set(CapacityKey, station.m_slots.Length);
    state.Set(OwnerKey, state.GetOwner());
  }
  internal static void ObserveSnapshot (CookingStation station)
  {
    var pending = station.GetComponent<PendingFood>();
    if (pending == null || !pending.Waiting) return;
    var view = station.GetComponent<ZNetView>();
    if (view != null && view.IsValid()) pending.Confirmed(view.GetZDO());
  }
  internal static bool Begin (CookingStation station, Player player, ItemDrop.ItemData item, out FoodAttempt attempt, out string message)
  {
    attempt = null; message = null;
    var view = station.GetComponent<ZNetView>();
    if (item == null || item.m_dropPrefab == null || !player.GetInventory().ContainsItem(item) || item.m_stack <= 0 || view == null || !view.IsValid() || !view.HasOwner() || player.IsDead() || player.IsTeleporting() || !PrivateArea.CheckAccess(station.transform.position, 0f, false, true)) return false;
    var state = view.GetZDO();
    var pending = station.GetComponent<PendingFood>();
    if (pending == null) pending = station.gameObject.AddComponent<PendingFood>();
    // An unconfirmed previous input blocks new input, and the message appears only after 3 seconds
    // of unscaled time.
    if (!pending.Confirmed(state)) { if (Time.unscaledTime - pending.Started > 3f) message = "Waiting for the station's previous food input to appear. Remaining food is still in your inventory."; return false; }
    var capacity = NativeCapacity(station.name);
    var recorded = state.GetInt(CapacityKey, 0);
    // The published count is used only when the current owner wrote it and it lies between the
    // native count and 32. For example, native 2 with recorded 4 gives 4, while recorded 40 keeps
    // 2.
    if (state.GetLong(OwnerKey, 0L) == state.GetOwner() && recorded >= capacity && recorded <= 32) capacity = recorded;
    capacity = Math.Min(capacity, station.m_slots.Length);
    var before = new string[capacity]; var empty = false;
    for (var index = 0; index < capacity; index++) { before[index] = state.GetString("slot" + index, ""); if (before[index] == "") empty = true; }
    if (!empty) { message = "The station's confirmed cooking slots are full. Remaining food is still in your inventory."; return false; }
    string output = null;
    foreach (var conversion in station.m_conversion) if (conversion.m_from != null && conversion.m_from.name == item.m_dropPrefab.name) { output = conversion.m_to != null ? conversion.m_to.name : null; break; }
    // Items with no conversion arm no marker and return true with a null attempt.
    if (output == null) return true;
    var inventory = player.GetInventory();
    pending.Input = item.m_dropPrefab.name; pending.Output = output; pending.Before = before; pending.Owner = state.GetOwner(); pending.Started = Time.unscaledTime; pending.AcceptedSlot = -1; pending.Waiting = true;
    // Count is this item's inventory total before insertion, compared again in Finish.
    attempt = new FoodAttempt { Pending = pending, Inventory = inventory, Name = item.m_shared.m_name, Count = inventory.CountItems(item.m_shared.m_name, -1, true) };
    return true;
  }
  /// <summary>
  /// If the count has not dropped, no food left the inventory, so the marker is released rather
  /// than blocking later inputs.
  /// </summary>
  internal static void Finish (FoodAttempt attempt) { if (attempt != null && attempt.Pending != null && attempt.Inventory.CountItems(attempt.Name, -1, true) >= attempt.Count) attempt.Pending.Waiting = false; }
}
/// <summary>
/// Priority 801 is above Priority.First (800), so this runs before other CookItem prefixes.
/// </summary>
[HarmonyPatch(typeof(CookingStation), "CookItem")] internal static class FoodInputObservation { [HarmonyPriority(801)] private static void Prefix (CookingStation __instance) => RemoteFoodInput.ObserveSnapshot(__instance); }
/// <summary>
/// __0, __1 and __2 are the RPC's sender, slot index and item name, passed to Observe.
/// </summary>
[HarmonyPatch(typeof(CookingStation), "RPC_SetSlotVisual")] internal static class FoodVisualObservation { private static void Postfix (CookingStation __instance, long __0, int __1, string __2) { var pending = __instance.GetComponent<PendingFood>(); if (pending != null) pending.Observe(__0, __1, __2); } }
/// <summary>
/// Before each cooking update the marker is rechecked, and after it the owner republishes capacity.
/// </summary>
[HarmonyPatch(typeof(CookingStation), "UpdateCooking")] internal static class FoodCapacityAdvertisement { private static void Prefix (CookingStation __instance) => RemoteFoodInput.ObserveSnapshot(__instance); private static void Postfix (CookingStation __instance) => RemoteFoodInput.Publish(__instance); }
