/*
 * Lets Valheim crafting draw missing ingredients from nearby player storage, and lets a craft wait
 * for chest access and then run. Awake binds the settings, checks that the needed game members
 * exist and applies the Harmony patches. Update rebuilds the Storage cache when the scene changes,
 * advances any pending craft and refreshes nearby containers. Prepare plans and moves only the
 * missing amounts into free inventory slots as one batch. When the chosen chests are not ready but
 * can be waited on, Prepare records them, WaitForCraft snapshots the GUI's craft state, and
 * TickPending runs DoCrafting again once access is ready. An error sets a flag that stops
 * assistance until restart.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace ReliableCrafting
{
    /// <summary>
    /// Single plugin object holding the settings, the Storage cache and at most one pending craft;
    /// Harmony patches reach it through the static Instance.
    /// </summary>
    [BepInPlugin(Id, "Reliable Crafting", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony id, so UnpatchAll(Id) removes only
        /// the patches applied under this id.
        /// </summary>
        public const string Id = "au.quarazo.reliablecrafting";

        /// <summary>
        /// Set to -1 when a pending craft ends or resumes, and to 0 after each UpdateRecipe while a
        /// craft is waiting.
        /// </summary>
        private static readonly FieldInfo CraftTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
        /// <summary>
        /// Invoked with the player as its only argument to run the held craft again once chest
        /// access is ready.
        /// </summary>
        private static readonly MethodInfo FinishCraft = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
        /// <summary>
        /// Order matters: index 0 is read as the Recipe and index 1 as the upgrade ItemData by
        /// WaitForCraft, SameCraft and TickPending.
        /// </summary>
        private static readonly string[] CraftFields =
        {
            "m_craftRecipe", "m_craftUpgradeItem", "m_craftVariant", "m_multiCrafting", "m_multiCraftAmount", "m_selectedVariant"
        };
        /// <summary>
        /// Its value exposes Recipe and ItemData properties, which SameCraft compares against the
        /// snapshot.
        /// </summary>
        private static readonly FieldInfo SelectedRecipe = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        /// <summary>
        /// Snapshot of one held craft, taken so that TickPending can tell whether the player,
        /// station or selection has since changed.
        /// </summary>
        private sealed class PendingCraft
        {
            internal InventoryGui Gui;
            internal Player Player;
            internal CraftingStation Station;
            internal Vector3 Position;
            internal object[] Values;
            /// <summary>
            /// Kept apart from the item reference because the same ItemData object can change
            /// quality while the craft waits.
            /// </summary>
            internal int UpgradeQuality;
            internal List<Container> Sources;
            internal CraftWait Wait;
        }

        internal bool HasPendingCraft { get { return pendingCraft != null; } }

        /// <summary>
        /// Set by Prepare only when its chests are not ready but can be awaited, and cleared at the
        /// start of every Prepare; WaitForCraft does nothing while it is null.
        /// </summary>
        private List<Container> waitingSources;
        private PendingCraft pendingCraft;
        /// <summary>
        /// True only while TickPending reruns DoCrafting, so a resumed craft that would need to
        /// wait again is cancelled instead of queued a second time.
        /// </summary>
        private bool resumingCraft;
        internal bool AutomaticCraftContext;
        /// <summary>
        /// Throttle time and last logged state for CraftUiSnapshot, which together keep the
        /// diagnostic log from repeating itself.
        /// </summary>
        private float nextCraftSnapshot;
        private string lastCraftSnapshot;

        /// <summary>
        /// Reads the fields in CraftFields order. It looks each field up again on every call.
        /// </summary>
        private static object[] ReadCraft(InventoryGui gui)
        {
            object[] values = new object[CraftFields.Length];
            for (int i = 0; i < values.Length; i++)
                values[i] = AccessTools.Field(typeof(InventoryGui), CraftFields[i]).GetValue(gui);
            return values;
        }

        /// <summary>
        /// Does nothing unless Prepare left waiting sources and no craft is already held, so only
        /// one craft can wait at a time. The station and position are stored so that SameCraft can
        /// cancel the craft if the player walks off or switches station.
        /// </summary>
        internal void WaitForCraft(InventoryGui gui, Player local)
        {
            if (waitingSources == null || pendingCraft != null) return;
            if (resumingCraft)
            {
                Tell("Craft cancelled: required chest access changed. Please try again.");
                return;
            }
            object[] values = ReadCraft(gui);
            ItemDrop.ItemData upgrade = values[1] as ItemDrop.ItemData;
            pendingCraft = new PendingCraft
            {
                Gui = gui,
                Player = local,
                Station = local.GetCurrentCraftingStation(),
                Position = local.transform.position,
                Values = values,
                UpgradeQuality = upgrade == null ? 0 : upgrade.m_quality,
                Sources = waitingSources,
                Wait = new CraftWait(Time.unscaledTime)
            };
            Logger.LogInfo("[Craft] Waiting automatically for chest access; recipe=" + ((Recipe)values[0]).name);
        }

        /// <summary>
        /// Clears the field before cancelling the wait, so any call made during cancellation sees
        /// no pending craft. The craft timer is reset to -1 if the GUI still exists.
        /// </summary>
        internal void CancelPending(string reason)
        {
            PendingCraft cancelled = pendingCraft;
            if (cancelled == null) return;
            pendingCraft = null; cancelled.Wait.Cancel();
            if (cancelled.Gui != null) CraftTimer.SetValue(cancelled.Gui, -1f);
            Logger.LogInfo("[Craft] Pending craft cancelled: " + reason);
        }

        /// <summary>
        /// Checks in this order: plugin active for the same local player, same visible GUI
        /// instance, same station, within 2 m of the start point (sqrMagnitude 4 = 2²; a move of
        /// 1.5 m gives 2.25 and passes, 2.5 m gives 6.25 and fails), station still usable, same
        /// selection, every craft field equal, and an upgrade item of unchanged quality still
        /// carried.
        /// </summary>
        private bool SameCraft(PendingCraft pending)
        {
            if (!Active(pending.Player) || pending.Player != Player.m_localPlayer || pending.Gui == null || pending.Gui != InventoryGui.instance || !InventoryGui.IsVisible()) return false;
            if (pending.Player.GetCurrentCraftingStation() != pending.Station || (pending.Player.transform.position - pending.Position).sqrMagnitude > 4f) return false;
            // Catches a destroyed Unity station: the reference is still set, but Unity's
            // overloaded == reports it as null.
            if (!ReferenceEquals(pending.Station, null) && pending.Station == null)
                return false;
            if (pending.Station != null && (!pending.Station.InUseDistance(pending.Player) || !pending.Station.CheckUsable(pending.Player, false))) return false;
            object selected = SelectedRecipe.GetValue(pending.Gui);
            if (!Equals(AccessTools.Property(selected.GetType(), "Recipe").GetValue(selected, null), pending.Values[0]) ||
                !Equals(AccessTools.Property(selected.GetType(), "ItemData").GetValue(selected, null), pending.Values[1])) return false;
            object[] current = ReadCraft(pending.Gui); for (int i = 0; i < current.Length; i++) if (!Equals(current[i], pending.Values[i])) return false;
            ItemDrop.ItemData upgrade = current[1] as ItemDrop.ItemData;
            return upgrade == null || (upgrade.m_quality == pending.UpgradeQuality && pending.Player.GetInventory().ContainsItem(upgrade));
        }

        /// <summary>
        /// Runs from the UpdateRecipe prefix, so a stale craft is dropped before the GUI updates
        /// the recipe.
        /// </summary>
        internal void ValidatePending()
        {
            if (pendingCraft != null && !SameCraft(pendingCraft)) CancelPending("recipe, player or workstation changed");
        }

        /// <summary>
        /// Holds the timer at 0 for the GUI that owns the pending craft, so the timer does not
        /// advance while access is awaited.
        /// </summary>
        internal void KeepPendingProgress(InventoryGui gui)
        {
            if (pendingCraft != null && pendingCraft.Gui == gui) CraftTimer.SetValue(gui, 0f);
        }

        /// <summary>
        /// Runs every Update. Each failed check cancels the craft: changed state, sources no longer
        /// awaitable, timeout. A pending craft only resumes when TryResume agrees that the sources
        /// are ready.
        /// </summary>
        private void TickPending()
        {
            PendingCraft pending = pendingCraft; if (pending == null) return;
            if (!SameCraft(pending)) { CancelPending("recipe, player or workstation changed"); return; }
            if (!Storage.CanAwait(pending.Sources)) { CancelPending("access refused, expired or source unavailable"); Tell("Craft cancelled: chest access is unavailable. No ingredients were pulled for the waiting craft."); return; }
            if (pending.Wait.Expired(Time.unscaledTime)) { CancelPending("access timeout"); Tell("Craft cancelled: chest access timed out. Please try again."); return; }
            if (!pending.Wait.TryResume(Time.unscaledTime, true, Storage.AwaitReady(pending.Sources))) return;
            // The craft is cleared and the timer reset before DoCrafting runs, so the rerun does
            // not see its own pending entry.
            pendingCraft = null; CraftTimer.SetValue(pending.Gui, -1f);
            Logger.LogInfo("[Craft] Access ready; resuming original craft once; recipe=" + ((Recipe)pending.Values[0]).name);
            // The try/finally resets the flag even when DoCrafting throws; that exception then
            // reaches Update's catch and faults the plugin.
            resumingCraft = true;
            try { FinishCraft.Invoke(pending.Gui, new object[] { pending.Player }); }
            finally { resumingCraft = false; }
        }

        /// <summary>
        /// Logs only when diagnostics are on. The last non-null recipe name is kept so that later
        /// phases logged without a recipe still name it. Any exception is swallowed so that logging
        /// never faults the plugin.
        /// </summary>
        internal void CraftLog(string phase, Recipe recipe, Player local, List<Need> needs)
        {
            if (Diagnostics == null || !Diagnostics.Value) return;
            try
            {
                if (recipe != null) diagnosticRecipe = recipe.name;
                string message = "[Craft diagnostic] t=" + Time.unscaledTime.ToString("F2") + "; recipe=" + diagnosticRecipe + "; phase=" + phase;
                if (local != null)
                {
                    CraftingStation station = local.GetCurrentCraftingStation(); Inventory inventory = local.GetInventory();
                    message += "; station=" + (station == null ? "none" : station.name) + "; inventoryEntries=" + inventory.GetAllItems().Count +
                        "; grid=" + inventory.GetWidth() + "x" + inventory.GetHeight();
                    // For each need, the carried count is logged next to the required amount,
                    // which shows how much had to come from storage.
                    if (needs != null) foreach (Need need in needs)
                            message += "; need=" + need.Name + "/q" + need.Quality + ":" + need.Amount + "/carried=" + inventory.CountItems(need.Name, need.Quality, true);
                }
                Logger.LogInfo(message);
            }
            catch { }
        }

        /// <summary>
        /// Logs at most every 2 seconds unless clicked is true. For example, a log at t=10.0 sets
        /// the next allowed time to 12.0, so calls at t=11 are skipped.
        /// </summary>
        internal void CraftUiSnapshot(InventoryGui gui, bool clicked = false)
        {
            if (Diagnostics == null || !Diagnostics.Value || (!clicked && Time.unscaledTime < nextCraftSnapshot)) return;
            nextCraftSnapshot = Time.unscaledTime + 2f;
            try
            {
                object selected = SelectedRecipe.GetValue(gui); if (selected == null) return;
                Recipe recipe = AccessTools.Property(selected.GetType(), "Recipe").GetValue(selected, null) as Recipe;
                if (recipe == null) return;
                Button button = AccessTools.Field(typeof(InventoryGui), "m_craftButton").GetValue(gui) as Button;
                string state = recipe.name + "; buttonInteractable=" + (button != null && button.interactable) + "; pending=" + HasPendingCraft + "; native=" + NativeCraft + "; faulted=" + faulted;
                // An unchanged state is not logged again, but a click is always logged.
                if (!clicked && state == lastCraftSnapshot) return;
                lastCraftSnapshot = state;
                CraftLog((clicked ? "Craft click received; " : "UI ") + state, recipe, Player.m_localPlayer, null);
            }
            catch { }
        }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still refers to this object.
        /// </summary>
        internal static Plugin Instance;
        internal Storage Storage;
        internal ConfigEntry<float> Range;
        internal ConfigEntry<float> Refresh;
        internal ConfigEntry<float> Budget;
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<bool> Cooking;
        internal ConfigEntry<bool> FoodFromChests;
        internal ConfigEntry<bool> Diagnostics;
        internal ConfigEntry<bool> Wardrobes;
        internal ConfigEntry<bool> Carts;
        internal ConfigEntry<bool> Boats;
        private Harmony harmony;
        private Player player;
        private ZNetScene scene;
        /// <summary>
        /// faulted stops Update and most assistance until restart; staging blocks Prepare from
        /// starting while a transfer batch is running.
        /// </summary>
        private bool faulted, staging;
        /// <summary>
        /// When NativeCraft is set and RecipeListDepth is 0, Count and Example report only carried
        /// items; with a nonzero depth, container stock is still included.
        /// </summary>
        internal bool NativeCraft;
        internal int RecipeListDepth;
        private float nextMessage, nextDiagnostics;
        private bool rowRefreshFaulted;
        private string diagnosticRecipe = "none";

        /// <summary>
        /// Changing the range only invalidates the cache. The storage-type toggles also cancel a
        /// pending craft, since its awaited sources may no longer count. If the Storage members are
        /// missing or patching throws, Fault runs and any applied patches are removed.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Enabled = Config.Bind("General", "Enabled", true, "Enable nearby-container crafting assistance.");
            Range = Config.Bind("General", "RangeMeters", 30f, new ConfigDescription("3D range around the player. Loaded, permitted player-built storage only; measured at the container, including parked vehicle storage.", new AcceptableValueRange<float>(1f, 100f)));
            Wardrobes = Config.Bind("Storage", "UseWardrobes", true, "Use nearby player-built wardrobes as ingredient sources. Ward, privacy and busy-container checks still apply.");
            Carts = Config.Bind("Storage", "UseCarts", true, "Use nearby player-built cart storage while parked. The cart must already be owned by this client and closed; crafting never requests or forces vehicle ownership. Open and close it normally before retrying if needed.");
            Boats = Config.Bind("Storage", "UseBoats", true, "Use nearby player-built Karve, Longship and Drakkar storage while parked (normal vertical bobbing/rocking is allowed). The boat must already be owned by this client and its storage closed; crafting never requests or forces vehicle ownership. Rafts have no storage.");
            Cooking = Config.Bind("General", "CookingEnabled", true, "Supply manual cooking/fuel inputs, including Frost Foundry casts and Frigid Kiln ice. Assisted inputs and fuel require a locally owned station. Carried food in remote-owned ovens/racks uses native multiplayer input, paced by observed station progress. Cauldron recipes use normal crafting assistance.");
            FoodFromChests = Config.Bind("Cooking", "FoodFromChests", false, "Opt in to pulling food from nearby chests when interacting with cooking stations or ovens. Default false: only carried food can be inserted, so stored meat and ingredients are not selected for cooking. Does not disable chest fuel, Frost Foundry casts, or cauldron/workbench recipe crafting. Requires General.CookingEnabled.");
            Refresh = Config.Bind("Performance", "RefreshIntervalSeconds", 0.5f, new ConfigDescription("Recheck active nearby containers; local inventory changes invalidate their summaries immediately.", new AcceptableValueRange<float>(.1f, 5f)));
            Budget = Config.Bind("Performance", "RefreshBudgetMilliseconds", .5f, new ConfigDescription("Soft per-frame refresh budget. One container refresh cannot be split; large containers can exceed this.", new AcceptableValueRange<float>(.1f, 3f)));
            Diagnostics = Config.Bind("Diagnostics", "Enabled", false, "Log recipe/button state changes, craft requirements and outcomes, source refusals, chest requests/replies and 30-second counters. Displayed assistance messages are always logged.");
            Storage = new Storage(this);
            Range.SettingChanged += delegate { Storage.Invalidate(); };
            Wardrobes.SettingChanged += StorageSettingsChanged;
            Carts.SettingChanged += StorageSettingsChanged;
            Boats.SettingChanged += StorageSettingsChanged;
            try
            {
                // The plugin fails early instead of patching against a game whose load, access or
                // change members could not be found.
                if (Storage.Load == null || Storage.Access == null || Storage.Changed == null) throw new MissingMemberException("Required game API is missing.");
                harmony = new Harmony(Id);
                harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("Reliable Crafting 1.0.0 loaded. Food from chests=" + FoodFromChests.Value + "; wardrobes=" + Wardrobes.Value + "; carts=" + Carts.Value + "; boats=" + Boats.Value + "; assisted inputs, fuel and vehicle storage require local ownership; remote carried food follows native input with pending-input and capacity checks.");
            }
            catch (Exception ex) { Fault(ex); if (harmony != null) harmony.UnpatchAll(Id); }
        }

        private void StorageSettingsChanged(object sender, EventArgs args)
        {
            CancelPending("storage source setting changed");
            if (Storage != null) Storage.Invalidate();
        }

        internal bool Active(Player candidate)
        {
            return !faulted && Enabled.Value && candidate != null && candidate == Player.m_localPlayer && !candidate.IsDead();
        }

        /// <summary>
        /// Returns true, after telling the player, only when the plugin has faulted while cooking
        /// assistance is enabled for the local player.
        /// </summary>
        internal bool RefuseFaultedInput(Player candidate)
        {
            if (!faulted || !Enabled.Value || !Cooking.Value || candidate == null || candidate != Player.m_localPlayer) return false;
            Tell("Station inputs paused after an error. No input consumed; restart Valheim before using assisted stations.");
            return true;
        }

        /// <summary>
        /// A new ZNetScene instance means a new world, so the pending craft is dropped and Storage
        /// is rebuilt from every Container found in the scene. TickPending runs before the Active
        /// check, so a craft held by a dead or disabled player is still cancelled through
        /// SameCraft.
        /// </summary>
        private void Update()
        {
            if (faulted) return;
            try
            {
                if (scene != ZNetScene.instance)
                {
                    CancelPending("world changed");
                    Storage.Dispose();
                    Storage = new Storage(this);
                    scene = ZNetScene.instance;
                    if (scene != null)
                        foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                            Storage.Add(chest);
                }
                if (player != Player.m_localPlayer) { player = Player.m_localPlayer; Storage.Invalidate(); }
                TickPending();
                if (!Active(player)) return;
                if (InventoryGui.IsVisible()) Storage.Nearby(player, true);
                Storage.Tick(player);
                // Counters are written at most every 30 seconds when diagnostics are on.
                if (Diagnostics.Value && Time.unscaledTime >= nextDiagnostics) { nextDiagnostics = Time.unscaledTime + 30f; Logger.LogInfo("refreshes=" + Storage.Refreshes + " inventoryRebuilds=" + Storage.InventoryRebuilds + " accessRequests=" + Storage.Requests); }
            }
            catch (Exception ex) { Fault(ex); }
        }

        /// <summary>
        /// Adds nearby container stock only for the local player's own inventory. For example, 5
        /// carried plus 12 in chests gives 17. On overflow, the checked sum faults the plugin and
        /// the carried count is returned.
        /// </summary>
        internal int Count(Inventory inventory, string name, int quality, bool worldLevel)
        {
            int local = inventory.CountItems(name, quality, worldLevel); Player owner = Player.m_localPlayer;
            if (!Active(owner) || (NativeCraft && RecipeListDepth == 0) || inventory != owner.GetInventory()) return local;
            try { return checked(local + Storage.Count(owner, name, quality)); } catch (Exception ex) { Fault(ex); return local; }
        }

        /// <summary>
        /// A carried item is preferred; a container item is looked up only when none is carried.
        /// </summary>
        internal ItemDrop.ItemData Example(Inventory inventory, string name, int quality, bool equipped)
        {
            ItemDrop.ItemData local = inventory.GetItem(name, quality, equipped); Player owner = Player.m_localPlayer;
            if (local != null || (NativeCraft && RecipeListDepth == 0) || !Active(owner) || inventory != owner.GetInventory()) return local;
            try { return Storage.Example(owner, name, quality); } catch (Exception ex) { Fault(ex); return local; }
        }

        /// <summary>
        /// Builds the requirement list for one craft times multiplier. For example, 3 per craft
        /// with multiplier 4 gives 12. For single-ingredient recipes, it returns the first
        /// requirement and quality whose carried-plus-storage count covers the amount, or null if
        /// none does.
        /// </summary>
        internal List<Need> RecipeNeeds(Player local, Recipe recipe, int quality, int multiplier)
        {
            List<Need> needs = new List<Need>(); CraftingStation station = local.GetCurrentCraftingStation();
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                // With a station, requirements whose upgrader flag differs from the station's are
                // skipped; without one, upgrader-only requirements are skipped.
                if (requirement.m_resItem == null || (station != null ? requirement.m_upgraderResource != station.m_upgrader : requirement.m_upgraderResource)) continue;
                int amount = checked(requirement.GetAmount(quality) * multiplier); if (amount <= 0) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                if (recipe.m_requireOnlyOneIngredient)
                {
                    for (int candidate = 0; candidate <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; candidate++)
                        if (Count(local.GetInventory(), name, candidate, true) >= amount) { needs.Add(new Need { Name = name, Amount = amount, Quality = candidate }); return needs; }
                }
                else needs.Add(new Need { Name = name, Amount = amount });
            }
            return recipe.m_requireOnlyOneIngredient ? null : Policy.Combine(needs);
        }

        /// <summary>
        /// Item is the source stack, Copy is the clone to place in a free slot, and Amount is the
        /// count taken.
        /// </summary>
        private sealed class Transfer { internal Entry Source; internal ItemDrop.ItemData Item; internal ItemDrop.ItemData Copy; internal int Amount; }
        /// <summary>
        /// Works in phases and moves nothing unless every phase passes. It finds what is missing
        /// from carried stock, reserves it from allowed nearby stacks, confirms every chosen chest
        /// is ready, maps the items to free slots, checks access and stock again, and then runs one
        /// batch. For example, needing 10 wood while carrying 4 leaves a shortage of 6.
        /// </summary>
        internal bool Prepare(Player local, List<Need> needs)
        {
            waitingSources = null;
            if (needs == null) { Tell("Required ingredients are unavailable."); return false; }
            if (staging) { Tell("An inventory transfer is already in progress."); return false; }
            List<Need> missing = new List<Need>();
            foreach (Need need in Policy.Combine(needs))
            {
                int shortage = Math.Max(0, need.Amount - local.GetInventory().CountItems(need.Name, need.Quality, true));
                if (shortage > 0) missing.Add(new Need { Name = need.Name, Amount = shortage, Quality = need.Quality });
            }
            if (missing.Count == 0) return true;
            List<Transfer> extracted = new List<Transfer>(); Dictionary<ItemDrop.ItemData, int> reserved = new Dictionary<ItemDrop.ItemData, int>();
            List<Entry> sources = Storage.Nearby(local, true);
            foreach (Entry source in sources) Storage.Refresh(source, local);
            foreach (Need need in missing)
            {
                int remaining = need.Amount;
                foreach (Entry source in sources)
                {
                    if (!Storage.Allowed(source.Chest, local, Range.Value, false)) continue;
                    foreach (ItemDrop.ItemData item in source.Inventory.GetAllItems())
                    {
                        // Skips empty stacks, stacks below the current world level, and stacks of
                        // the wrong quality when a quality is set.
                        if (item.m_stack <= 0 || item.m_shared.m_name != need.Name || item.m_worldLevel < Game.m_worldLevel || (need.Quality >= 0 && item.m_quality != need.Quality)) continue;
                        // Tracks how much of each stack earlier needs already took. For example, a
                        // stack of 20 with 15 reserved gives at most 5 to a need with 8 remaining.
                        reserved.TryGetValue(item, out int used); int amount = Math.Min(remaining, Math.Max(0, item.m_stack - used));
                        if (amount <= 0) continue;
                        extracted.Add(new Transfer { Source = source, Item = item, Amount = amount }); reserved[item] = checked(used + amount);
                        if ((remaining -= amount) == 0) break;
                    }
                    if (remaining == 0) break;
                }
                // A single unmet need aborts the whole plan before anything moves.
                if (remaining > 0) { Tell("Materials unavailable: chests may be busy, ward-protected or out of range. Nothing pulled."); return false; }
            }
            HashSet<Container> checkedChests = new HashSet<Container>(); List<Container> waitingChests = new List<Container>();
            foreach (Transfer transfer in extracted) if (checkedChests.Add(transfer.Source.Chest)) waitingChests.Add(transfer.Source.Chest);
            // Returns false when any chest is not ready. Waiting sources are recorded only when
            // all of them can be awaited.
            if (!Policy.AllReady(waitingChests, chest => Storage.Ready(chest, local, Range.Value))) { if (Storage.CanAwait(waitingChests)) waitingSources = waitingChests; return false; }

            Inventory destination = local.GetInventory();
            List<Vector2i> slots = new List<Vector2i>(); HashSet<Vector2i> occupied = new HashSet<Vector2i>();
            foreach (ItemDrop.ItemData item in destination.GetAllItems()) occupied.Add(item.m_gridPos);
            // Collects the empty grid cells in row-major order.
            for (int y = 0; y < destination.GetHeight(); y++) for (int x = 0; x < destination.GetWidth(); x++) { Vector2i pos = new Vector2i(x, y); if (!occupied.Contains(pos)) slots.Add(pos); }
            int slot = 0; List<Transfer> targeted = new List<Transfer>();
            foreach (Transfer transfer in extracted)
            {
                int left = transfer.Amount;
                while (left > 0)
                {
                    if (slot == slots.Count) { Tell("Make room for crafting ingredients in your inventory. Nothing pulled."); return false; }
                    // Each copy is capped at the item's max stack size, with a minimum of 1. For
                    // example, 130 items with a max stack of 50 fill three slots with 50, 50 and
                    // 30.
                    int amount = Math.Min(left, Math.Max(1, transfer.Item.m_shared.m_maxStackSize)); ItemDrop.ItemData copy = transfer.Item.Clone(); copy.m_stack = amount; copy.m_gridPos = slots[slot++]; copy.m_equipped = false;
                    targeted.Add(new Transfer { Source = transfer.Source, Item = transfer.Item, Copy = copy, Amount = amount }); left -= amount;
                }
            }
            // Maps each item list back to its Inventory, so the change callback can notify the
            // right owner after the batch.
            Dictionary<IList<ItemDrop.ItemData>, Inventory> inventories = new Dictionary<IList<ItemDrop.ItemData>, Inventory> { { destination.GetAllItems(), destination } };
            foreach (Transfer transfer in extracted)
            {
                // Access and stock are checked again just before moving, since they can change
                // after planning.
                if (!Storage.Allowed(transfer.Source.Chest, local, Range.Value, true) || !transfer.Source.Inventory.ContainsItem(transfer.Item) || transfer.Item.m_stack < transfer.Amount)
                { Tell("Chest access or stock changed. Nothing pulled; retry."); return false; }
                inventories[transfer.Source.Inventory.GetAllItems()] = transfer.Source.Inventory;
            }
            List<Move<ItemDrop.ItemData>> moves = new List<Move<ItemDrop.ItemData>>(); foreach (Transfer transfer in targeted) moves.Add(new Move<ItemDrop.ItemData> { Source = transfer.Source.Inventory.GetAllItems(), Destination = destination.GetAllItems(), Item = transfer.Item, Copy = transfer.Copy, Amount = transfer.Amount });
            staging = true;
            try
            {
                // Moves all planned copies in one batch and calls each affected inventory's change
                // member with false, false.
                TransferBatch.Execute(moves, i => i.m_stack, (i, n) => i.m_stack = n, list => Storage.Changed.Invoke(inventories[list], new object[] { false, false }));
                return true;
            }
            finally
            {
                // Runs on success and on exceptions: it releases staging, invalidates the cache
                // and refreshes each touched source once.
                staging = false; Storage.Invalidate(); HashSet<Entry> updated = new HashSet<Entry>(); foreach (Transfer transfer in targeted) if (updated.Add(transfer.Source)) Storage.Refresh(transfer.Source, local);
            }
        }

        /// <summary>
        /// Public static entry point. It returns false when no plugin exists or the player is
        /// inactive, and it faults the plugin on any exception.
        /// </summary>
        public static bool RequestChestAccess(Container chest, Player local, float radius)
        {
            Plugin plugin = Instance;
            if (plugin == null || !plugin.Active(local)) return false;
            try { return plugin.Storage.Ready(chest, local, radius); } catch (Exception ex) { plugin.Fault(ex); return false; }
        }

        internal void Tell(string message)
        {
            // Messages within 1.5 seconds of the last one are dropped rather than queued.
            if (Player.m_localPlayer == null || Time.unscaledTime < nextMessage) return; nextMessage = Time.unscaledTime + 1.5f;
            Logger.LogInfo("[Assistance] " + message);
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Reliable Crafting: " + message);
        }

        /// <summary>
        /// Logs only when diagnostics are on. Destroyed chests, invalid views and non-owned ZDOs
        /// appear as placeholder values.
        /// </summary>
        internal void AccessLog(string action, Container chest, long sender)
        {
            if (!Diagnostics.Value) return;
            ZNetView view = Storage.View(chest); ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
            Logger.LogInfo("[Chest access] " + action + "; chest=" + (chest == null ? "destroyed" : chest.name) + "; id=" + (zdo == null ? "invalid" : zdo.m_uid.ToString()) + "; peer=" + sender + "; owner=" + (zdo == null ? 0L : zdo.GetOwner()) + "; localOwner=" + (view != null && view.IsValid() && view.IsOwner()));
        }

        /// <summary>
        /// Nothing here clears faulted, so only a restart resumes assistance; Update returns at
        /// once while it is set.
        /// </summary>
        internal void Fault(Exception ex)
        {
            faulted = true; CancelPending("assistance fault"); Logger.LogError("Chest assistance and guarded station inputs paused until restart; ordinary recipe crafting and unrelated inventory actions remain available. " + ex);
        }

        private void OnDestroy()
        {
            // Cancels any pending craft and removes this plugin's patches before the cache is
            // disposed.
            CancelPending("plugin unloaded"); if (harmony != null) harmony.UnpatchAll(Id);
            if (Storage != null) Storage.Dispose();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// A UI error here disables only row refreshing through its own flag, leaving the rest of
        /// the plugin running.
        /// </summary>
        internal void RefreshRecipeRows(InventoryGui gui, Player local)
        {
            if (rowRefreshFaulted || NativeCraft || !Active(local)) return;
            try { RecipeRows.Refresh(gui, local, Storage); }
            catch (Exception ex) { rowRefreshFaulted = true; Logger.LogWarning("Live recipe-row display updates paused after a UI error. Native recipe selection and crafting remain available. " + ex); }
        }

    }

    /// <summary>
    /// Wraps UpdateRecipe: before it, the pending craft is validated; after it, its timer is held
    /// and the UI state is snapshotted.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class PendingProgressPatch
    {
        private static void Prefix()
        {
            if (Plugin.Instance != null) Plugin.Instance.ValidatePending();
        }

        private static void Postfix(InventoryGui __instance)
        {
            if (Plugin.Instance == null) return;
            Plugin.Instance.KeepPendingProgress(__instance); Plugin.Instance.CraftUiSnapshot(__instance);
        }
    }
}
