// Plays the host: adds the plug-in as the loader does, builds a small world the way the game would, and
// crafts a recipe whose ingredient the player carries in part and a nearby chest holds the rest of.
using System;
using System.Collections.Generic;
using System.Linq;
using ReliableCrafting;
using UnityEngine;

var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
var scene = new GameObject("_ZNetScene");
scene.AddComponent<ZNetScene>();
scene.AddComponent<ZoneSystem>();
var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
gui.Show();

var player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
player.m_currentStation = new GameObject("piece_workbench").AddComponent<CraftingStation>();

// A wooden chest placed by the player, owned by this client, a few metres away.
var chestObject = new GameObject("piece_chest_wood");
chestObject.transform.position = new Vector3(3f, 0f, 2f);
chestObject.AddComponent<ZNetView>();
chestObject.AddComponent<Piece>().m_creator = player.GetPlayerID();
var chest = chestObject.AddComponent<Container>();

var wood = new GameObject("Wood").AddComponent<ItemDrop>();
wood.m_itemData.m_shared = new ItemDrop.SharedData { m_name = "$item_wood", m_maxStackSize = 50 };
var club = new GameObject("Club").AddComponent<ItemDrop>();
club.m_itemData.m_shared = new ItemDrop.SharedData { m_name = "$item_club" };
var recipe = new Recipe { name = "Recipe_Club", m_item = club, m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } } };
player.GetInventory().AddItem(Stack(wood, 4));
chest.GetInventory().AddItem(Stack(wood, 20));

Show("before");
Frame();
gui.UpdateRecipeList(new List<Recipe> { recipe });
gui.SetRecipe(0);
Console.WriteLine("Recipe_Club craftable: " + gui.m_selectedRecipe.CanCraft);
gui.OnCraftPressed();
while (gui.m_craftTimer >= 0f) Frame();
Show("after");
Console.WriteLine("Moved from the chest into the player's inventory: $item_wood x" + (20 - chest.GetInventory().CountItems("$item_wood", -1, true)));

void Frame()
{
    Time.unscaledTime += 0.1f;
    loader.SendMessage("Update");
    gui.UpdateRecipe(player, 0.1f);
}

void Show(string when)
{
    Console.WriteLine("Player " + when + ": " + Describe(player.GetInventory()));
    Console.WriteLine("Chest " + when + ": " + Describe(chest.GetInventory()));
}

static string Describe(Inventory inventory) => string.Join(", ", inventory.GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack));

static ItemDrop.ItemData Stack(ItemDrop drop, int amount)
{
    var item = drop.m_itemData.Clone();
    item.m_stack = amount;
    return item;
}
