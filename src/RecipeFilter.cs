using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DalriTia
{
    // Filter-as-you-type over the recipe list: a box takes the top of the
    // list's area, which shrinks by as much.
    // The refresh is the game's own, so what comes back is exactly what the
    // list shows in any other state.
    // Clearing happens on hiding and on reopening.
    internal static class RecipeFilter
    {
        internal static bool Enabled = true;
        // How much room the filter row takes; the list area shrinks by the same.
        internal static float Height = 30f;

        private static TMP_InputField box;
        private static InventoryGui built;
        private static bool complained;
        private static string text = "";
        private static readonly Action<InventoryGui, bool> Redraw =
            AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
                AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));

        /// <summary>
        /// True while the filter box has focus; other input checks read this to stand aside.
        /// </summary>
        internal static bool Typing
        {
            get { return box != null && box.isFocused; }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        [HarmonyPostfix]
        private static void Build(InventoryGui __instance)
        {
            try
            {
                if (!Enabled || __instance == null) return;
                // The box is made once; on later openings it is only cleared.
                // Rebuilding it every time would leave a clone behind each
                // Hide→Show.
                if (built == __instance && box != null)
                {
                    Reset();
                    return;
                }
                // The box goes into the list area's grandparent, beside the panel, so the list's
                // own layout does not move it.
                RectTransform area = __instance.m_recipeListRoot;
                RectTransform panel = area != null ? area.parent as RectTransform : null;
                TMP_InputField prototype = TextInput.instance != null
                    ? TextInput.instance.GetComponentInChildren<TMP_InputField>(true)
                    : null;
                if (panel == null || panel.parent == null || prototype == null)
                {
                    if (!complained)
                    {
                        complained = true;
                        Debug.LogWarning("[QOL TORDETOR] [RecipeFilter] campo de filtro não montado: lista="
                            + (area != null) + " área=" + (panel != null) + " modelo=" + (prototype != null));
                    }
                    return;
                }
                // A copy of the game's text input dialog field, so it looks
                // like the game's own
                box = UnityEngine.Object.Instantiate(prototype, panel.parent);
                box.name = "DalriTiaRecipeFilter";
                box.gameObject.SetActive(true);
                // A fresh event drops listeners copied from the prototype, which belong to the
                // text dialog.
                box.onValueChanged = new TMP_InputField.OnChangeEvent();
                box.onValueChanged.AddListener(OnTyped);
                box.text = "";
                box.characterLimit = 32;
                if (box.placeholder is TMP_Text prompt) prompt.text = "Filter";

                RectTransform rect = box.GetComponent<RectTransform>();
                rect.anchorMin = panel.anchorMin;
                rect.anchorMax = panel.anchorMax;
                rect.pivot = panel.pivot;
                // The box sits in the top Height units of the panel; e.g. a 400-high panel puts
                // its bottom edge 370 up.
                rect.offsetMin = new Vector2(panel.offsetMin.x, panel.offsetMin.y + panel.rect.height - Height);
                rect.offsetMax = panel.offsetMax;
                // The list shrinks by the same Height, so the box does not cover the top recipe.
                panel.offsetMax -= new Vector2(0f, Height);
                built = __instance;
                text = "";
                Debug.Log("[QOL TORDETOR] [RecipeFilter] campo montado em " + panel.parent.name + ", área da lista "
                    + panel.name + " com " + panel.rect.height + " de altura");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao montar o filtro de receitas: " + ex.Message);
            }
        }

        private static void OnTyped(string value)
        {
            text = value ?? "";
            // Rebuilds the list through the game's own method, which calls AddRecipeToList where
            // Keep filters.
            if (built != null) Redraw(built, false);
        }

        private static void Reset()
        {
            text = "";
            // Set without notify so clearing does not trigger a redraw while hidden.
            if (box != null && box.text.Length > 0) box.SetTextWithoutNotify("");
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        [HarmonyPostfix]
        private static void Leave()
        {
            if (box == null) return;
            box.DeactivateInputField(false);
            Reset();
        }

        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        [HarmonyPrefix]
        private static bool Keep(Recipe recipe)
        {
            try
            {
                // Empty text or filter off lets every recipe through.
                if (!Enabled || text.Length == 0) return true;
                ItemDrop result = recipe != null ? recipe.m_item : null;
                if (result == null) return true;
                string shown = Localization.instance.Localize(result.m_itemData.m_shared.m_name);
                // Case-insensitive match on the localized result name, so "BRONZE" finds "Bronze
                // nails".
                return shown.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao filtrar a receita: " + ex.Message);
            }
            // On an error the recipe stays listed instead of vanishing.
            return true;
        }

        // The chat is seen holding the keyboard while the box is focused, or
        // every other key would keep acting on the game below it -- Esc would
        // close the window under it and E would walk the hero on.
        [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
        [HarmonyPostfix]
        private static void HoldKeys(ref bool __result)
        {
            if (Enabled && Typing) __result = true;
        }
    }
}
