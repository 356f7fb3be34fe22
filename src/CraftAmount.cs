/*
 * Adds a pair of keys beside the inventory craft button and feeds the chosen count into the game's
 * multi-craft amount, through three Harmony patches on InventoryGui. The Show postfix builds the
 * keys once per panel by shrinking the craft button and placing one key in each freed side; later
 * Show calls only reset the count. The UpdateRecipe prefix reads the selected recipe by
 * reflection, recomputes the ceiling when that recipe changes, and writes either the chosen count
 * or the saved game value on each call. The DoCrafting postfix recomputes the ceiling from what is
 * left. All state is static and tied to the panel held in `built`.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DalriTia
{
    // Sets how many items one click of the craft button makes. Two keys, - and +, stand
    // beside the button and drive the game's own multi-craft amount. The steps go from 1
    // up to what the ingredients you have and the room in the inventory allow.
    internal static class CraftAmount
    {
        /// <summary>
        /// Space in layout units between each key and the shrunk craft button; it is subtracted
        /// twice from the button width before KeyShare is applied.
        /// </summary>
        private const float Gap = 8f;
        /// <summary>
        /// Fraction of the button width, after two gaps, given to each key; Build raises the result
        /// to at least 28.
        /// </summary>
        private const float KeyShare = 0.2f;
        /// <summary>
        /// Panel the keys were built for; Dial and Crafted do nothing for any other instance.
        /// </summary>
        private static InventoryGui built;
        private static Button less;
        private static Button more;
        /// <summary>
        /// Recipe that `max` was computed for; setting it to null makes the next Dial recompute
        /// `max`.
        /// </summary>
        private static Recipe current;

        internal static bool Enabled = true;
        internal static int Cap = 999;
        /// <summary>
        /// Private flag that Dial sets to true only while a craftable recipe is shown and more than
        /// one item is chosen.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, bool> TouchMulti =
            AccessTools.FieldRefAccess<InventoryGui, bool>("m_touchMultiCrafting");
        /// <summary>
        /// Private craft timer; Dial treats a value of zero or more as a craft in progress.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer =
            AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
        /// <summary>
        /// The selected-recipe field's type must carry Recipe and ItemData properties; if the field
        /// or a property is not found, the getters return null and Dial keeps the keys hidden.
        /// </summary>
        private static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly PropertyInfo PairRecipe = Selected != null ? Selected.FieldType.GetProperty("Recipe") : null;
        private static readonly PropertyInfo PairItem = Selected != null ? Selected.FieldType.GetProperty("ItemData") : null;
        /// <summary>
        /// Chosen count, kept between 1 and `max`.
        /// </summary>
        private static int amount = 1;
        /// <summary>
        /// Ceiling from Limit for `current`; 1 when the recipe cannot be crafted.
        /// </summary>
        private static int max = 1;
        /// <summary>
        /// The game's own multi-craft amount, saved when the keys are built and written back
        /// whenever one item is chosen.
        /// </summary>
        private static int vanillaAmount = 1;

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        [HarmonyPostfix]
        private static void Build(InventoryGui __instance)
        {
            try
            {
                if (!Enabled || __instance == null) return;
                // Later Show calls for the same panel only reset the count and recipe, so the keys
                // are never built twice.
                if (built == __instance && less != null)
                {
                    amount = 1; current = null;
                    return;
                }
                if (__instance.m_craftButton == null) return;
                RectTransform button = __instance.m_craftButton.GetComponent<RectTransform>();
                if (button == null || button.parent == null) return;
                vanillaAmount = __instance.m_multiCraftAmount;
                float width = button.rect.width;
                // For a 200-wide button: (200 - 16) * 0.2 = 36.8 per key, above the 28 floor.
                float small = Mathf.Max(28f, (width - Gap * 2f) * KeyShare);
                Vector2 lo = button.offsetMin;
                Vector2 hi = button.offsetMax;
                // Each key takes the button's anchors and an outer strip `small` wide: the left
                // key keeps the left edge and its right edge sits width - small in from the right,
                // so it is 36.8 wide in the example whatever the anchors.
                less = Key(__instance, "-", lo, new Vector2(hi.x - (width - small), hi.y), -1);
                more = Key(__instance, "+", new Vector2(lo.x + (width - small), lo.y), hi, 1);
                // The button loses small + Gap on each side: 200 - 2 * 44.8 = 110.4 in the
                // example, leaving an 8-unit gap beside each key.
                button.offsetMin = new Vector2(lo.x + small + Gap, lo.y);
                button.offsetMax = new Vector2(hi.x - small - Gap, hi.y);
                TMP_Text label = __instance.m_craftButton.GetComponentInChildren<TMP_Text>();
                if (label != null)
                {
                    // Auto-sizing down to 12 lets the label fit the narrower button.
                    label.enableAutoSizing = true;
                    label.fontSizeMin = 12f;
                }
                // Keys start hidden; Dial shows them only for a craftable recipe.
                Show(false);
                built = __instance;
                amount = 1; current = null;
                Debug.Log("[DALRITIA] [CraftAmount] teclas de " + small + " e botão de " + button.rect.width
                    + " na linha de " + width);
            }
            catch (Exception err)
            {
                Debug.LogWarning("[DALRITIA] falha ao montar o seletor de quantidade: " + err.Message);
            }
        }

        private static Button Key(InventoryGui gui, string caption, Vector2 min, Vector2 max, int by)
        {
            RectTransform buttonRect = gui.m_craftButton.GetComponent<RectTransform>();
            GameObject go = new GameObject(by < 0 ? "DalriTiaLess" : "DalriTiaMore",
                typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rect = (RectTransform)go.transform;
            // Same parent, anchors and pivot as the craft button, so the offsets worked out in
            // Build place the key in the button's own coordinate space.
            rect.SetParent(buttonRect.parent, false);
            rect.anchorMin = buttonRect.anchorMin;
            rect.anchorMax = buttonRect.anchorMax;
            rect.pivot = buttonRect.pivot;
            rect.offsetMin = min;
            rect.offsetMax = max;

            // Sprite, colour and transition come from the craft button, so the key looks and
            // reacts like it.
            Image img = gui.m_craftButton.GetComponent<Image>();
            Image mine = go.GetComponent<Image>();
            if (img != null)
            {
                mine.sprite = img.sprite;
                mine.type = img.type;
                mine.color = img.color;
            }
            Button button = go.GetComponent<Button>();
            button.targetGraphic = mine;
            button.transition = gui.m_craftButton.transition;
            button.colors = gui.m_craftButton.colors;
            // Each click moves the count by `by`, -1 or +1, through Step.
            button.onClick.AddListener(() => Step(by));

            GameObject text = new GameObject("Text", typeof(RectTransform));
            RectTransform rt = (RectTransform)text.transform;
            rt.SetParent(rect, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            TextMeshProUGUI label = text.AddComponent<TextMeshProUGUI>();
            label.font = Font(gui);
            label.fontSize = 26f;
            label.color = Color.white;
            label.alignment = TextAlignmentOptions.Center;
            // With raycasts off, clicks on the text reach the key's Button.
            label.raycastTarget = false;
            label.text = caption;
            return button;
        }

        private static TMP_FontAsset Font(InventoryGui gui)
        {
            // The craft button's own text font comes first, then the recipe-name font, else null.
            TMP_Text existing = gui.m_craftButton.GetComponentInChildren<TMP_Text>();
            if (existing != null && existing.font != null) return existing.font;
            return gui.m_recipeName != null ? gui.m_recipeName.font : null;
        }

        private static void Show(bool on)
        {
            if (less != null) less.gameObject.SetActive(on);
            if (more != null) more.gameObject.SetActive(on);
        }

        private static void Step(int by)
        {
            int was = amount;
            // The upper bound is at least 1 even if `max` is lower; at max 5 and count 5 the + key
            // leaves 5 and logs nothing.
            amount = Mathf.Clamp(amount + by, 1, Mathf.Max(1, max));
            if (amount != was) Debug.Log("[DALRITIA] [CraftAmount] quantidade " + amount + " de no máximo " + max);
        }

        // Runs before the recipe panel is updated, so that the game's multi-craft amount
        // already matches the chosen quantity.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPrefix]
        private static void Dial(InventoryGui __instance, Player player)
        {
            try
            {
                if (!Enabled || __instance == null || less == null || built != __instance) return;
                if (CraftTimer(__instance) >= 0f)
                {
                    // A craft is in progress: the keys stay hidden until it ends.
                    Show(false);
                    return;
                }

                Recipe recipe = SelectedRecipe(__instance);
                // An entry that carries item data counts as the game's own case, and the keys stay
                // hidden for it.
                bool vanilla = SelectedItem(__instance) != null;
                bool craft = recipe != null && !vanilla && __instance.InCraftTab();
                // `max` is recomputed only when the selection changes or Build reset `current` to
                // null; between crafts Crafted keeps it up to date.
                if (recipe != current)
                {
                    current = recipe;
                    amount = 1;
                    max = craft ? Limit(player, recipe) : 1;
                    if (craft) Debug.Log("[DALRITIA] [CraftAmount] " + recipe.m_item.m_itemData.m_shared.m_name + ": dá para fazer " + max);
                }
                Show(craft);
                // Re-clamping here catches a `max` lowered by Crafted since the last call.
                amount = craft ? Mathf.Clamp(amount, 1, Mathf.Max(1, max)) : 1;
                bool several = craft && amount > 1;
                // With one chosen, the saved game amount and a false flag go back, leaving the
                // game's own behaviour in place.
                __instance.m_multiCraftAmount = several ? amount : vanillaAmount;
                TouchMulti(__instance) = several;
            }
            catch (Exception err)
            {
                Debug.LogWarning("[DALRITIA] falha no seletor de quantidade: " + err.Message);
            }
        }

        // After a craft the limit is worked out again from what is left.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPostfix]
        private static void Crafted(InventoryGui __instance, Player player)
        {
            try
            {
                if (!Enabled || less == null || built != __instance) return;
                if (amount > 1) Debug.Log("[DALRITIA] [CraftAmount] fabricou " + amount + " de uma vez");
                // Limit returns 1 when no recipe is selected, so the count then falls back to 1.
                max = Limit(player, SelectedRecipe(__instance));
                amount = Mathf.Clamp(amount, 1, Mathf.Max(1, max));
            }
            catch (Exception err)
            {
                Debug.LogWarning("[DALRITIA] falha ao recalcular a quantidade: " + err.Message);
            }
        }

        private static Recipe SelectedRecipe(InventoryGui gui)
        {
            if (Selected == null || PairRecipe == null) return null;
            // The field value is read boxed and the property read from it; `as` gives null for any
            // other type.
            return PairRecipe.GetValue(Selected.GetValue(gui)) as Recipe;
        }

        private static ItemDrop.ItemData SelectedItem(InventoryGui gui)
        {
            if (Selected == null || PairItem == null) return null;
            return PairItem.GetValue(Selected.GetValue(gui)) as ItemDrop.ItemData;
        }

        // The largest amount, up to Cap, whose ingredients the player has and whose results
        // still fit in the inventory.
        private static int Limit(Player player, Recipe recipe)
        {
            // 1 is returned even when a single craft does not fit, so the count never drops below
            // 1.
            if (player == null || recipe == null || recipe.m_item == null) return 1;
            if (!Fits(player, recipe, 1)) return 1;
            int ok = 1;
            int probe = 2;
            // Doubling and bisection both rely on every smaller count fitting whenever a larger
            // one does.
            while (probe <= Cap && Fits(player, recipe, probe))
            {
                ok = probe;
                probe *= 2;
            }
            // With Cap 999 and everything fitting up to 512, probe 1024 becomes 1000, so bisection
            // never tests past Cap.
            probe = Mathf.Min(probe, Cap + 1);
            // Bisection between a fitting `ok` and a failing `probe`, or one past Cap. If 10 fits
            // and 11 doesn't: 2, 4 and 8 fit, 16 fails, then 12 fails, 10 fits, 11 fails, giving 10.
            while (ok + 1 < probe)
            {
                int middle = (ok + probe) / 2;
                if (Fits(player, recipe, middle)) ok = middle;
                else probe = middle;
            }
            return ok;
        }

        private static bool Fits(Player player, Recipe recipe, int times)
        {
            // Both must hold: ingredients for `times` crafts and room for times * recipe.m_amount
            // results, so a recipe making 5 per craft at times 4 needs room for 20.
            return player.HaveRequirements(recipe, false, 1, times)
                && player.GetInventory().CanAddItem(recipe.m_item.m_itemData, times * recipe.m_amount);
        }
    }
}
