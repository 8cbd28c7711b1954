/*
 * Redirects the game's crafting and cooking checks through Plugin.Instance so that materials held
 * in registered storage can count toward a recipe and be prepared before the native code runs.
 * Harmony prefixes, postfixes and transpilers hook InventoryGui, Player, Container and
 * CookingStation, and each one falls back to vanilla behaviour while Plugin.Instance is null. A
 * craft click is checked and prepared in CraftPatch, then handed to native DoCrafting while
 * NativeCraft is set, or parked as a pending craft that cancel, hide and recipe-selection hooks
 * clear or recheck. Policy, CraftWait, OpenRequest and ChestAccessRoutes hold small rules on
 * names, timing and chest ownership, and RecipeRows corrects the recipe list's craftable flags
 * after each update.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ReliableCrafting
{
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class PendingClickPatch
    {
        /// <summary>
        /// Takes a UI snapshot on every click, then lets the native handler run only when no craft
        /// is waiting.
        /// </summary>
        private static bool Prefix(InventoryGui __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.CraftUiSnapshot(__instance, true);
            // Returning false skips OnCraftPressed, so a second click cannot start another craft
            // while a pending one is still waiting.
            return Plugin.Instance == null || !Plugin.Instance.HasPendingCraft;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftCancelPressed")]
    internal static class PendingCancelPatch
    {
        private static void Prefix()
        {
            if (Plugin.Instance != null) Plugin.Instance.CancelPending("player cancelled");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class PendingHidePatch
    {
        private static void Prefix()
        {
            if (Plugin.Instance != null) Plugin.Instance.CancelPending("menu closed");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetRecipe")]
    internal static class PendingSelectionPatch
    {
        private static void Postfix()
        {
            // Runs after every recipe selection, so the pending craft is rechecked whenever the
            // chosen row changes.
            if (Plugin.Instance != null) Plugin.Instance.ValidatePending();
        }
    }

    /// <summary>
    /// Static targets for the rewritten IL. Each takes the Inventory as its first argument, so a
    /// static call consumes exactly the stack the original instance call did.
    /// </summary>
    internal static class Hooks
    {
        internal static int Count(Inventory inv, string name, int quality, bool world)
        { return Plugin.Instance == null ? inv.CountItems(name, quality, world) : Plugin.Instance.Count(inv, name, quality, world); }
        internal static ItemDrop.ItemData Get(Inventory inv, string name, int quality, bool equipped)
        { return Plugin.Instance == null ? inv.GetItem(name, quality, equipped) : Plugin.Instance.Example(inv, name, quality, equipped); }

        /// <summary>
        /// craft is the value the transpiler loads with ldarg.3 from SetupRequirement; only when it
        /// is true does the count go through Plugin, otherwise the plain inventory count is shown.
        /// </summary>
        internal static int UiCount(Inventory inv, string name, int quality, bool world, bool craft)
        {
            if (!craft) return inv.CountItems(name, quality, world);
            return Count(inv, name, quality, world);
        }

        /// <summary>
        /// Rewrites every call to the three-argument CountItems (and GetItem when item is true)
        /// into a static call on Hooks. ui selects UiCount and adds one extra argument load.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions, bool ui, bool item)
        {
            var result = new List<CodeInstruction>();
            int countCalls = 0, getCalls = 0;
            var countMethod = AccessTools.Method(typeof(Inventory), "CountItems", new[] { typeof(string), typeof(int), typeof(bool) });
            var getMethod = AccessTools.Method(typeof(Inventory), "GetItem", new[] { typeof(string), typeof(int), typeof(bool) });
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(countMethod))
                {
                    if (ui)
                    {
                        // CountItems(inventory, name, quality, world). Insert the UI
                        // method's craft flag immediately before the redirected call.
                        var flag = new CodeInstruction(OpCodes.Ldarg_3);
                        // The inserted load takes over the call's labels and exception blocks, so
                        // a branch that targeted the call now lands on ldarg.3 first; otherwise
                        // the jump would skip the load and leave the stack one value short.
                        flag.labels.AddRange(instruction.labels); instruction.labels.Clear();
                        flag.blocks.AddRange(instruction.blocks); instruction.blocks.Clear();
                        result.Add(flag);
                    }
                    // callvirt becomes call because the hook is static; inventory, name, quality
                    // and world are already on the stack in the order the hook expects.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Hooks), ui ? "UiCount" : "Count");
                    countCalls++;
                }
                else if (item && instruction.Calls(getMethod)) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(Hooks), "Get"); getCalls++; }
                result.Add(instruction);
            }
            // If the native body changes, refuse to register so vanilla cannot be partially bypassed.
            if (countCalls != 1 || (item && getCalls != 1)) throw new InvalidOperationException("Unsupported resource-check IL layout; assistance will not load.");
            return result;
        }
    }

    /// <summary>
    /// Only the count is redirected here, with no flag load and no GetItem replacement.
    /// </summary>
    [HarmonyPatch(typeof(Player), "HaveRequirementItems", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class RequirementPatch
    { private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i) { return Hooks.Replace(i, false, false); } }

    // Alternative requirements are also native GetItem calls.
    [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
    internal static class AlternativeIngredientPatch
    { private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i) { return Hooks.Replace(i, false, true); } }

    // CountItems(inventory, name, quality, world): ldarg.3 is fixed by the compiled UI method.
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class UiPatch
    { private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i) { return Hooks.Replace(i, true, false); } }

    /// <summary>
    /// Keeps RecipeListDepth raised for the whole run of UpdateRecipeList.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class RecipeListPatch
    {
        /// <summary>
        /// The instance is passed through __state so the finalizer decrements the same object even
        /// if Plugin.Instance changes during the call.
        /// </summary>
        private static void Prefix(out Plugin __state)
        {
            __state = Plugin.Instance;
            if (__state != null) ++__state.RecipeListDepth;
        }

        /// <summary>
        /// Finalizers also run when the original throws, so the depth stays balanced; returning
        /// __exception rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Plugin __state)
        {
            if (__state != null) --__state.RecipeListDepth;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftPatch
    {
        /// <summary>
        /// Runs ahead of other prefixes, so preparation and the pending check happen before
        /// anything else can act on DoCrafting.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InventoryGui __instance, Player player, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem,
                                   bool ___m_multiCrafting, int ___m_multiCraftAmount, out bool __state)
        {
            __state = false;
            var self = Plugin.Instance;
            if (self != null) self.CraftLog("DoCrafting entered", ___m_craftRecipe, player, null);
            if (self == null || !self.Active(player) || ___m_craftRecipe == null) return true;
            // NativeCraft is set only while this prefix has handed a craft to the original, so a
            // nested DoCrafting entry during that time is skipped.
            if (self.NativeCraft) return false;
            // Paused preparation must not be undone, retargeted, or priced as restored.
            if (self.HasPendingCraft) return false;
            try
            {
                // Preparation is skipped when crafting costs nothing, and the native craft
                // proceeds directly.
                if (!player.NoCostCheat() && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
                {
                    // A new item targets quality 1; upgrading an item at quality 2 targets quality
                    // 3.
                    int quality = ___m_craftUpgradeItem == null ? 1 : ___m_craftUpgradeItem.m_quality + 1;
                    // Multi-craft scales the needs by m_multiCraftAmount; otherwise one craft is
                    // priced.
                    var needs = self.RecipeNeeds(player, ___m_craftRecipe, quality, ___m_multiCrafting ? ___m_multiCraftAmount : 1);
                    self.CraftLog("requirements; targetQuality=" + quality, ___m_craftRecipe, player, needs);
                    // The flag is true only during Prepare, and the finally resets it even if
                    // Prepare throws.
                    self.AutomaticCraftContext = true;
                    bool ready;
                    try { ready = self.Prepare(player, needs); }
                    finally { self.AutomaticCraftContext = false; }
                    // When inputs are not ready, the craft is parked through WaitForCraft and the
                    // native craft is skipped.
                    if (!ready)
                    {
                        self.WaitForCraft(__instance, player);
                        self.CraftLog("preparation refused; pending=" + self.HasPendingCraft, ___m_craftRecipe, player, null);
                        return false;
                    }
                }
                // __state records that this call set NativeCraft, so the finalizer clears only a
                // flag it owns.
                self.NativeCraft = true; __state = true;
                self.CraftLog("inputs ready; handing to native crafting", ___m_craftRecipe, player, null);
                return true;
            }
            catch (Exception exception) { self.Fault(exception); return false; }
        }

        /// <summary>
        /// Runs on normal exit and on exceptions, so NativeCraft cannot stay set after a failed
        /// native craft.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (Plugin.Instance != null) Plugin.Instance.CraftLog("DoCrafting exited; handedToNative=" + __state + "; exception=" + (__exception == null ? "none" : __exception.ToString()), null, Player.m_localPlayer, null);
            if (__state && Plugin.Instance != null) Plugin.Instance.NativeCraft = false;
            return __exception;
        }
    }

    /// <summary>
    /// Every container registers with Storage when it wakes.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class RegisterPatch
    { private static void Postfix(Container __instance) { if (Plugin.Instance != null) Plugin.Instance.Storage.Add(__instance); } }

    /// <summary>
    /// __0 is the sender and __1 the granted flag; Storage.Response decides whether the native open
    /// response still runs.
    /// </summary>
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    internal static class ResponsePatch
    { private static bool Prefix(Container __instance, long __0, bool __1) { return Plugin.Instance == null || Plugin.Instance.Storage.Response(__instance, __0, __1); } }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class ManualOpenPatch
    { private static void Prefix(Container __instance, Humanoid __0, bool __1)
        { if (!__1 && __0 == Player.m_localPlayer && Plugin.Instance != null) Plugin.Instance.Storage.ManualOpen(__instance); } }

    [HarmonyPatch(typeof(CookingStation), "OnInteract")]
    internal static class CookPatch
    {
        /// <summary>
        /// Reflection handles to private CookingStation methods, resolved once and invoked on each
        /// interaction.
        /// </summary>
        private static readonly MethodInfo Find = AccessTools.Method(typeof(CookingStation), "FindCookableItem");
        private static readonly MethodInfo Done = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
        private static readonly MethodInfo Free = AccessTools.Method(typeof(CookingStation), "GetFreeSlot");
        private static readonly MethodInfo Fire = AccessTools.Method(typeof(CookingStation), "IsFireLit");

        /// <summary>
        /// Checks run in order: a supported station, no earlier prefix skipping the original, an
        /// active plugin with cooking on, then the input policy. Any failure returns true and
        /// leaves OnInteract to vanilla.
        /// </summary>
        private static bool Prefix(CookingStation __instance, Humanoid __0, ZNetView ___m_nview, ref bool __result, bool __runOriginal)
        {
            if (!Policy.SupportsCookingStation(__instance.name)) return true;
            if (!__runOriginal) return false;
            var self = Plugin.Instance; var local = __0 as Player;
            if (self == null || !self.Active(local) || !self.Cooking.Value) return true;
            if (!Policy.CanPullCookingInput(__instance.name, self.FoodFromChests.Value)) return true;
            try
            {
                // If the station has finished food or the player already carries a cookable item,
                // native interaction handles it and nothing is pulled.
                if ((bool)Done.Invoke(__instance, null) || Find.Invoke(__instance, new object[] { local.GetInventory() }) != null) return true;
                if (!StationAccess.Ready(__instance, local)) { __result = false; return false; }
                // A full station, a ward without access or a required fire that is not lit ends
                // the interaction before anything is moved.
                if ((int)Free.Invoke(__instance, null) < 0 || !PrivateArea.CheckAccess(__instance.transform.position, 0, false, true)
                    || (__instance.m_requireFire && !(bool)Fire.Invoke(__instance, null))) { __result = false; return false; }
                // Keeps only conversions whose input has a positive count for the player through
                // Storage, with quality -1.
                var usable = __instance.m_conversion.Where(c => c != null && c.m_from != null && self.Storage.Count(local, c.m_from.m_itemData.m_shared.m_name, -1) > 0).ToList();
                // With more than one distinct input available, the station refuses instead of
                // picking one.
                if (__instance.m_recordCrafter && usable.Select(c => c.m_from.m_itemData.m_shared.m_name).Distinct().Count() > 1)
                {
                    self.Tell("Several casts are available. Carry the cast you want to use; nothing moved."); __result = false; return false;
                }
                // Only the first conversion still in stock is tried; every path below returns,
                // whether or not Prepare succeeds.
                foreach (var cast in usable)
                {
                    string name = cast.m_from.m_itemData.m_shared.m_name;
                    if (self.Storage.Count(local, name, -1) <= 0) continue;
                    if (self.Prepare(local, new List<Need> { new Need { Name = name, Amount = 1 } }))
                    {
                        // Ownership can change during Prepare; if this client still owns the
                        // station, native OnInteract inserts the item that is now carried.
                        if (___m_nview.IsOwner()) return true;
                        self.Tell("Input moved into your inventory; station ownership changed. Nothing inserted.");
                    }
                    __result = false; return false;
                }
                self.Tell("No available station input; busy and ward-protected chests are excluded."); __result = false; return false;
            }
            catch (Exception exception) { self.Fault(exception); __result = false; return false; }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
    internal static class OvenFuelPatch
    {
        private static bool Prefix(CookingStation __instance, Humanoid __1, ItemDrop.ItemData __2, ZNetView ___m_nview, ref bool __result, bool __runOriginal)
        {
            if (!Policy.SupportsCookingStation(__instance.name)) return true;
            if (!__runOriginal) return false;
            var self = Plugin.Instance; var local = __1 as Player;
            // A faulted state refuses fuel input before the active check, so it blocks fuelling
            // even when the plugin is otherwise inactive.
            if (__instance.m_fuelItem != null && self != null && self.RefuseFaultedInput(local)) { __result = false; return false; }
            if (self == null || !self.Active(local) || !self.Cooking.Value || __instance.m_fuelItem == null) return true;
            // StationTransfer.Fuel decides whether the native handler runs and sets __result when
            // it does not.
            try { return StationTransfer.Fuel(__instance, local, __2, __instance.m_fuelItem, __instance.m_maxFuel, ref __result); }
            catch (Exception exception) { self.Fault(exception); __result = false; return false; }
        }
    }

    /// <summary>
    /// One material requirement; Quality defaults to -1 and Combine treats each distinct name and
    /// quality pair separately.
    /// </summary>
    internal sealed class Need
    {
        internal string Name; internal int Amount; internal int Quality = -1;
    }

    internal static class Policy
    {
        internal static StorageKind StorageType(string name)
        {
            if (string.IsNullOrEmpty(name)) return StorageKind.Unsupported;
            // A spawned instance name such as "piece_chest(Clone)" loses its seven-character
            // suffix and matches "piece_chest".
            if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
            switch (name)
            {
                case "piece_chest_wood": case "piece_chest": case "piece_chest_blackmetal": case "piece_chest_private": return StorageKind.Chest;
                case "piece_chest_warderobe": return StorageKind.Wardrobe;
                case "Cart": return StorageKind.Cart;
                case "Karve": case "VikingShip": case "VikingShip_Ashlands": return StorageKind.Boat;
                default: return StorageKind.Unsupported;
            }
        }

        internal static bool Mobile(StorageKind kind) { return kind == StorageKind.Cart || kind == StorageKind.Boat; }
        /// <summary>
        /// Both squared speeds must lie in 0 to 0.01, so a speed up to 0.1 counts as still; NaN
        /// fails because every comparison with it is false.
        /// </summary>
        internal static bool Stationary(float speedSquared, float angularSpeedSquared)
        { return speedSquared >= 0f && speedSquared <= 0.01f && angularSpeedSquared >= 0f && angularSpeedSquared <= 0.01f; }
        internal static bool StorageEnabled(StorageKind kind, bool wardrobes, bool carts, bool boats)
        { return kind == StorageKind.Chest || (kind == StorageKind.Wardrobe && wardrobes) || (kind == StorageKind.Cart && carts) || (kind == StorageKind.Boat && boats); }

        internal static bool SupportsCookingStation(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
            return name == "piece_cookingstation" || name == "piece_cookingstation_iron" || name == "piece_oven" || name == "piece_FrostFoundry";
        }

        internal static bool CanPullCookingInput(string name, bool foodFromChests)
        {
            // The FrostFoundry may pull input even when foodFromChests is off; the other supported
            // stations need the flag.
            return SupportsCookingStation(name) && (foodFromChests || name == "piece_FrostFoundry" || name == "piece_FrostFoundry(Clone)");
        }

        internal static bool IsFoodStation(string name)
        { return SupportsCookingStation(name) && name != "piece_FrostFoundry" && name != "piece_FrostFoundry(Clone)"; }

        /// <summary>
        /// Calls ready on every source without stopping at the first failure, so each source's side
        /// effects still happen; an empty sequence returns true.
        /// </summary>
        internal static bool AllReady<T>(IEnumerable<T> sources, Func<T, bool> ready)
        {
            bool complete = true;
            foreach (var source in sources) if (!ready(source)) complete = false;
            return complete;
        }

        /// <summary>
        /// The radius must be 1 to 100 and not NaN. With radius 10, a squared distance of 100 is in
        /// range and 100.01 is not.
        /// </summary>
        internal static bool InRange(float squaredDistance, float radius)
        { return !float.IsNaN(radius) && radius >= 1f && radius <= 100f && squaredDistance >= 0f && squaredDistance <= radius * radius; }

        /// <summary>
        /// Floor keeps cells consistent below zero: 15.9 gives cell 0, 16 gives 1, and -0.5 gives
        /// -1.
        /// </summary>
        internal static int Cell(float coordinate) { return (int)Math.Floor(coordinate / 16f); }

        /// <summary>
        /// Merges needs with the same name and quality into new objects, leaving the input
        /// untouched: Wood 3 and Wood 2 become Wood 5. A negative amount throws, a zero amount is
        /// dropped before its name is checked, and an overflowing sum throws OverflowException.
        /// </summary>
        internal static List<Need> Combine(IEnumerable<Need> input)
        {
            var result = new List<Need>();
            foreach (var need in input)
            {
                if (need.Amount < 0) throw new ArgumentOutOfRangeException("input");
                if (need.Amount == 0) continue;
                if (string.IsNullOrEmpty(need.Name)) throw new ArgumentException("Missing material name");
                var found = result.Find(n => n.Name == need.Name && n.Quality == need.Quality);
                if (found == null) result.Add(new Need { Name = need.Name, Quality = need.Quality, Amount = need.Amount });
                else found.Amount = checked(found.Amount + need.Amount);
            }
            return result;
        }
    }

    /// <summary>
    /// Active up to one second after the last Touch; it starts inactive because until begins at
    /// negative infinity.
    /// </summary>
    internal sealed class ActivityWindow
    {
        private float until = float.NegativeInfinity;
        internal void Touch(float now) { until = now + 1f; }
        internal bool IsActive(float now) { return now <= until; }
    }

    /// <summary>
    /// A pending craft may resume for five seconds after it started: begun at 10, it expires at 15.
    /// </summary>
    internal sealed class CraftWait
    {
        private readonly float started;
        private bool finished;
        internal CraftWait(float now) { started = now; }
        internal bool Expired(float now) { return now - started >= 5f; }
        internal void Cancel() { finished = true; }
        /// <summary>
        /// Once finished, it never resumes again. A changed context or expiry ends it, inputs that
        /// are not ready keep it waiting, and the first successful check ends it with true.
        /// </summary>
        internal bool TryResume(float now, bool sameContext, bool allReady)
        {
            if (finished) return false;
            if (!sameContext || Expired(now)) { finished = true; return false; }
            if (!allReady) return false;
            finished = true;
            return true;
        }
    }

    /// <summary>
    /// Tracks per chest whether its open goes the native way or the assisted way, plus the open
    /// request in flight; the two sets are kept apart by BeginAssisted and UseNative.
    /// </summary>
    internal sealed class ChestAccessRoutes<T>
    {
        internal readonly Dictionary<T, OpenRequest> Requests = new Dictionary<T, OpenRequest>();
        private readonly HashSet<T> native = new HashSet<T>();
        private readonly HashSet<T> assisted = new HashSet<T>();

        internal bool WasAssisted(T chest) { return assisted.Contains(chest); }
        internal void BeginAssisted(T chest) { native.Remove(chest); assisted.Add(chest); }
        internal void CompleteManual(T chest) { native.Remove(chest); }
        internal bool IsNative(T chest) { return native.Contains(chest); }

        /// <summary>
        /// Drops any pending request and returns true only the first time a chest is switched to
        /// native.
        /// </summary>
        internal bool UseNative(T chest)
        {
            Requests.Remove(chest);
            return native.Add(chest);
        }

        internal void Remove(T chest)
        {
            Requests.Remove(chest);
            native.Remove(chest);
            assisted.Remove(chest);
        }

        internal void Clear()
        {
            Requests.Clear();
            native.Clear();
            assisted.Clear();
        }
    }

    internal sealed class OpenRequest
    {
        internal long Owner;
        internal float Started;
        internal bool Answered;
        internal bool Granted;
        internal float AnswerTime;
        private float ownedSince = float.NaN;

        /// <summary>
        /// Only the first answer from the recorded Owner is accepted; later or foreign answers
        /// return false.
        /// </summary>
        internal bool Accept(long sender, bool granted, float now)
        {
            if (Answered || sender != Owner) return false;
            Answered = true;
            Granted = granted;
            AnswerTime = now;
            return true;
        }

        /// <summary>
        /// The chest must stay owned for 0.25 seconds in a row: owned from 2.0, it becomes ready at
        /// 2.25. Losing ownership resets the timer, and after five seconds from Started it never
        /// becomes ready.
        /// </summary>
        internal bool Ready(bool owned, float now)
        {
            if (!owned) { ownedSince = float.NaN; return false; }
            if (float.IsNaN(ownedSince)) ownedSince = now;
            return !TimedOut(now) && now - ownedSince >= 0.25f;
        }

        internal bool TimedOut(float now) { return now - Started >= 5f; }
    }

    internal static class RecipeRows
    {
        /// <summary>
        /// Reflection into the GUI's nested recipe row type, resolved once.
        /// </summary>
        private static readonly Type Pair = typeof(InventoryGui).GetNestedType("RecipeDataPair", BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo Rows = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly PropertyInfo Recipe = AccessTools.Property(Pair, "Recipe");
        private static readonly PropertyInfo Item = AccessTools.Property(Pair, "ItemData");
        private static readonly PropertyInfo Element = AccessTools.Property(Pair, "InterfaceElement");
        private static readonly PropertyInfo Available = AccessTools.Property(Pair, "CanCraft");
        private static InventoryGui lastGui;
        private static Storage lastStorage;
        private static long lastRefreshes;
        private static float nextCheck;

        internal static void Refresh(InventoryGui gui, Player player, Storage storage)
        {
            // Skips the work when the GUI, the storage and its refresh count are unchanged and
            // less than half a second has passed.
            if (gui == lastGui && storage == lastStorage && storage.Refreshes == lastRefreshes && Time.unscaledTime < nextCheck) return;
            lastGui = gui; lastStorage = storage; lastRefreshes = storage.Refreshes; nextCheck = Time.unscaledTime + 0.5f;
            var rows = (System.Collections.IList)Rows.GetValue(gui);
            if (rows == null || rows.Count == 0) return;
            bool nocost = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
            var station = player.GetCurrentCraftingStation();
            bool upgrades = station != null && station.m_upgrader;
            object selectedRow = Selected.GetValue(gui);
            GameObject selected = (GameObject)Element.GetValue(selectedRow, null);
            for (int index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                var recipe = (Recipe)Recipe.GetValue(row, null);
                var item = (ItemDrop.ItemData)Item.GetValue(row, null);
                var element = (GameObject)Element.GetValue(row, null);
                if (recipe == null || element == null) continue;
                // An item already at its maximum quality is craftable only at an upgrading station
                // or with no-cost crafting; otherwise the redirected requirement check decides.
                bool canCraft = (item == null || item.m_quality < item.m_shared.m_maxQuality || upgrades || nocost) && (nocost || player.HaveRequirements(recipe, false, item == null ? 1 : item.m_quality + 1, 1));
                // Rows whose flag already matches are left alone, so only changed rows are written
                // back and recoloured.
                if (canCraft == (bool)Available.GetValue(row, null)) continue;
                // The row is a boxed value type; setting the property changes the box, and storing
                // it back replaces the list's entry.
                Available.SetValue(row, canCraft, null); rows[index] = row;
                // GUI tuples are value types. Write a selected replacement back too, or
                // Craft would still inspect the old snapshot despite the corrected row.
                if (element == selected) Selected.SetValue(gui, row);
                var title = element.transform.Find("name");
                var icon = element.transform.Find("icon");
                var label = title != null ? title.GetComponent<TMP_Text>() : null;
                var image = icon != null ? icon.GetComponent<Image>() : null;
                // Unavailable rows get a grey title and a fully transparent icon; available rows
                // are white.
                if (label != null) label.color = canCraft ? Color.white : new Color(0.66f, 0.66f, 0.66f, 1f);
                if (image != null) image.color = canCraft ? Color.white : new Color(1f, 0f, 1f, 0f);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class RecipeRowRefreshPatch
    { private static void Postfix(InventoryGui __instance, Player __0) { if (Plugin.Instance != null) Plugin.Instance.RefreshRecipeRows(__instance, __0); } }

    internal static class StationAccess
    {
        /// <summary>
        /// Ownership and ward failures tell the player why; a dead, teleporting or null player
        /// fails with no message.
        /// </summary>
        internal static bool Ready(Component station, Player player)
        {
            var view = station.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) { Plugin.Instance.Tell("Another peer controls this station, or it is still loading. Input kept in your inventory; retry when this client owns the station."); return false; }
            if (!PrivateArea.CheckAccess(station.transform.position, 0, false, true)) { Plugin.Instance.Tell("Station is ward-protected; nothing moved."); return false; }
            return player != null && !player.IsDead() && !player.IsTeleporting();
        }
    }

    [HarmonyPatch(typeof(CookingStation), "CookItem")]
    internal static class StationInputGuard
    {
        /// <summary>
        /// Runs first so faulted, remote and local input paths are decided before other prefixes on
        /// CookItem.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(CookingStation __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result, bool __runOriginal, out ReliableStationSafety.FoodAttempt __state)
        {
            __state = null;
            if (!__runOriginal) return false;
            var self = Plugin.Instance; var local = __0 as Player;
            if (Policy.SupportsCookingStation(__instance.name) && self != null && self.RefuseFaultedInput(local))
            { __result = false; return false; }
            if (self == null || !self.Active(local) || !self.Cooking.Value || !Policy.SupportsCookingStation(__instance.name)) return true;
            try
            {
                var view = __instance.GetComponent<ZNetView>();
                // A food station that another peer owns goes through RemoteFoodInput; the attempt
                // in __state is handed to the finalizer.
                if (Policy.IsFoodStation(__instance.name) && view != null && view.IsValid() && view.HasOwner() && !view.IsOwner())
                {
                    string failure; bool ready = ReliableStationSafety.RemoteFoodInput.Begin(__instance, local, __1, out __state, out failure);
                    // A failure message is shown even when Begin still lets the native call run.
                    if (failure != null) self.Tell(failure); if (!ready) __result = false; return ready;
                }
                return StationTransfer.Input(__instance, local, __1, ref __result);
            }
            catch (Exception exception) { self.Fault(exception); __result = false; return false; }
        }

        /// <summary>
        /// Finish runs on every exit, including exceptions and a null __state, so a started remote
        /// attempt is always closed.
        /// </summary>
        private static Exception Finalizer(Exception __exception, ReliableStationSafety.FoodAttempt __state) { ReliableStationSafety.RemoteFoodInput.Finish(__state); return __exception; }
    }
}
