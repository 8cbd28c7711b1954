// Stand-in for the game's crafting, cooking and smelting stations: only the members that the plug-in
// calls, with plain behaviour. Slot i is the ZDO string "slot"+i, fuel the ZDO float "fuel".
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;
    public bool InUseDistance(Humanoid human) => (transform.position - human.transform.position).sqrMagnitude <= 100f;
    public bool CheckUsable(Player player, bool showMessage) => true;
}

public sealed class CookingStation : MonoBehaviour
{
    public sealed class ItemConversion { public ItemDrop m_from, m_to; }
    public sealed class ItemMessage { public ItemDrop m_item; }

    public ZNetView m_nview;
    public Transform[] m_slots = new Transform[2];
    public List<ItemConversion> m_conversion = new();
    public List<ItemMessage> m_incompatibleItems = new();
    public bool m_requireFire, m_recordCrafter;
    public ItemDrop m_fuelItem;
    public int m_maxFuel;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    private string Slot(int index) => m_nview.GetZDO().GetString("slot" + index, "");
    private ItemConversion Done(int index) => m_conversion.FirstOrDefault(c => c.m_to.name == Slot(index));

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++) if (Slot(i) == "") return i;
        return -1;
    }

    public bool HaveDoneItem() => Enumerable.Range(0, m_slots.Length).Any(i => Done(i) != null);
    public bool IsFireLit() => GetFuel() > 0f;
    public bool IsItemAllowed(ItemDrop.ItemData item) => m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public ItemDrop.ItemData FindCookableItem(Inventory inventory) =>
        m_conversion.Select(c => inventory.GetItem(c.m_from.m_itemData.m_shared.m_name, -1, true)).FirstOrDefault(i => i != null);
    public float GetFuel() => m_nview.GetZDO().GetFloat("fuel", 0f);

    public void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        int slot = GetFreeSlot();
        if (m_nview.IsOwner() && slot >= 0) m_nview.GetZDO().Set("slot" + slot, itemName);
    }

    public void RPC_AddFuel(long sender) { if (m_nview.IsOwner()) m_nview.GetZDO().Set("fuel", GetFuel() + 1f); }

    /// <summary>
    /// The game only redraws the slot here.
    /// </summary>
    public void RPC_SetSlotVisual(long sender, int slot, string itemName) { }

    /// <summary>
    /// Owner only: each slot's input becomes its output.
    /// </summary>
    public void UpdateCooking()
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            var conversion = m_conversion.FirstOrDefault(c => c.m_from.name == Slot(i));
            if (conversion != null) m_nview.GetZDO().Set("slot" + i, conversion.m_to.name);
        }
    }

    /// <summary>
    /// A done item is taken out, else the carried cookable item goes to CookItem.
    /// </summary>
    public bool OnInteract(Humanoid user)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            var done = Done(i);
            if (done == null) continue;
            m_nview.GetZDO().Set("slot" + i, "");
            return user.GetInventory().AddItem(done.m_to.m_itemData.Clone());
        }
        var item = FindCookableItem(user.GetInventory());
        return item != null && CookItem(user, item);
    }

    /// <summary>
    /// The game's own insert: takes one from the user and sends it to the owner.
    /// </summary>
    public bool CookItem(Humanoid user, ItemDrop.ItemData item)
    {
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item) => FuelInput.Add(m_nview, m_fuelItem, m_maxFuel, GetFuel(), user, item);
}

public sealed class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
    private ZNetView View => GetComponent<ZNetView>();

    public float GetFuel() => View.GetZDO().GetFloat("fuel", 0f);
    public void RPC_AddFuel(long sender) { if (View.IsOwner()) View.GetZDO().Set("fuel", GetFuel() + 1f); }
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item) => FuelInput.Add(View, m_fuelItem, m_maxFuel, GetFuel(), user, item);
}

internal static class FuelInput
{
    /// <summary>
    /// The game's own fuelling: refuses another item or a full station, else takes one fuel from the user
    /// and sends RPC_AddFuel.
    /// </summary>
    internal static bool Add(ZNetView view, ItemDrop fuel, int maxFuel, float current, Humanoid user, ItemDrop.ItemData item)
    {
        string name = fuel.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != name || current >= maxFuel || user.GetInventory().CountItems(name, -1, true) == 0) return false;
        user.GetInventory().RemoveItem(name, 1);
        view.InvokeRPC("RPC_AddFuel");
        return true;
    }
}
