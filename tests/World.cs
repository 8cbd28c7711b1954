using System;
using System.Collections.Generic;
using System.IO;
using ReliableCrafting;
using UnityEngine;
using Xunit;

// Tests share Harmony's patches, Plugin.Instance and the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Plays the host for one test: destroys the last test's objects, adds the plug-in as the loader does and
/// builds the scene, a visible crafting menu and the local player (id 1, this client's session) at a
/// station; the console (log lines and messages) is captured.
/// </summary>
internal sealed class World
{
    internal readonly GameObject Loader;
    internal readonly Plugin Plugin;
    internal readonly InventoryGui Gui;
    internal readonly Player Player;
    private readonly StringWriter output = new();
    internal readonly ItemDrop Wood, Club;

    internal World()
    {
        foreach (var component in UnityEngine.Object.FindObjectsByType<Component>(FindObjectsSortMode.None))
            UnityEngine.Object.Destroy(component.gameObject);
        Console.SetOut(output);
        ZDOMan.m_sessionID = 1;
        Loader = new GameObject("loader");
        Plugin = Loader.AddComponent<Plugin>();
        NewScene();
        Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        Gui.Show();
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        Player.m_currentStation = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        Wood = Item("$item_wood", 5);
        Club = Item("$item_club", 1);
    }

    internal string Log => output.ToString();

    /// <summary>
    /// A new world as the game loads one: the plug-in rebuilds its index on the next frame.
    /// </summary>
    internal static void NewScene()
    {
        var scene = new GameObject("_ZNetScene");
        scene.AddComponent<ZNetScene>();
        scene.AddComponent<ZoneSystem>();
    }

    internal void Frame(int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            Time.unscaledTime += 0.1f;
            Loader.SendMessage("Update");
            Gui.UpdateRecipe(Player, 0.1f);
        }
    }

    /// <summary>
    /// What the game's requirement check sees: carried plus nearby storage.
    /// </summary>
    internal int Available(string name)
    {
        Frame(5);
        return Hooks.Count(Player.GetInventory(), name, -1, true);
    }

    internal static ItemDrop Item(string name, int maxStack)
    {
        var drop = new GameObject(name.Substring(6)).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.SharedData { m_name = name, m_maxStackSize = maxStack, m_maxQuality = 4 };
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return drop;
    }

    internal static ItemDrop.ItemData Stack(ItemDrop drop, int amount)
    {
        var item = drop.m_itemData.Clone();
        item.m_stack = amount;
        return item;
    }

    internal static int Count(Inventory inventory, ItemDrop drop) => inventory.CountItems(drop.m_itemData.m_shared.m_name, -1, false);

    /// <summary>
    /// Storage placed by the player: a network view owned by this client, a piece, the container, and the items.
    /// </summary>
    internal static Container Chest(string name, Vector3 at, params ItemDrop.ItemData[] items)
    {
        var chestObject = new GameObject(name);
        chestObject.transform.position = at;
        chestObject.AddComponent<ZNetView>();
        chestObject.AddComponent<Piece>().m_creator = 1;
        var chest = chestObject.AddComponent<Container>();
        foreach (var item in items) chest.GetInventory().AddItem(item);
        return chest;
    }

    internal static Recipe Recipe(ItemDrop result, ItemDrop ingredient, int amount) =>
        new() { name = "Recipe_" + result.name, m_item = result, m_resources = new[] { new Piece.Requirement { m_resItem = ingredient, m_amount = amount } } };

    /// <summary>
    /// Lists the recipes, selects the first and presses craft, as the player does in the menu.
    /// </summary>
    internal void PressCraft(params Recipe[] recipes)
    {
        Frame();
        Gui.UpdateRecipeList(new List<Recipe>(recipes));
        Gui.SetRecipe(0);
        Gui.OnCraftPressed();
        Frame(11);
    }

    /// <summary>
    /// A cooking station (or oven, foundry) owned by owner, with two slots and a conversion each.
    /// </summary>
    internal static CookingStation Station(string name, long owner, params (ItemDrop from, ItemDrop to)[] conversions)
    {
        var stationObject = new GameObject(name);
        stationObject.AddComponent<ZNetView>().GetZDO().SetOwner(owner);
        var station = stationObject.AddComponent<CookingStation>();
        foreach (var (from, to) in conversions) station.m_conversion.Add(new CookingStation.ItemConversion { m_from = from, m_to = to });
        return station;
    }

    /// <summary>
    /// A cart or boat placed by the player, owned by this client, parked, with its storage below the root.
    /// </summary>
    internal static Container Vehicle(string name, Vector3 at, params ItemDrop.ItemData[] items)
    {
        var root = new GameObject(name);
        root.transform.position = at;
        var view = root.AddComponent<ZNetView>();
        root.AddComponent<Piece>().m_creator = 1;
        root.AddComponent<Rigidbody>();
        var wagon = name == "Cart" ? root.AddComponent<Vagon>() : null;
        if (wagon == null) root.AddComponent<Ship>();
        var storage = new GameObject("Container");
        storage.transform.SetParent(root.transform);
        storage.transform.position = at;
        var chest = storage.AddComponent<Container>();
        chest.m_rootObjectOverride = view;
        chest.m_wagon = wagon;
        foreach (var item in items) chest.GetInventory().AddItem(item);
        return chest;
    }
}
