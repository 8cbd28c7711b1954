// Stand-in for the game's items, inventories, recipes and players: only the members that the plug-in calls,
// with plain behaviour, plus adding and removing items for the host and the game's own craft.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public sealed class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public Vector2i m_gridPos;
        public bool m_equipped, m_cheated;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public sealed class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1, m_maxQuality = 1;
    }
}

public record struct Vector2i(int x, int y);

/// <summary>
/// A width x height grid of item stacks.
/// </summary>
public sealed class Inventory
{
    private readonly int width, height;
    private readonly List<ItemDrop.ItemData> items = new();
    public Action m_onChanged;
    public Inventory(int width, int height) { this.width = width; this.height = height; }

    public List<ItemDrop.ItemData> GetAllItems() => items;
    public int GetWidth() => width;
    public int GetHeight() => height;
    public bool ContainsItem(ItemDrop.ItemData item) => items.Contains(item);
    public void Changed(bool arg0, bool arg1) => m_onChanged?.Invoke();

    /// <summary>
    /// Quality -1 matches any; with worldLevel only items at or above the world's level count.
    /// </summary>
    private IEnumerable<ItemDrop.ItemData> Matching(string name, int quality, bool worldLevel) =>
        items.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!worldLevel || i.m_worldLevel >= Game.m_worldLevel));
    public int CountItems(string name, int quality, bool worldLevel) => Matching(name, quality, worldLevel).Sum(i => i.m_stack);
    public ItemDrop.ItemData GetItem(string name, int quality, bool worldLevel) => Matching(name, quality, worldLevel).FirstOrDefault();

    /// <summary>
    /// Puts the stack into the first empty cell; false when the grid is full.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (!items.Any(i => i.m_gridPos == new Vector2i(x, y)))
                {
                    item.m_gridPos = new Vector2i(x, y); items.Add(item); Changed(false, false);
                    return true;
                }
        return false;
    }

    /// <summary>
    /// Takes the amount from the first stacks of that name; an emptied stack leaves the grid.
    /// </summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken; amount -= taken;
            if (item.m_stack == 0) items.Remove(item);
            if (amount == 0) break;
        }
        Changed(false, false);
    }
}

public sealed class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
    public bool m_requireOnlyOneIngredient;
}

public sealed class Piece : MonoBehaviour
{
    public long m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0;

    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel * (qualityLevel - 1);
    }
}

public class Humanoid : MonoBehaviour
{
    public Inventory m_inventory = new(8, 4);
    public Inventory GetInventory() => m_inventory;
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public CraftingStation m_currentStation;
    public bool m_dead, m_teleporting, m_noCostCheat;
    public long m_playerID = 1;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool NoCostCheat() => m_noCostCheat;
    public long GetPlayerID() => m_playerID;
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[Message] " + msg);
    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount) => HaveRequirementItems(piece, discover, qualityLevel, amount);

    /// <summary>
    /// Every resource is carried in its amount; for a recipe that needs only one ingredient, any one is
    /// enough. One CountItems call, which the plug-in redirects.
    /// </summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        foreach (var resource in piece.m_resources)
        {
            if (resource.m_resItem == null) continue;
            bool enough = m_inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name, -1, true) >= resource.GetAmount(qualityLevel) * amount;
            if (enough == piece.m_requireOnlyOneIngredient) return enough;
        }
        return !piece.m_requireOnlyOneIngredient;
    }

    /// <summary>
    /// For a one-ingredient recipe: the first resource carried in its amount, with that amount. One
    /// CountItems and one GetItem call, which the plug-in redirects.
    /// </summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount)
    {
        foreach (var resource in recipe.m_resources)
        {
            if (resource.m_resItem == null) continue;
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            amount = resource.GetAmount(qualityLevel);
            if (inventory.CountItems(name, -1, true) >= amount) return inventory.GetItem(name, -1, true);
        }
        amount = 0;
        return null;
    }
}
