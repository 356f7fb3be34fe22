using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DalriTia
{
    // Guardar nos baús. O botão do jogo empilha o que está na mochila; o nosso empilha nos baús
    // ao alcance e, com um item na mão, só nos que já o têm.
    internal static class Deposit
    {
        /// <summary>
        /// Fallback size of the click area, used only when the measured rect of the copy is 1 pixel
        /// or less on an axis.
        /// </summary>
        private static readonly Vector2 Area = new Vector2(68f, 72f); // reserva da área de clique
        /// <summary>
        /// Gap between the bottom edge of the first grid row and the top of the column.
        /// </summary>
        private const float Lead  = 10f; // folga abaixo da primeira linha da grade
        /// <summary>
        /// Added to the armor box height to get the row step.
        /// </summary>
        private const float Gap   = 12f; // o que resta entre um botão e o de baixo

        /// <summary>
        /// Applied after the stash field is placed, in panel units converted through
        /// TransformVector.
        /// </summary>
        internal static float OffsetX, OffsetY; // ajuste fino do campo, em pixels de tela

        internal static bool Enabled = true;
        internal static float Range = 50f;

        /// <summary>
        /// A set, so a chest inventory reached twice in one run is counted only once by Quiet and
        /// Count.
        /// </summary>
        private static readonly HashSet<Inventory> targets = new HashSet<Inventory>();
        private static readonly List<Container> chests = new List<Container>();

        /// <summary>
        /// While above zero, StackAll on a target is silenced and counted; when it reaches zero,
        /// Report shows the total.
        /// </summary>
        private static float window;
        /// <summary>
        /// While above zero, Owns reports target inventories as part of the current run; reaching
        /// zero clears the run.
        /// </summary>
        private static float guard;
        private const  float Window = 1.5f;
        private const  float Guard = 15f;
        private static int moved;

        private static GameObject field;
        private static InventoryGui built;
        /// <summary>
        /// Each of these three flags limits a log line or a failure to one occurrence per session.
        /// </summary>
        private static bool complained;
        private static bool logged;
        private static bool fumbled;

        private const string Caption = "Stash";

        // O item que estava na mão quando o botão foi apertado.
        private static ItemDrop.ItemData chosen;
        internal static ItemDrop.ItemData Chosen { get { return chosen; } }

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragFrom =
            AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly MethodInfo DragSetup =
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        /// <summary>
        /// Arguments for SetupDragItem: no item, no inventory, amount 1, which leaves nothing held.
        /// </summary>
        private static readonly object[] NoDrag = new object[] { null, null, 1 };

        // As casas da grade da mochila: a primeira dá a linha de cima da coluna.
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// Reused buffer for GetWorldCorners, so each layout pass allocates nothing.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        // O ícone do baú de madeira, se a cena já tem o prefab.
        private static Sprite Icon()
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab("piece_chest_wood") : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        // Troca o escudo da cópia pelo baú e o número da armadura pelo rótulo.
        private static void Dress(Transform stash)
        {
            Transform mark = stash.Find("armor_icon");
            Image image = mark != null ? mark.GetComponent<Image>() : null;
            Sprite sprite = Icon();
            if (image != null && sprite != null)
            {
                image.sprite = sprite;
                image.preserveAspect = true;
            }
            else
                Debug.Log("[QOL TORDETOR-UI] [Deposit] sem ícone do baú; o campo fica com o escudo");

            Transform label = stash.Find("ac_text");
            TMP_Text text = label != null ? label.GetComponent<TMP_Text>() : null;
            if (text != null)
                text.text = Caption;
            else
                Debug.Log("[QOL TORDETOR-UI] [Deposit] o campo não tem ac_text; fica sem texto");
        }

        // Área de clique transparente sobre o campo: a cópia da armadura não tem botão.
        private static void Hit(RectTransform stash)
        {
            var go = new GameObject("DalriTiaStashHit", typeof(RectTransform), typeof(Image), typeof(Button));
            var rt = go.transform as RectTransform;
            rt.SetParent(stash, false);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;

            // Medido, nunca arbitrado: o que o Valheim fez desta cavidade na tela.
            Vector2 area = stash.rect.size;
            // A zero-size rect would leave the button unclickable, so the Area fallback is used
            // instead.
            rt.sizeDelta = new Vector2(area.x > 1f ? area.x : Area.x, area.y > 1f ? area.y : Area.y);

            var img = go.GetComponent<Image>();
            // Fully transparent, but it is still the button's target graphic, so it receives
            // clicks.
            img.color = new Color(0f, 0f, 0f, 0f);
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            // Run is the only entry point for a deposit.
            btn.onClick.AddListener(Run);
        }

        // As bordas de cima e de baixo de uma caixa, nas coordenadas do painel.
        private static void Edges(RectTransform t, RectTransform panel, out float high, out float low)
        {
            t.GetWorldCorners(corners);
            high = panel.InverseTransformPoint(corners[1]).y; // canto superior esquerdo
            low = panel.InverseTransformPoint(corners[0]).y; // canto inferior esquerdo
        }

        private static void Drop(RectTransform t, RectTransform panel, float y)
        {
            float high, low;
            Edges(t, panel, out high, out low);
            // Moves the box vertically so that its top edge sits at y. The offset is converted
            // from panel space to world space.
            t.position += panel.TransformVector(new Vector3(0f, y - high, 0f));
        }

        // A caixa filha direta do painel que contém o texto; nula se o texto já é filho do painel.
        private static RectTransform Holder(TMP_Text text, RectTransform panel)
        {
            var start = text != null ? text.transform : null;
            var at = start;
            // Climbs the hierarchy until the parent is the panel. It stops at the root if the
            // panel is never reached.
            while (at != null && at.parent != null && at.parent != panel)
                at = at.parent;
            // Null when the text is itself a child of the panel or lies outside it, so callers
            // skip that box.
            if (at == null || at == start || at.parent != panel)
                return null;
            return at as RectTransform;
        }

        // Coluna ao lado da grade: armadura, lixeira, guardar e peso, de cima para baixo.
        private static void Layout(InventoryGui gui, RectTransform panel, RectTransform stash)
        {
            InventoryGrid grid = gui.m_playerGrid;
            var elements = grid != null ? Elements(grid) : null;
            var row = elements != null && elements.Count > 0
                ? elements[0].transform as RectTransform : null;
            if (row == null)
                return;

            float high, low;
            Edges(row, panel, out high, out low);
            // Example: if the row's bottom is at -40, the armor top goes to -50.
            float top = low - Lead;

            var armor = panel.Find("Armor") as RectTransform ?? Holder(gui.m_armor, panel);
            var trash = panel.Find("Trash") as RectTransform;
            var weight = Holder(gui.m_weight, panel);
            if (armor == null)
                return;

            // O passo é a altura da caixa da armadura mais a folga.
            Edges(armor, panel, out high, out low);
            // Example: if the armor box is 60 high, the step is 72, so trash sits at top-72, stash
            // at top-144 and weight at top-216.
            float step = high - low + Gap;

            Drop(armor, panel, top);
            int line = 1;
            if (trash != null)
                Drop(trash, panel, top - step * line++);
            // só se estiver ligado: desligado, o campo some e não ocupa linha.
            if (stash != null && stash.gameObject.activeSelf)
            {
                Drop(stash, panel, top - step * line++);
                // The fine offset is applied after Drop, so it shifts only the stash field and not
                // the rows below it.
                stash.position += panel.TransformVector(new Vector3(OffsetX, OffsetY, 0f));
            }
            if (weight != null)
                Drop(weight, panel, top - step * line);
        }

        // A cada quadro com a janela aberta; um erro desliga a arrumação para não repetir o aviso.
        private static void Arrange()
        {
            // After one failure, layout stops for good, so the warning is not repeated every
            // frame.
            if (fumbled || field == null || built == null)
                return;
            try
            {
                if (!InventoryGui.IsVisible())
                    return;
                RectTransform panel = built.m_player;
                if (panel != null)
                    Layout(built, panel, field.transform as RectTransform);
            }
            catch (Exception e)
            {
                fumbled = true;
                Debug.LogWarning("[QOL TORDETOR] falha ao arrumar a coluna da mochila: " + e.Message);
            }
        }

        internal static void Tick(float dt)
        {
            // Runs before the timers and has its own try block, so a layout failure never stops
            // the deposit timers.
            Arrange();
            try
            {
                if (window > 0f)
                {
                    window -= dt;
                    if (window <= 0f)
                        Report();
                }
                if (guard > 0f)
                {
                    guard -= dt;
                    if (guard <= 0f)
                        Lower();
                }
            }
            catch (Exception e)
            {
                // Any error clears the whole run so the timers cannot stay stuck above zero.
                Lower();
                Debug.LogWarning("[QOL TORDETOR] falha ao guardar nos baús: " + e.Message);
            }
        }

        // Na abertura da janela: copia a caixa da armadura para o campo de guardar, com o ícone do baú.
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        [HarmonyPostfix]
        private static void Build(InventoryGui __instance)
        {
            try
            {
                if (__instance == null)
                    return;
                // Same GUI and field already built: only the visibility is refreshed, so Show does
                // not stack copies.
                if (built == __instance && field != null)
                {
                    field.SetActive(Enabled);
                    return;
                }

                RectTransform player = __instance.m_player;
                var armor = player != null ? player.Find("Armor") as RectTransform : null;
                if (armor == null)
                {
                    if (!complained)
                    {
                        complained = true;
                        Debug.LogWarning("[QOL TORDETOR] [Deposit] campo não montado: painel=" + (player != null) + " armadura=" + (armor != null));
                    }
                    return;
                }
                var copy = UnityEngine.Object.Instantiate(armor, player);
                copy.name = "DalriTiaStash";
                // Takes the armor box's sibling index, which puts the copy ahead of the armor in
                // draw order.
                copy.SetSiblingIndex(armor.GetSiblingIndex());
                field = copy.gameObject;
                field.SetActive(Enabled);
                Dress(copy);
                Hit(copy);
                // Laid out once immediately, then every frame by Arrange.
                Layout(__instance, player, copy);
                // Set last, so a failure during building causes a retry on the next Show.
                built = __instance;

                if (!logged)
                {
                    logged = true;
                    RectTransform weight = Holder(__instance.m_weight, player);
                    Debug.Log("[QOL TORDETOR-UI] [Deposit] campo em " + copy.position
                        + " tam=" + copy.rect.size + " armadura=" + armor.position
                        + " peso=" + (weight != null ? weight.name : "nenhum")
                        + " lixeira=" + (player.Find("Trash") != null));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao montar o campo de guardar: " + e.Message);
            }
        }

        // O item que a mão segura, se veio da mochila do jogador.
        private static ItemDrop.ItemData Picked(InventoryGui gui)
        {
            Player me = Player.m_localPlayer;
            if (gui == null || me == null)
                return null;
            ItemDrop.ItemData item = DragItem(gui);
            // An item dragged from a chest or another inventory does not count as held.
            if (item == null || DragFrom(gui) != me.GetInventory())
                return null;
            return item;
        }

        private static bool Holds(Container chest, ItemDrop.ItemData item)
        {
            var inv = chest.GetInventory();
            return inv != null && inv.ContainsItemByName(item.m_shared.m_name);
        }

        // Empilha nos baús ao alcance, do mais perto ao mais longe; com um item na mão, só nos que já o têm.
        private static void Run()
        {
        try
        {
            Player me = Player.m_localPlayer;
            if (!Enabled || me == null)
                return;
            InventoryGui gui = InventoryGui.instance;
            // Captured before the drag is cleared, because clearing it makes m_dragItem
            // unreadable.
            chosen = Picked(gui);
            if (chosen != null && DragSetup != null)
                DragSetup.Invoke(gui, NoDrag);
            Vector3 pos = me.transform.position;
            chests.Clear();
            foreach (Container chest in ChestCrafting.All())
            {
                // Distance is flat (ChestCrafting.Flat) and must not exceed Range.
                if (chest == null || !ChestCrafting.Allowed(chest) || ChestCrafting.Flat(chest.transform.position, pos) > Range)
                    continue;
                if (chosen != null && !Holds(chest, chosen))
                    continue;
                chests.Add(chest);
            }
            // Nearest first, so closer chests fill before farther ones.
            chests.Sort((a, b) => ChestCrafting.Flat(a.transform.position, pos).CompareTo(ChestCrafting.Flat(b.transform.position, pos)));

            targets.Clear();
            moved = 0;
            // Both timers start before StackAll, because Quiet and Count only act while window is
            // above zero.
            window = Window;
            guard = Guard;
            foreach (Container chest in chests)
            {
                var i = chest.GetInventory();
                if (i == null)
                    continue;
                targets.Add(i);
                // Each call goes through Quiet and Count, which silence the game message and add
                // to moved.
                chest.StackAll();
            }
            chests.Clear();
            if (targets.Count == 0) // nada no alcance: a janela curta aguardava um depósito que não vinha
            {
                // With no targets, nothing would be counted, so the "none" message is shown now
                // and the run ends.
                Report();
                Lower();
            }
        }
        catch (Exception e)
        {
            Lower();
            Debug.LogWarning("[QOL TORDETOR] falha ao guardar nos baús: " + e.Message);
        }
        }

        // Silencia a mensagem do jogo nos baús alcançados; a soma sai numa mensagem só.
        [HarmonyPatch(typeof(Inventory), "StackAll")]
        [HarmonyPrefix]
        private static void Quiet(Inventory __instance, ref bool message)
        {
        // Only inventories from the current run are silenced; other StackAll calls keep their
        // message.
        if (window > 0f && targets.Contains(__instance))
            message = false;
        }

        [HarmonyPatch(typeof(Inventory), "StackAll")]
        [HarmonyPostfix]
        private static void Count(Inventory __instance, int __result)
        {
        if (window > 0f && targets.Contains(__instance))
            moved += __result;
        }

        private static void Report()
        {
            window = 0f;
            Player me = Player.m_localPlayer;
            if (me != null)
                me.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
            moved = 0;
        }

        // Este inventário é de um dos baús da corrida em andamento.
        internal static bool Owns(Inventory inventory)
        {
            // False once guard reaches zero or after Lower clears targets.
            return guard > 0f && inventory != null && targets.Contains(inventory);
        }

        /// <summary>
        /// Ends a run. It also forgets the held item, so Chosen returns null from then on.
        /// </summary>
        private static void Lower()
        {
            window = 0f;
            guard = 0f;
            moved = 0;
            chosen = null;
            targets.Clear();
            chests.Clear();
        }
    }
}
