/*
 * Tests that drive the crafting-assistance plug-in only through the calls a player or the game
 * would make: crafting, opening chests, feeding cooking stations and smelters. Each test builds a
 * fresh World, acts through game methods such as OnCraftPressed, OnInteract, CookItem or
 * OnAddFuel, and then checks inventory counts, ZDO slots and fuel, the craft timer and the log
 * lines. Waiting() supplies the common start for the tests about a craft held on a chest that
 * another peer owns. Time moves only when a test raises Time.unscaledTime or runs frames, which is
 * how the waits and timeouts are reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ReliableCrafting;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// One test for each of the plug-in's jobs, through Plugin as the loader adds it and the game's methods as
/// the game calls them, each also with the harmless mistake its code checks for.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Three metres from the origin along x, well inside the 30 m RangeMeters default that the
    /// first test reads back.
    /// </summary>
    private static readonly Vector3 Near = new(3f, 0f, 0f);

    [Fact]
    public void LoadBindsSettingsAppliesThePatchesRebuildsOnANewWorldAndUnpatches()
    {
        // Building the World adds the plug-in, so the load line and the bound settings can be
        // checked at once.
        var world = new World();
        Assert.Contains("Reliable Crafting 1.0.0 loaded", world.Log);
        Assert.Equal(30f, world.Plugin.Config.Find<float>("General", "RangeMeters").Value);
        // The count of 19 covers every method patched under Plugin.Id, so adding or dropping a
        // patch means updating this number.
        Assert.Equal(19, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id)));
        // The chest is placed after the plug-in has loaded; the 7 wood only becomes visible once
        // NewScene causes a new storage object to be built.
        World.Chest("piece_chest_wood", Near, World.Stack(world.Wood, 7));
        var before = world.Plugin.Storage;
        World.NewScene();
        Assert.Equal(7, world.Available("$item_wood"));
        Assert.NotSame(before, world.Plugin.Storage);
        // Destroying the loader's GameObject must remove every patch registered under Plugin.Id.
        UnityEngine.Object.Destroy(world.Loader);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id));
    }

    [Fact]
    public void CraftMovesTheShortfallFromANearbyChestThenTheGameCraftsFromCarriedItems()
    {
        var world = new World();
        // Worked case: 4 wood carried plus 5 + 5 in the chest against a recipe of 10, so 6 have to
        // move from the chest.
        world.Player.GetInventory().AddItem(World.Stack(world.Wood, 4));
        var chest = World.Chest("piece_chest_wood", Near, World.Stack(world.Wood, 5), World.Stack(world.Wood, 5));
        world.PressCraft(World.Recipe(world.Club, world.Wood, 10));
        // After the craft the player holds 4 + 6 - 10 = 0 wood and the chest keeps 10 - 6 = 4,
        // which matches the asserts below.
        Assert.Equal(1, World.Count(world.Player.GetInventory(), world.Club));
        Assert.Equal(0, World.Count(world.Player.GetInventory(), world.Wood));
        Assert.Equal(4, World.Count(chest.GetInventory(), world.Wood));
        // Diagnostics is left at its default here, so no diagnostic lines should appear in the
        // log.
        Assert.DoesNotContain("[Craft diagnostic]", world.Log);
    }

    [Fact]
    public void CraftIsRefusedWithNothingMovedWhenStorageFallsShortOrThePlayerHasNoRoom()
    {
        var world = new World();
        // 0 carried plus 5 in the chest falls short of 10, so the craft is refused before anything
        // leaves the chest.
        var chest = World.Chest("piece_chest_wood", Near, World.Stack(world.Wood, 5));
        world.PressCraft(World.Recipe(world.Club, world.Wood, 10));
        Assert.Contains("Materials unavailable: chests may be busy, ward-protected or out of range. Nothing pulled.", world.Log);
        Assert.Equal(5, World.Count(chest.GetInventory(), world.Wood));

        world = new World();
        var stone = World.Item("$item_stone", 50);
        // AddItem fills one free cell per call and returns false once all 8 x 4 = 32 cells hold
        // stone, leaving no cell for the pulled wood.
        while (world.Player.GetInventory().AddItem(World.Stack(stone, 1))) { }
        chest = World.Chest("piece_chest_wood", Near, World.Stack(world.Wood, 5), World.Stack(world.Wood, 5));
        world.PressCraft(World.Recipe(world.Club, world.Wood, 10));
        Assert.Contains("Make room for crafting ingredients in your inventory. Nothing pulled.", world.Log);
        // The refusal must happen before any pull, so all 10 wood stay in the chest and no club is
        // made.
        Assert.Equal(10, World.Count(chest.GetInventory(), world.Wood));
        Assert.Equal(0, World.Count(world.Player.GetInventory(), world.Club));
    }

    [Fact]
    public void AvailabilityCountsNearbyStorageAndRecipeRowsFollowIt()
    {
        var world = new World();
        world.Player.GetInventory().AddItem(World.Stack(world.Wood, 4));
        // 4 carried plus 5 + 1 in the chest makes exactly the 10 the recipe needs.
        var chest = World.Chest("piece_chest_wood", Near, World.Stack(world.Wood, 5), World.Stack(world.Wood, 1));
        var recipe = World.Recipe(world.Club, world.Wood, 10);
        world.Frame(5);
        Assert.True(world.Player.HaveRequirements(recipe, false, 1, 1));
        // With craft true, SetupRequirement takes stored items into account; the next line shows
        // that with craft false only the 4 carried count.
        Assert.True(InventoryGui.SetupRequirement(null, recipe.m_resources[0], world.Player, true, 1));
        // Without craft the count stays the carried one.
        Assert.False(InventoryGui.SetupRequirement(null, recipe.m_resources[0], world.Player, false, 1));
        world.Gui.UpdateRecipeList(new List<Recipe> { recipe });
        world.Gui.SetRecipe(0);
        Assert.True(world.Gui.m_availableRecipes[0].CanCraft);

        // RemoveItem empties the 5-stack and then the 1-stack, leaving 4 carried and 0 stored,
        // which is short of 10.
        chest.GetInventory().RemoveItem("$item_wood", 6);
        world.Frame(6);
        // After the frames the list row and the selected copy must both show as uncraftable.
        var row = world.Gui.m_availableRecipes[0];
        Assert.False(row.CanCraft);
        Assert.False(world.Gui.m_selectedRecipe.CanCraft);
        // An uncraftable row is drawn with grey name text and a fully transparent icon.
        Assert.Equal(new Color(0.66f, 0.66f, 0.66f, 1f), row.InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().color);
        Assert.Equal(0f, row.InterfaceElement.transform.Find("icon").GetComponent<UnityEngine.UI.Image>().color.a);
    }

    [Fact]
    public void StorageSourcesFollowTheirSettingsAndSkipWardedOrDestroyedStorage()
    {
        var world = new World();
        // Worked total: wardrobe 1, cart 2, boat 4, and the two wood chests 8 and 16, so 31 with
        // every source turned on.
        World.Chest("piece_chest_warderobe", new Vector3(2f, 0f, 0f), World.Stack(world.Wood, 1));
        World.Vehicle("Cart", new Vector3(0f, 0f, 3f), World.Stack(world.Wood, 2));
        World.Vehicle("Karve", new Vector3(0f, 0f, 6f), World.Stack(world.Wood, 4));
        World.Chest("piece_chest_wood", new Vector3(-3f, 0f, 0f), World.Stack(world.Wood, 8));
        var chest = World.Chest("piece_chest_wood", new Vector3(0f, 0f, -3f), World.Stack(world.Wood, 16));
        World.NewScene();
        Assert.Equal(31, world.Available("$item_wood"));
        // Each switch turned off removes only its own source: 31 - 1 = 30, then - 2 = 28, then - 4
        // = 24.
        world.Plugin.Wardrobes.Value = false;
        Assert.Equal(30, world.Available("$item_wood"));
        world.Plugin.Carts.Value = false;
        Assert.Equal(28, world.Available("$item_wood"));
        world.Plugin.Boats.Value = false;
        Assert.Equal(24, world.Available("$item_wood"));
        // A ward of radius 1 at (-3, 0, 0) covers the 8-wood chest, leaving only the 16-wood chest
        // counted.
        var ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
        ward.transform.position = new Vector3(-3f, 0f, 0f);
        ward.m_radius = 1f;
        Assert.Equal(16, world.Available("$item_wood"));
        // Once the last counted chest is destroyed, it must drop out of availability rather than
        // keep its old count.
        UnityEngine.Object.Destroy(chest.gameObject);
        Assert.Equal(0, world.Available("$item_wood"));
    }

    [Fact]
    public void ARemoteOwnedChestIsAskedAndTheCraftResumesOnceAccessHolds()
    {
        // Waiting() has already pressed craft, so exactly one RequestOpen should have been sent to
        // the remote chest.
        var (world, chest) = Waiting();
        var view = chest.GetComponent<ZNetView>();
        Assert.Equal("RequestOpen", view.m_sent.Single().Method);
        Assert.Contains("Waiting for chest access; crafting will continue automatically.", world.Log);
        // A timer held at 0 means the game's craft is paused while the plug-in waits for chest
        // access.
        Assert.Equal(0f, world.Gui.m_craftTimer);
        // A click while waiting starts nothing.
        world.Gui.m_craftTimer = 0.5f;
        // The second click leaves the timer at 0.5, which shows that the press was ignored while
        // waiting.
        world.Gui.OnCraftPressed();
        Assert.Equal(0.5f, world.Gui.m_craftTimer);

        // The owner hands the chest over and replies.
        view.GetZDO().SetOwner(1);
        // Session id 1 is this client, so after SetOwner(1) the chest is local; the granted reply
        // goes to the plug-in, not the game, so the chest is not marked in use.
        chest.RPC_OpenResponse(2, true);
        Assert.False(chest.IsInUse());
        world.Frame(5);
        Assert.Equal(1, World.Count(world.Player.GetInventory(), world.Club));
        Assert.Equal(0, World.Count(chest.GetInventory(), world.Wood));
        // The resume line must appear on exactly one log line, so the waiting craft restarts only
        // once.
        Assert.Single(world.Log.Split('\n'), line => line.Contains("resuming original craft once"));
    }

    [Fact]
    public void AWaitingCraftIsCancelledByEachChangeOfItsContext()
    {
        // Each row pairs one context change with the reason that must appear in the cancel line;
        // SetRecipe(1) works because Waiting() lists two recipes.
        var cases = new (string Reason, Action<World, Container> Act)[]
        {
            ("player cancelled", (world, chest) => world.Gui.OnCraftCancelPressed()),
            ("menu closed", (world, chest) => world.Gui.Hide()),
            ("recipe, player or workstation changed", (world, chest) => world.Gui.SetRecipe(1)),
            ("recipe, player or workstation changed", (world, chest) => world.Player.transform.position = new Vector3(0f, 0f, 2.5f)),
            ("chest opened manually", (world, chest) => { chest.Interact(world.Player, false, false); chest.RPC_OpenResponse(2, true); }),
            ("access refused, expired or source unavailable", (world, chest) => chest.RPC_OpenResponse(2, false)),
            ("access refused, expired or source unavailable", (world, chest) => Time.unscaledTime += 5f),
        };
        foreach (var (reason, act) in cases)
        {
            // Every case starts from a fresh waiting craft, so no state carries over from the case
            // before.
            var (world, chest) = Waiting();
            act(world, chest);
            world.Frame();
            Assert.True(world.Log.Contains("Pending craft cancelled: " + reason), reason);
            // In every case the craft is fully cancelled and the chest keeps all 10 wood.
            Assert.Equal(-1f, world.Gui.m_craftTimer);
            Assert.Equal(10, World.Count(chest.GetInventory(), world.Wood));
            // Only the manual open's reply reaches the game, which opens the chest.
            Assert.Equal(reason == "chest opened manually", chest.IsInUse());
        }
    }

    [Fact]
    public void StationInputFromStorageMovesOneUnitThenTheGameInsertsIt()
    {
        var world = new World();
        // The chest holds 3 meat and 2 casts; each successful interaction should move exactly one
        // unit through the player and into slot 0.
        var meat = World.Item("$item_meat", 20);
        var cast = World.Item("$item_cast", 10);
        var chest = World.Chest("piece_chest_wood", Near, World.Stack(meat, 3), World.Stack(cast, 2));
        var grill = World.Station("piece_cookingstation", 1, (meat, World.Item("$item_cookedmeat", 20)));
        var foundry = World.Station("piece_FrostFoundry", 1, (cast, World.Item("$item_bar", 10)));
        world.Frame(5);
        // Food stays in storage unless FoodFromChests; casts always come.
        Assert.False(grill.OnInteract(world.Player));
        // A cast comes from storage even while FoodFromChests is off; the grill accepts meat only
        // after that setting is turned on.
        Assert.True(foundry.OnInteract(world.Player));
        world.Plugin.FoodFromChests.Value = true;
        Assert.True(grill.OnInteract(world.Player));
        Assert.Equal("meat", grill.m_nview.GetZDO().GetString("slot0", ""));
        Assert.Equal("cast", foundry.m_nview.GetZDO().GetString("slot0", ""));
        // One unit was taken from each stack (3 to 2 and 2 to 1), and the player is left holding
        // none of the moved items.
        Assert.Equal(2, World.Count(chest.GetInventory(), meat));
        Assert.Equal(1, World.Count(chest.GetInventory(), cast));
        Assert.Equal(0, World.Count(world.Player.GetInventory(), meat) + World.Count(world.Player.GetInventory(), cast));
    }

    [Fact]
    public void StationInputFromStorageIsRefusedForRemoteWardedFullUnlitOrAmbiguousStations()
    {
        // An empty message always passes Assert.Contains, so for the full-slot and unlit-fire rows
        // only the refusal and the untouched inventories are checked.
        var cases = new (string Message, Action<CookingStation> Setup)[]
        {
            ("Another peer controls this station", station => station.m_nview.GetZDO().SetOwner(2)),
            ("Station is ward-protected; nothing moved.", station => new GameObject("guard_stone").AddComponent<PrivateArea>()),
            ("", station => { station.m_nview.GetZDO().Set("slot0", "stone"); station.m_nview.GetZDO().Set("slot1", "stone"); }),
            ("", station => station.m_requireFire = true),
            ("Several casts are available. Carry the cast you want to use; nothing moved.", station => station.m_recordCrafter = true),
        };
        foreach (var (message, setup) in cases)
        {
            var world = new World();
            var (cast, mould) = (World.Item("$item_cast", 10), World.Item("$item_mould", 10));
            // The foundry converts both casts and moulds, so two kinds of cast are in storage,
            // which matters for the last row of the table.
            var chest = World.Chest("piece_chest_wood", Near, World.Stack(cast, 2), World.Stack(mould, 2));
            var foundry = World.Station("piece_FrostFoundry", 1, (cast, World.Item("$item_bar", 10)), (mould, World.Item("$item_ingot", 10)));
            setup(foundry);
            world.Frame(5);
            Assert.False(foundry.OnInteract(world.Player));
            Assert.Contains(message, world.Log);
            // A refusal must leave all 4 stored units in the chest and put nothing into the
            // player's inventory.
            Assert.Equal(4, chest.GetInventory().GetAllItems().Sum(item => item.m_stack));
            Assert.Empty(world.Player.GetInventory().GetAllItems());
        }
    }

    [Fact]
    public void FuelComesFromTheInventoryElseFromStorageUntilTheStationIsFull()
    {
        var world = new World();
        var coal = World.Item("$item_coal", 50);
        var chest = World.Chest("piece_chest_wood", Near, World.Stack(coal, 5), World.Stack(world.Wood, 5));
        var smelterObject = new GameObject("smelter");
        smelterObject.AddComponent<ZNetView>();
        var smelter = smelterObject.AddComponent<Smelter>();
        smelter.m_fuelItem = coal;
        smelter.m_maxFuel = 2;
        // The smelter holds at most 2 fuel; the single carried coal should be used before any coal
        // in the chest.
        world.Player.GetInventory().AddItem(World.Stack(coal, 1));
        world.Frame(5);
        Assert.True(smelter.OnAddFuel(null, world.Player, null));
        // The first fuel came from the inventory (carried 1 to 0), and the chest still has all 5.
        Assert.Equal((0, 5), (World.Count(world.Player.GetInventory(), coal), World.Count(chest.GetInventory(), coal)));
        Assert.True(smelter.OnAddFuel(null, world.Player, null));
        Assert.Equal(4, World.Count(chest.GetInventory(), coal));
        Assert.Equal(2f, smelter.GetFuel());
        // At 2 of 2 fuel the third attempt is refused, and the chest stays at 4.
        Assert.False(smelter.OnAddFuel(null, world.Player, null));
        Assert.Contains("Station fuel is full or unavailable; nothing consumed.", world.Log);
        Assert.Equal(4, World.Count(chest.GetInventory(), coal));
        // Another item goes to the game, which refuses it.
        world.Player.GetInventory().AddItem(World.Stack(world.Wood, 1));
        // Passing a wood item hands the call to the game's own fuelling, which refuses a non-fuel
        // item, so the wood is kept.
        Assert.False(smelter.OnAddFuel(null, world.Player, world.Player.GetInventory().GetItem("$item_wood", -1, true)));
        Assert.Equal(1, World.Count(world.Player.GetInventory(), world.Wood));

        var oven = World.Station("piece_oven", 1);
        oven.m_fuelItem = world.Wood;
        oven.m_maxFuel = 5;
        // With no wood carried, the oven's first fuel comes from the chest (5 to 4).
        world.Player.GetInventory().RemoveItem("$item_wood", 1);
        Assert.True(oven.OnAddFuelSwitch(null, world.Player, null));
        Assert.Equal(1f, oven.GetFuel());
        Assert.Equal(4, World.Count(chest.GetInventory(), world.Wood));
    }

    [Fact]
    public void CookItemOnALocalStationDebitsOneAndWritesTheSlotButNeverWithoutAFreeSlot()
    {
        var world = new World();
        var meat = World.Item("$item_meat", 20);
        world.Player.GetInventory().AddItem(World.Stack(meat, 3));
        var grill = World.Station("piece_cookingstation", 1, (meat, World.Item("$item_cookedmeat", 20)));
        // The same carried stack of 3 is passed each time, so its m_stack shows what CookItem
        // took.
        var carried = world.Player.GetInventory().GetAllItems()[0];
        Assert.True(grill.CookItem(world.Player, carried));
        Assert.True(grill.CookItem(world.Player, carried));
        // On a station this client owns, the two slots are written straight into the ZDO and no
        // RPC is sent.
        Assert.Equal(("meat", "meat"), (grill.m_nview.GetZDO().GetString("slot0", ""), grill.m_nview.GetZDO().GetString("slot1", "")));
        Assert.Empty(grill.m_nview.m_sent);
        // With both slots full the third insert is refused, so the stack keeps 3 - 2 = 1.
        Assert.False(grill.CookItem(world.Player, carried));
        Assert.Equal(1, carried.m_stack);
    }

    [Fact]
    public void CarriedFoodIntoARemoteStationWaitsForTheOwnersSlotAndRespectsItsCapacity()
    {
        var world = new World();
        var meat = World.Item("$item_meat", 20);
        world.Player.GetInventory().AddItem(World.Stack(meat, 5));
        var grill = World.Station("piece_cookingstation", 2, (meat, World.Item("$item_cookedmeat", 20)));
        var state = grill.m_nview.GetZDO();
        // The first insert into the remote grill is accepted and sends one RPC; meat goes from 5
        // to 4.
        Assert.True(grill.OnInteract(world.Player));
        Assert.False(grill.OnInteract(world.Player));
        Time.unscaledTime += 3.5f;
        // Even after 3.5 s a new insert stays refused until the previous unit shows up in a slot,
        // and no second RPC is sent.
        Assert.False(grill.OnInteract(world.Player));
        Assert.Contains("Waiting for the station's previous food input to appear.", world.Log);
        Assert.Equal(4, World.Count(world.Player.GetInventory(), meat));
        Assert.Single(grill.m_nview.m_sent);

        // Once the owner writes slot0, the next insert is accepted (4 to 3).
        state.Set("slot0", "meat");
        Assert.True(grill.OnInteract(world.Player));
        state.Set("slot1", "meat");
        Time.unscaledTime += 2f;
        // Two seconds after slot1 is filled, both confirmed slots are taken, so the insert is
        // refused with the full-slots message.
        Assert.False(grill.OnInteract(world.Player));
        Assert.Contains("The station's confirmed cooking slots are full.", world.Log);
        Assert.Equal(3, World.Count(world.Player.GetInventory(), meat));

        var oven = World.Station("piece_oven", 1);
        oven.m_slots = new Transform[4];
        // On a station this client owns, UpdateCooking records the slot count, 4 here, in a ZDO
        // int that remote peers read as the station's capacity.
        oven.UpdateCooking();
        Assert.Equal(4, oven.m_nview.GetZDO().GetInt("reliable_workstations_food_capacity", 0));
    }

    [Fact]
    public void AFaultPausesAssistanceCancelsTheWaitAndRefusesStationInputsWhileTheGameStillCrafts()
    {
        var (world, chest) = Waiting();
        var stone = World.Item("$item_stone", 50);
        // Stacks of int.MaxValue and 1 stone cannot be totalled in an int; this chest is what
        // drives the plug-in into its paused state during the frames.
        World.Chest("piece_chest_wood", new Vector3(0f, 0f, -3f), World.Stack(stone, int.MaxValue), World.Stack(stone, 1));
        world.Frame(6);
        Assert.Contains("paused until restart", world.Log);
        Assert.Contains("Pending craft cancelled: assistance fault", world.Log);
        Assert.Equal(-1f, world.Gui.m_craftTimer);

        var meat = World.Item("$item_meat", 20);
        world.Player.GetInventory().AddItem(World.Stack(meat, 1));
        var grill = World.Station("piece_cookingstation", 1, (meat, World.Item("$item_cookedmeat", 20)));
        Time.unscaledTime += 2f;
        // While paused, station inputs are refused and the carried meat is kept.
        Assert.False(grill.CookItem(world.Player, world.Player.GetInventory().GetAllItems()[0]));
        Assert.Contains("Station inputs paused after an error. No input consumed", world.Log);
        Assert.Equal(1, World.Count(world.Player.GetInventory(), meat));

        world.Player.GetInventory().AddItem(World.Stack(world.Wood, 10));
        // The game's own DoCrafting still runs on carried wood alone and leaves the chest's 10
        // wood in place.
        world.Gui.DoCrafting(world.Player);
        Assert.Equal(1, World.Count(world.Player.GetInventory(), world.Club));
        Assert.Equal(10, World.Count(chest.GetInventory(), world.Wood));
    }

    [Fact]
    public void DiagnosticsLogCraftPhasesSnapshotsChestAccessAndCounters()
    {
        var world = new World();
        world.Plugin.Diagnostics.Value = true;
        var chest = World.Chest("piece_chest_wood", Near, World.Stack(world.Wood, 10));
        // Giving the chest to owner 2 sends the craft down the access-request path, which produces
        // the chest access diagnostic line.
        chest.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        world.PressCraft(World.Recipe(world.Club, world.Wood, 10));
        Assert.Contains("phase=Craft click received; Recipe_club", world.Log);
        Assert.Contains("phase=DoCrafting entered", world.Log);
        Assert.Contains("phase=requirements; targetQuality=1; station=piece_workbench; inventoryEntries=0; grid=8x4; need=$item_wood/q-1:10/carried=0", world.Log);
        Assert.Contains("[Chest access] request sent; chest=piece_chest_wood", world.Log);
        Assert.Contains("refreshes=", world.Log);
    }

    [Fact]
    public void RequestChestAccessAnswersTrueForAUsableChestAndAsksARemoteOwner()
    {
        var world = new World();
        var chest = World.Chest("piece_chest_wood", Near);
        var remote = World.Chest("piece_chest_wood", new Vector3(0f, 0f, 3f));
        remote.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        world.Frame();
        // The chest 3 m away is within the 10 m range and owned here, so access is granted
        // straight away.
        Assert.True(Plugin.RequestChestAccess(chest, world.Player, 10f));
        Assert.False(Plugin.RequestChestAccess(remote, world.Player, 10f));
        Assert.Equal("RequestOpen", remote.GetComponent<ZNetView>().m_sent.Single().Method);
        // A range of 2 m is shorter than the 3 m distance to the chest, so the same chest is
        // refused.
        Assert.False(Plugin.RequestChestAccess(chest, world.Player, 2f));
    }

    /// <summary>
    /// A craft waiting on a remote-owned chest (owner 2) that holds its ten wood; two recipes are listed.
    /// </summary>
    private static (World, Container) Waiting()
    {
        var world = new World();
        var chest = World.Chest("piece_chest_wood", Near, World.Stack(world.Wood, 5), World.Stack(world.Wood, 5));
        // Owner 2 is a peer other than this client, so the craft has to wait for access.
        chest.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        // Two recipes are listed so that SetRecipe(1) can switch the selection to the second one.
        world.PressCraft(World.Recipe(world.Club, world.Wood, 10), World.Recipe(world.Club, world.Wood, 5));
        return (world, chest);
    }
}
