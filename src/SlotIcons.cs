using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DalriTia
{
    /// <summary>
    /// Desenha atrás do item de cada célula reservada o símbolo do que vai ali.
    /// </summary>
    internal static class SlotIcons
    {
        internal static bool Enabled = true;
        internal static float Alpha = 0.25f;

        private const string Name = "DalriTiaSlotIcon";

        /// <summary>
        /// One sprite per key. The symbol art is not part of the plug-in yet, so each key's
        /// symbol is a blank placeholder until it is drawn.
        /// </summary>
        private static readonly Dictionary<string, Sprite> symbols = new Dictionary<string, Sprite>();

        private static Sprite Symbol(string key)
        {
            if (symbols.TryGetValue(key, out Sprite sprite) && sprite != null) return sprite;
            sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            sprite.name = key;
            return symbols[key] = sprite;
        }

        /// <summary>
        /// Called every frame for each armour and food cell. The image is made once per cell; later
        /// calls only follow the opacity and the switch.
        /// </summary>
        internal static void Apply(RectTransform cell, string key)
        {
            try
            {
                Transform icon = cell.Find(Name);
                if (icon == null)
                {
                    if (!Enabled) return;
                    GameObject go = new GameObject(Name, typeof(RectTransform), typeof(Image));
                    RectTransform rect = (RectTransform)go.transform;
                    rect.SetParent(cell, false);
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.offsetMin = rect.offsetMax = Vector2.zero;
                    // First child, so it is drawn behind the item.
                    rect.SetAsFirstSibling();
                    Image made = go.GetComponent<Image>();
                    made.raycastTarget = false;
                    made.preserveAspect = true;
                    made.sprite = Symbol(key);
                    icon = rect;
                }
                icon.GetComponent<Image>().color = new Color(1f, 1f, 1f, Alpha);
                if (icon.gameObject.activeSelf != Enabled) icon.gameObject.SetActive(Enabled);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no símbolo do slot: " + e.Message);
            }
        }
    }
}
