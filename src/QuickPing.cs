using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    // Points at whatever answers a ray straight ahead and says what it is.
    // With the pin key it is also pinned on the map for the crew.
    internal static class QuickPing
    {
        internal static bool Enabled = true;

        internal static KeyboardShortcut Key = new KeyboardShortcut(KeyCode.Z);
        internal static KeyboardShortcut PinKey = new KeyboardShortcut(KeyCode.Y);
        internal static float MaxDistance = 1000f;
        internal static bool ShowName = true;
        internal static float PinRange = 8f;

        private static bool Down(KeyboardShortcut shortcut)
        {
            // The main key must go down this frame while every modifier is held; extra keys held
            // are not checked.
            if (!Input.GetKeyDown(shortcut.MainKey)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        internal static void Tick()
        {
            try
            {
                // Chat is needed because both pings go out through it.
                if (!Enabled || Player.m_localPlayer == null || Chat.instance == null) return;
                // Not while writing, and not over a screen of your own.
                if (!ExtraSlots.CanTakeInput() || Minimap.IsOpen()) return;
                bool pressed = Down(Key);
                bool pressedPin = Down(PinKey);
                if (!pressed && !pressedPin) return;
                // In build mode the middle button is the game's own; it does not open a ping.
                if (pressed && Key.MainKey == KeyCode.Mouse2 && Player.m_localPlayer.InPlaceMode())
                    return;
                GameCamera cam = GameCamera.instance;
                if (cam == null) return;
                // The mask is built once, on first use; 0 means not built yet.
                if (mask == 0)
                    mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                        "piece_nonsolid", "terrain", "vehicle", "Water", "character",
                        "character_net", "item");
                Transform t = cam.transform;
                RaycastHit[] allHits = Physics.RaycastAll(t.position, t.forward, MaxDistance, mask);
                // RaycastAll only tests for any hit; the results used come from the shared 32-slot
                // buffer, so at most 32 hits count.
                int n = allHits.Length != 0 ? Physics.RaycastNonAlloc(t.position, t.forward, hits, MaxDistance, mask) : 0;
                if (n == 0) return;
                // RaycastNonAlloc gives no order, so hits are sorted to take the nearest one.
                Array.Sort(hits, 0, n, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
                RaycastHit hit = hits[0];
                string name = NameOf(hit.collider != null ? hit.collider.gameObject : null);
                // With ShowName off the game's plain ping goes out, but the pin key still pins
                // with the found name.
                Send(hit.point, ShowName ? name : null);
                if (pressedPin && !string.IsNullOrEmpty(name)) Pin(hit.point, name);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no ping rápido: " + ex.Message);
            }
        }

        // Without a name it is the game's own ping. With a name the line goes
        // out as a ping-type chat message carrying the name as text.
        private static void Send(Vector3 pos, string name)
        {
            // Set before sending so PingText can pick the name up when the ping is shown.
            PingText.Pending = name;
            if (string.IsNullOrEmpty(name))
            {
                Chat.instance.SendPing(pos);
                return;
            }
            // Said at your own height rather than at the point's
            Player player = Player.m_localPlayer;
            Vector3 at = pos;
            at.y = player.transform.position.y;
            // Raw chat RPC; the argument order and types must match what the game's ChatMessage
            // handler reads.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage",
                new object[] { at, (int)Talker.Type.Ping, UserInfo.GetLocalUser(), name });
        }

        // The name Valheim shows when hovering something, else the piece,
        // creature or item name, else the object's own name.
        private static string NameOf(GameObject go)
        {
            if (go == null) return null;
            Hoverable hoverable = go.GetComponentInParent<Hoverable>();
            if (hoverable != null) return Clean(hoverable.GetHoverName());
            Piece piece = go.GetComponentInParent<Piece>();
            if (piece != null) return Clean(piece.m_name);
            Character character = go.GetComponentInParent<Character>();
            if (character != null) return Clean(character.m_name);
            ItemDrop drop = go.GetComponentInParent<ItemDrop>();
            // Null-conditional reads so an item drop without data falls through to the object's
            // name.
            if (drop?.m_itemData?.m_shared != null) return Clean(drop.m_itemData.m_shared.m_name);
            return Clean(go.name);
        }

        private static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Only strings starting with "$" are localization keys; anything else is used as it
            // is.
            string localized = raw.StartsWith("$") ? Localization.instance.Localize(raw) : raw;
            // Example: "Beech_small(Clone)" becomes "Beech small".
            localized = localized.Replace("(Clone)", "").Replace('_', ' ').Trim();
            return localized.Length > 0 ? localized : null;
        }

        // Pinned for the crew unless a pin of that name is already within range.
        private static void Pin(Vector3 pos, string name)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            List<Minimap.PinData> pins = PinsRef(map);
            if (pins != null)
                foreach (Minimap.PinData pin in pins)
                    if (pin.m_name == name && Utils.DistanceXZ(pin.m_pos, pos) < PinRange) return;
            // PinRange is passed as the same-spot radius, so a pin of the same icon within 8 units
            // with another name is replaced.
            PortalPins.Share(pos, name, IconFor(name), PinRange);
        }

        // Words that pick the icon of a pin
        private class Category { internal string[] Parts; internal Minimap.PinType Icon; }

        // The first category with a word contained in the name gives the icon
        private static readonly Category[] Categories =
        {
            new Category { Parts = new[] { "copper", "tin", "silver", "iron", "obsidian", "flametal", "ore", "mudpile" }, Icon = Minimap.PinType.Icon3 },
            new Category { Parts = new[] { "berry", "mushroom", "pickable", "carrot", "turnip", "barley", "flax", "thistle", "dandelion" }, Icon = Minimap.PinType.Icon2 },
            new Category { Parts = new[] { "crypt", "cave", "grave", "dungeon", "sunkencrypt", "troll", "burial" }, Icon = Minimap.PinType.Icon1 },
            new Category { Parts = new[] { "portal" }, Icon = Minimap.PinType.Icon4 },
            new Category { Parts = new[] { "fire", "hearth", "bonfire" }, Icon = Minimap.PinType.Icon0 },
        };

        private static Minimap.PinType IconFor(string name)
        {
            // Words are checked in listed order, so "cave troll" matches crypt before anything
            // later.
            string lower = name.ToLowerInvariant();
            foreach (Category category in Categories)
                foreach (string part in category.Parts)
                    if (lower.Contains(part)) return category.Icon;
            // Names that match no word get the ore icon, Icon3.
            return Minimap.PinType.Icon3;
        }

        private static int mask;

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        private static readonly RaycastHit[] hits = new RaycastHit[32];
    }
}
