// Stand-in for the game's crafting menu: only the members that the plug-in calls, with plain behaviour:
// recipe rows, selection, the craft timer and the game's own craft.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class InventoryGui : MonoBehaviour
{
    private const float CraftDuration = 1f;

    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, GameObject interfaceElement, bool canCraft)
        { Recipe = recipe; ItemData = itemData; InterfaceElement = interfaceElement; CanCraft = canCraft; }
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; set; }
    }

    public static InventoryGui instance;
    private bool visible;
    public float m_craftTimer = -1f;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant, m_multiCraftAmount = 1, m_selectedVariant;
    public bool m_multiCrafting;
    public RecipeDataPair m_selectedRecipe;
    public List<RecipeDataPair> m_availableRecipes = new();
    public Button m_craftButton;

    public void Awake() { instance = this; m_craftButton = gameObject.AddComponent<Button>(); }
    public static bool IsVisible() => instance && instance.visible;
    public void Show() => visible = true;
    public void Hide() => visible = false;

    /// <summary>
    /// A row each, with children "name" and "icon"; CanCraft from HaveRequirements.
    /// </summary>
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        foreach (var recipe in recipes)
        {
            var element = new GameObject(recipe.name);
            new GameObject("name").AddComponent<TMP_Text>().transform.SetParent(element.transform);
            new GameObject("icon").AddComponent<Image>().transform.SetParent(element.transform);
            m_availableRecipes.Add(new RecipeDataPair(recipe, null, element, Player.m_localPlayer.HaveRequirements(recipe, false, 1, 1)));
        }
    }

    public void SetRecipe(int index) => m_selectedRecipe = m_availableRecipes[index];

    public void OnCraftPressed()
    {
        m_craftRecipe = m_selectedRecipe.Recipe; m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant; m_craftTimer = 0f;
    }

    public void OnCraftCancelPressed() => m_craftTimer = -1f;

    /// <summary>
    /// A running timer grows; past the craft time it stops and the craft is done.
    /// </summary>
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < CraftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    /// <summary>
    /// The game's own craft: with the requirements carried, takes them and adds the item or raises the
    /// upgrade's quality.
    /// </summary>
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe; var upgrade = m_craftUpgradeItem;
        int quality = upgrade == null ? 1 : upgrade.m_quality + 1, amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (recipe == null || !player.HaveRequirements(recipe, false, quality, amount)) return;
        var inventory = player.GetInventory();
        if (recipe.m_requireOnlyOneIngredient)
        {
            var item = player.GetFirstRequiredItem(inventory, recipe, quality, out int need);
            inventory.RemoveItem(item.m_shared.m_name, need * amount);
        }
        else foreach (var resource in recipe.m_resources) inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.GetAmount(quality) * amount);
        if (upgrade != null) { upgrade.m_quality = quality; return; }
        var crafted = recipe.m_item.m_itemData.Clone();
        crafted.m_stack = recipe.m_amount * amount;
        inventory.AddItem(crafted);
    }

    /// <summary>
    /// Whether the carried count covers the requirement; craft is the 4th argument.
    /// </summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality) =>
        player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true) >= req.GetAmount(quality);
}
