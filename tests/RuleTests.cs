/*
 * Tests the rules the crafting and station code is built on, one behaviour per test. Most tests
 * call the pure rules directly with literal values and check their boundaries, their rollback
 * paths and their one-shot timing. The recipe, preparation and storage tests instead build a fresh
 * World and advance it with Frame so the plug-in can index nearby storage. They then read the
 * carried and stored counts to check the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ReliableCrafting;
using ReliableStationSafety;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// The rules that the jobs rest on, related cases grouped.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Three units along x from the player, who stays at the origin. This is inside the 30-unit
    /// range used by the storage test, where 31 is outside.
    /// </summary>
    private static readonly Vector3 Near = new(3f, 0f, 0f);

    [Fact]
    public void PolicyNamesStorageAndCookingStationsWithOrWithoutTheCloneSuffix()
    {
        // Names match with or without the "(Clone)" suffix that Unity adds to instantiated
        // objects. An unknown name or null gives Unsupported instead of throwing.
        Assert.Equal(StorageKind.Chest, Policy.StorageType("piece_chest_wood(Clone)"));
        Assert.Equal(StorageKind.Wardrobe, Policy.StorageType("piece_chest_warderobe"));
        Assert.Equal(StorageKind.Cart, Policy.StorageType("Cart(Clone)"));
        Assert.Equal(StorageKind.Boat, Policy.StorageType("VikingShip_Ashlands(Clone)"));
        Assert.Equal(StorageKind.Unsupported, Policy.StorageType("Raft"));
        Assert.Equal(StorageKind.Unsupported, Policy.StorageType(null));
        Assert.True(Policy.SupportsCookingStation("piece_oven(Clone)"));
        Assert.False(Policy.SupportsCookingStation("piece_cauldron"));
        // The second argument decides the plain cooking station's case, which is allowed only when
        // it is true. The foundry is accepted even with false.
        Assert.True(Policy.CanPullCookingInput("piece_FrostFoundry(Clone)", false));
        Assert.False(Policy.CanPullCookingInput("piece_cookingstation(Clone)", false));
        Assert.True(Policy.CanPullCookingInput("piece_cookingstation_iron", true));
        Assert.False(Policy.IsFoodStation("piece_FrostFoundry(Clone)"));
        Assert.True(Policy.IsFoodStation("piece_oven"));
    }

    [Fact]
    public void PolicyMeasuresRangeCellsAndStillness()
    {
        // The first argument is a squared distance compared with the square of the second. 100 ≤
        // 10² passes, while 100.01 does not.
        Assert.True(Policy.InRange(100f, 10f));
        Assert.False(Policy.InRange(100.01f, 10f));
        Assert.True(Policy.InRange(1f, 1f));
        // The range itself must lie between 1 and 100 inclusive. 0.99, 100.01 and NaN are refused
        // even at distance zero, and a negative first value is refused too.
        Assert.True(Policy.InRange(10000f, 100f));
        Assert.False(Policy.InRange(0f, float.NaN));
        Assert.False(Policy.InRange(0f, 0.99f));
        Assert.False(Policy.InRange(0f, 100.01f));
        Assert.False(Policy.InRange(-1f, 10f));
        // Cells round down rather than toward zero. 17 falls in cell 1, 15.9 in cell 0 and -0.1 in
        // cell -1, so values on the two sides of zero never share a cell.
        Assert.Equal(1, Policy.Cell(17f));
        Assert.Equal(0, Policy.Cell(15.9f));
        Assert.Equal(-1, Policy.Cell(-0.1f));
        // Both motion values must be at most 0.01, inclusive of 0.01.
        Assert.True(Policy.Stationary(0.01f, 0.01f));
        Assert.False(Policy.Stationary(0.011f, 0f));
        Assert.False(Policy.Stationary(0f, 0.011f));
        Assert.False(Policy.Stationary(-1f, 0f));
    }

    [Fact]
    public void CombineMergesNeedsByNameAndQualityDropsZeroAndRefusesNegativeOrOverflowingAmounts()
    {
        // The two A needs at quality -1 sum to 5, and the quality-2 A stays separate at 4. Both
        // zero entries are dropped, including the one with an empty name, so an empty name is
        // refused only when it carries an amount.
        var merged = Policy.Combine(new[] { Need("A", 2), Need("A", 3), Need("A", 4, 2), Need("B", 0), Need("", 0) });
        Assert.Equal(new[] { "A/-1:5", "A/2:4" }, merged.Select(need => need.Name + "/" + need.Quality + ":" + need.Amount));
        Assert.Throws<ArgumentOutOfRangeException>(() => Policy.Combine(new[] { Need("A", -1) }));
        Assert.Throws<ArgumentException>(() => Policy.Combine(new[] { Need("", 1) }));
        // Sums are checked, so int.MaxValue plus 1 throws instead of wrapping to a negative
        // amount.
        Assert.Throws<OverflowException>(() => Policy.Combine(new[] { Need("A", int.MaxValue), Need("A", 1) }));
    }

    /// <summary>
    /// An item with only a mutable count, which the batch reads and writes through the two
    /// delegates passed in Execute.
    /// </summary>
    private sealed class Box { internal int Count; }

    [Fact]
    public void TransferBatchChangesNothingForAnInvalidPlanAndRestoresEverythingWhenPublishingFails()
    {
        var stack = new Box { Count = 5 };
        var source = new List<Box> { stack };
        var destination = new List<Box>();
        // Each move draws the given amount from the single stack of 5 in source toward the empty
        // destination, with a fresh Box as its Copy.
        Move<Box> Move(int amount) => new() { Source = source, Destination = destination, Item = stack, Copy = new Box(), Amount = amount };
        void Execute(IList<Move<Box>> moves, Action<IList<Box>> publish) => TransferBatch.Execute(moves, box => box.Count, (box, count) => box.Count = count, publish);

        // Two moves of 3 from a stack of 5, and a move of nothing.
        Assert.Throws<InvalidOperationException>(() => Execute(new[] { Move(3), Move(3) }, list => { }));
        // A move of zero is refused just like an over-draw. After both refusals the stack and both
        // lists are unchanged.
        Assert.Throws<InvalidOperationException>(() => Execute(new[] { Move(0) }, list => { }));
        Assert.Equal(5, stack.Count);
        Assert.Empty(destination);

        // publish throws only for the destination list. The forward publish fails, and the
        // rollback's republish of the destination fails again, while the source republishes
        // normally.
        var failure = Assert.Throws<AggregateException>(() => Execute(new[] { Move(5) }, list => { if (list == destination) throw new IOException("publish"); }));
        // Even after both failures, the rollback restores the count and puts the stack back in
        // source.
        Assert.Equal(5, stack.Count);
        Assert.Equal(new[] { stack }, source);
        Assert.Empty(destination);
        // The original failure first, then the one from republishing during the rollback.
        Assert.Equal(2, failure.InnerExceptions.Count);
        Assert.IsType<IOException>(failure.InnerExceptions[0]);
    }

    [Fact]
    public void StationTransferPutsTheDebitBackUnlessTheStationTookIt()
    {
        // A two-by-one grid, so after each attempt the order of meat and other can be compared.
        var inventory = new Inventory(2, 1);
        var meat = new ItemDrop.ItemData { m_stack = 1 };
        var other = new ItemDrop.ItemData { m_stack = 1 };
        inventory.AddItem(meat);
        inventory.AddItem(other);
        // The station reports that it did not take the unit, so the debited unit goes back before
        // other with its stack of 1.
        var refused = Assert.Throws<InvalidOperationException>(() => StationTransfer.Move(inventory, meat, () => true, () => false, () => { }));
        Assert.Equal("Station did not accept its input.", refused.Message);
        Assert.Equal(new[] { meat, other }, inventory.GetAllItems());
        Assert.Equal(1, meat.m_stack);

        Assert.Throws<InvalidOperationException>(() => StationTransfer.Move(inventory, meat, () => false, () => false, () => { }));
        Assert.Equal(1, meat.m_stack);

        // A write that throws after the station took the unit leaves it consumed.
        bool taken = false;
        // The second callback becomes true inside the throwing third one. The IOException
        // propagates unwrapped, and meat stays removed because the station reports holding it.
        Assert.Throws<IOException>(() => StationTransfer.Move(inventory, meat, () => true, () => taken, () => { taken = true; throw new IOException(); }));
        Assert.Equal(new[] { other }, inventory.GetAllItems());
    }

    [Fact]
    public void CraftWaitResumesAtMostOnceAndEndsOnAContextChangeOrExpiry()
    {
        // The wait starts at 10, so it expires 5 seconds later, at 15.
        var wait = new CraftWait(10f);
        Assert.False(wait.TryResume(11f, true, false));
        Assert.True(wait.TryResume(12f, true, true));
        // A second success at the same time is refused, because a wait resumes at most once.
        Assert.False(wait.TryResume(12f, true, true));

        var changed = new CraftWait(10f);
        // A false middle flag ends the wait for good, and later calls with both flags true still
        // return false.
        Assert.False(changed.TryResume(11f, false, true));
        Assert.False(changed.TryResume(11f, true, true));

        var expired = new CraftWait(10f);
        Assert.False(expired.Expired(14.9f));
        Assert.True(expired.Expired(15f));
        Assert.False(expired.TryResume(15f, true, true));
    }

    [Fact]
    public void OpenRequestTakesTheOwnersFirstAnswerAndIsReadyOnceOwnershipHolds()
    {
        // Owner 2 is the only peer whose answer counts. Started at 10 puts the timeout at 15.
        var request = new OpenRequest { Owner = 2, Started = 10f };
        Assert.False(request.Accept(3, true, 10.1f));
        // The owner's first answer is taken even though it is a refusal. Granted therefore stays
        // false, and the grant at 10.3 is dropped.
        Assert.True(request.Accept(2, false, 10.2f));
        Assert.False(request.Accept(2, true, 10.3f));
        Assert.False(request.Granted);

        // Ready needs ownership held for 0.25 s. The clock starts at 11, so 11.2 is too early.
        Assert.False(request.Ready(true, 11f));
        Assert.False(request.Ready(true, 11.2f));
        // Losing ownership restarts the 0.25 s.
        Assert.False(request.Ready(false, 11.3f));
        Assert.False(request.Ready(true, 11.4f));
        // 11.65 is exactly 0.25 s after the restart at 11.4.
        Assert.True(request.Ready(true, 11.65f));
        Assert.False(request.TimedOut(14.9f));
        Assert.True(request.TimedOut(15f));
        // Once timed out, the request is never ready, even while ownership holds.
        Assert.False(request.Ready(true, 15f));
    }

    [Fact]
    public void ChestAccessRoutesKeepManualAndAssistedRequestsApart()
    {
        var routes = new ChestAccessRoutes<string>();
        routes.BeginAssisted("chest");
        routes.Requests["chest"] = new OpenRequest();
        // Only the first switch to native returns true, and it discards the pending request.
        Assert.True(routes.UseNative("chest"));
        Assert.False(routes.UseNative("chest"));
        Assert.Empty(routes.Requests);
        Assert.True(routes.IsNative("chest") && routes.WasAssisted("chest"));
        routes.CompleteManual("chest");
        Assert.False(routes.IsNative("chest"));
        routes.UseNative("chest");
        // Beginning an assisted open also clears the native mark. Only Remove forgets that the
        // chest was assisted.
        routes.BeginAssisted("chest");
        Assert.False(routes.IsNative("chest"));
        routes.Remove("chest");
        Assert.False(routes.WasAssisted("chest"));
    }

    [Fact]
    public void PendingFoodIsConfirmedOnlyByTheOwnerShowingTheInputInASlotEmptyAtTheSnapshot()
    {
        var pending = new GameObject("piece_cookingstation").AddComponent<PendingFood>();
        pending.Waiting = true;
        pending.Input = "meat";
        pending.Output = "cookedmeat";
        pending.Owner = 2;
        pending.Before = new[] { "meat", "" };
        // Each of these calls is ignored: peer 3 is not the owner, slot 5 is outside the snapshot,
        // and slot 0 was occupied in Before.
        pending.Observe(3, 1, "meat");
        pending.Observe(2, 5, "meat");
        pending.Observe(2, 0, "meat");
        Assert.Equal(-1, pending.AcceptedSlot);
        // Slot 1 was empty in Before and now shows the output, so it becomes the accepted slot
        // while waiting goes on.
        pending.Observe(2, 1, "cookedmeat");
        Assert.Equal(1, pending.AcceptedSlot);
        Assert.True(pending.Waiting);
        // Emptying the accepted slot ends the wait.
        pending.Observe(2, 1, "");
        Assert.False(pending.Waiting);

        pending.Waiting = true;
        var state = new ZDO();
        state.Set("slot0", "meat");
        // The slots are read from the state keys slot0, slot1 and so on. Slot 0 was occupied in
        // Before, so it confirms nothing.
        Assert.False(pending.Confirmed(state));
        state.Set("slot1", "cookedmeat");
        // The output in the formerly empty slot 1 confirms, and the call also clears Waiting.
        Assert.True(pending.Confirmed(state));
        Assert.False(pending.Waiting);
    }

    [Fact]
    public void NativeCapacityKnowsTheFoodStationsByPrefabName()
    {
        Assert.Equal(4, RemoteFoodInput.NativeCapacity("piece_oven(Clone)"));
        Assert.Equal(5, RemoteFoodInput.NativeCapacity("piece_cookingstation_iron"));
        Assert.Equal(2, RemoteFoodInput.NativeCapacity("piece_cookingstation"));
        Assert.Equal(0, RemoteFoodInput.NativeCapacity("piece_FrostFoundry"));
        Assert.Equal(0, RemoteFoodInput.NativeCapacity(null));
    }

    [Fact]
    public void HooksReplaceRedirectsExactlyOneCountAndRefusesAnyOtherLayout()
    {
        var count = AccessTools.Method(typeof(Inventory), "CountItems");
        var get = AccessTools.Method(typeof(Inventory), "GetItem");
        var call = new CodeInstruction(OpCodes.Callvirt, count);
        var target = new Label();
        call.labels.Add(target);
        // With the craft flag on, the single labelled CountItems call turns into two instructions.
        var result = Hooks.Replace(new[] { call, new CodeInstruction(OpCodes.Ret) }, true, false).ToList();
        // The craft flag is loaded before the redirected call, and a jump to the call lands on it.
        Assert.Equal(OpCodes.Ldarg_3, result[0].opcode);
        Assert.Equal(new[] { target }, result[0].labels);
        // The label moves off the call, so a branch to it still runs the loaded flag first and the
        // stack matches what UiCount consumes.
        Assert.Empty(result[1].labels);
        Assert.Equal((OpCodes.Call, "UiCount"), (result[1].opcode, ((MethodInfo)result[1].operand).Name));

        // No CountItems call and two of them are both refused, so the rewrite applies only to the
        // exact layout it expects.
        Assert.Throws<InvalidOperationException>(() => Hooks.Replace(new[] { new CodeInstruction(OpCodes.Ret) }, false, false));
        Assert.Throws<InvalidOperationException>(() => Hooks.Replace(new[] { new CodeInstruction(OpCodes.Callvirt, count), new CodeInstruction(OpCodes.Callvirt, count) }, false, false));
        Assert.Throws<InvalidOperationException>(() => Hooks.Replace(new[] { new CodeInstruction(OpCodes.Callvirt, count) }, false, true));
        // With the last flag set, a GetItem call must also be present, and both calls are then
        // redirected to methods on Hooks.
        Assert.Equal(2, Hooks.Replace(new[] { new CodeInstruction(OpCodes.Callvirt, count), new CodeInstruction(OpCodes.Callvirt, get) }, false, true)
            .Count(instruction => instruction.opcode == OpCodes.Call && ((MethodInfo)instruction.operand).DeclaringType == typeof(Hooks)));
    }

    [Fact]
    public void RecipeNeedsPriceTheNextQualityOfAnUpgradeAndTheFirstIngredientThatCanBeMet()
    {
        // The chest holds 10 wood in two stacks of 5, and the player carries no wood.
        var world = new World();
        var chest = World.Chest("piece_chest_wood", Near, World.Stack(world.Wood, 5), World.Stack(world.Wood, 5));
        var recipe = World.Recipe(world.Club, world.Wood, 10);
        recipe.m_resources[0].m_amountPerLevel = 3;
        var club = World.Stack(world.Club, 1);
        club.m_quality = 2;
        world.Player.GetInventory().AddItem(club);
        world.Frame(5);
        world.Gui.m_craftRecipe = recipe;
        world.Gui.m_craftUpgradeItem = club;
        world.Gui.DoCrafting(world.Player);
        // Quality 3 costs twice the per-level amount.
        Assert.Equal(3, club.m_quality);
        // The 6 wood for the upgrade came from the chest's 10, leaving 4.
        Assert.Equal(4, World.Count(chest.GetInventory(), world.Wood));
        // At quality 1 the base amount of 10 applies, and the last argument multiplies it: 10 × 3
        // = 30.
        Assert.Equal(30, world.Plugin.RecipeNeeds(world.Player, recipe, 1, 3).Single().Amount);
        recipe.m_resources[0].m_upgraderResource = true;
        // An upgrade-only resource costs nothing at quality 1, so the result is an empty list
        // rather than null.
        Assert.Empty(world.Plugin.RecipeNeeds(world.Player, recipe, 1, 1));

        var stone = World.Item("$item_stone", 50);
        world.Player.GetInventory().AddItem(World.Stack(stone, 2));
        // Only one ingredient is needed. 20 wood is more than the 4 left, so the 2 carried stone
        // are chosen, at quality 1.
        var either = new Recipe { m_requireOnlyOneIngredient = true, m_resources = new[] { World.Recipe(world.Club, world.Wood, 20).m_resources[0], World.Recipe(world.Club, stone, 2).m_resources[0] } };
        var need = world.Plugin.RecipeNeeds(world.Player, either, 1, 1).Single();
        Assert.Equal(("$item_stone", 1, 2), (need.Name, need.Quality, need.Amount));
        either.m_resources[1].m_amount = 3;
        // With 3 stone required, no ingredient can be met, and this is reported as null.
        Assert.Null(world.Plugin.RecipeNeeds(world.Player, either, 1, 1));
    }

    [Fact]
    public void PrepareSplitsTheShortfallIntoEmptySlotsByStackSize()
    {
        var world = new World();
        world.Player.GetInventory().AddItem(World.Stack(world.Wood, 1));
        var chest = World.Chest("piece_chest_wood", Near, World.Stack(world.Wood, 15));
        world.Frame(5);
        // The shortfall is 13 − 1 = 12 and wood stacks to 5. It arrives as new stacks of 5, 5 and
        // 2 in empty slots, and the carried stack of 1 is not topped up.
        Assert.True(world.Plugin.Prepare(world.Player, new List<Need> { Need("$item_wood", 13) }));
        var carried = world.Player.GetInventory().GetAllItems();
        Assert.Equal(new[] { 1, 5, 5, 2 }, carried.Select(item => item.m_stack));
        Assert.Equal(4, carried.Select(item => item.m_gridPos).Distinct().Count());
        // 15 − 12 = 3 wood stays in the chest.
        Assert.Equal(3, World.Count(chest.GetInventory(), world.Wood));
    }

    [Fact]
    public void StorageIsSkippedWhenPrivateBusyOutOfRangeMovingRemoteOrNotPlayerBuilt()
    {
        var world = new World();
        bool Allowed(Container chest) => world.Plugin.Storage.Allowed(chest, world.Player, 30f, false);
        Assert.True(Allowed(World.Chest("piece_chest_wood", Near)));
        var spoiled = new Action<Container>[]
        {
            chest => { chest.m_privacy = Container.PrivacySetting.Private; chest.GetComponent<Piece>().m_creator = 2; },
            chest => chest.m_inUse = true,
            chest => chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 1),
            chest => chest.transform.position = new Vector3(31f, 0f, 0f),
            chest => chest.GetComponent<Piece>().m_creator = 0,
        };
        foreach (var spoil in spoiled)
        {
            // Each case gets a fresh chest, so each spoil breaks one condition of the passing
            // baseline. The cases are another creator's private chest, local use, the network
            // in-use flag, distance 31 and creator 0.
            var chest = World.Chest("piece_chest_wood", Near);
            spoil(chest);
            Assert.False(Allowed(chest));
        }

        // A boat may bob; a cart must stand still, and vehicles must be local and public.
        var boat = World.Vehicle("Karve", Near);
        boat.m_rootObjectOverride.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0.5f, 0f);
        Assert.True(Allowed(boat));
        var cart = World.Vehicle("Cart", Near);
        cart.m_rootObjectOverride.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0.5f, 0f);
        // The boat and the cart have the same vertical speed of 0.5, yet only the boat is allowed.
        Assert.False(Allowed(cart));
        var remote = World.Vehicle("Cart", Near);
        remote.m_rootObjectOverride.GetZDO().SetOwner(2);
        Assert.False(Allowed(remote));
        var closed = World.Vehicle("Karve", Near);
        closed.m_privacy = Container.PrivacySetting.Private;
        Assert.False(Allowed(closed));
    }

    /// <summary>
    /// Quality defaults to -1, which Combine keeps as a group separate from explicit qualities.
    /// </summary>
    private static Need Need(string name, int amount, int quality = -1) => new() { Name = name, Amount = amount, Quality = quality };
}
