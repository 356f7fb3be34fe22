/*
 * Lets the local player count and spend materials held in nearby chests. While one of the patched
 * requirement checks runs, a depth counter is raised, and item counts on the player's bag gain the
 * stock of allowed chests within Range. That stock applies only while the player stands in build
 * range of some crafting station. Pressing craft takes the ingredients at once, from the bag and
 * then from chests, and books them as credit; the replaced ConsumeResources step spends that
 * credit before anything else. Chests owned by another peer are emptied by RPC, and each inventory
 * GUI frame expires old requests and hands leftover credit back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    // Lets a workbench or forge reach the materials stored in nearby chests. A recipe's ingredients are
    // counted together with what is reachable, so a recipe that fits counts as craftable and on the bill;
    // when it is crafted, the missing ingredients are taken from those chests.
    internal static class ChestCrafting
    {
        /// <summary>
        /// When false, depth never rises and neither payment hook acts, so counts and costs come
        /// from the bag alone.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Horizontal radius in world units: around the player for choosing chests, and around the
        /// chest when its owner checks a remote take.
        /// </summary>
        internal static float Range = 50f;

        /// <summary>
        /// RPC names registered on each chest's view in Track: the first asks the holder of the
        /// chest to remove items, the second carries the count removed back to the asker.
        /// </summary>
        private const string RpcTake = "DalriTia_ChestTake";
        private const string RpcTook = "DalriTia_ChestTook";
        /// <summary>
        /// Seconds from the last send that a request may wait for a reply, and the longest an
        /// answered one keeps reserving stock.
        /// </summary>
        private const float ReplyTimeout = 5f;
        /// <summary>
        /// Sends allowed per request when the receiver answers that it does not own the chest.
        /// </summary>
        private const int MaxTries = 3;
        /// <summary>
        /// Seconds an unforced Nearby call reuses the previous chest list.
        /// </summary>
        private const float Refresh = 0.5f;

        /// <summary>
        /// Private fields of the container: its network view, and the revision of its inventory
        /// last loaded here, which Expire watches to see a remote removal arrive.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, uint> LoadedRevision = AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");
        /// <summary>
        /// Crafting state of the inventory GUI: the timer, the recipe, the item being upgraded and
        /// the multi-craft flag. The dragged and split stacks are also read, because TakeFrom must
        /// leave them alone.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgradeItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        private static readonly AccessTools.FieldRef<InventoryGui, bool> MultiCrafting = AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> SplitItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_splitItem");
        /// <summary>
        /// Static list of every crafting station, read by reflection in Nearby.
        /// </summary>
        private static readonly FieldInfo Stations = AccessTools.Field(typeof(CraftingStation), "m_allStations");
        /// <summary>
        /// Every container seen awake; destroyed ones are pruned lazily, since Unity compares them
        /// equal to null.
        /// </summary>
        private static readonly HashSet<Container> all = new();
        /// <summary>
        /// Chests usable at this moment, rebuilt at most every Refresh seconds; covering is scratch
        /// space for the stations in range.
        /// </summary>
        private static readonly List<Container> nearby = new();
        private static readonly List<CraftingStation> covering = new();
        /// <summary>
        /// Starts in the past so the first call always rebuilds.
        /// </summary>
        private static float nearbyAt = -10f;
        /// <summary>
        /// Per-frame cache of Stock results; setting countsFrame to -1 forces a recount even within
        /// the same frame.
        /// </summary>
        private static readonly Dictionary<string, int> counts = new();
        private static int countsFrame = -1;
        /// <summary>
        /// Ingredients already taken for the craft in progress, by shared item name. They are
        /// counted as stock so the final check still passes, then drained by ConsumeResources or
        /// returned by Refund; kept buffers what Refund could not hand back.
        /// </summary>
        private static readonly Dictionary<string, int> credit = new();
        private static readonly Dictionary<string, int> kept = new();
        /// <summary>
        /// Prefab last seen for each ingredient name, so Refund can create the items again.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> prefabs = new();
        /// <summary>
        /// Pending and recently answered remote takes by id; while present, they lower the chest's
        /// available count. finished is scratch space for Expire.
        /// </summary>
        private static readonly Dictionary<int, Request> requests = new();
        private static readonly List<int> finished = new();

        /// <summary>
        /// Nesting count of the patched requirement checks in progress; only while it is positive
        /// do bag counts include chests.
        /// </summary>
        private static int depth;
        /// <summary>
        /// Incremented before use, so the first id is 1; a resend always gets a fresh id.
        /// </summary>
        private static int nextId;

        private static Player Local => Player.m_localPlayer;

        /// <summary>
        /// One remote take from one chest. Amount is what was asked, replaced by what was removed
        /// once the reply comes. Revision is the chest's loaded revision at the first send, while
        /// Time is reset on every send.
        /// </summary>
        private class Request
        {
            internal Container Chest;
            internal string Name;
            internal int Amount;
            internal int Quality;
            internal int Tries;
            internal bool ForCredit;
            internal bool Replied;
            internal uint Revision;
            internal float Time;
        }

        /// <summary>
        /// Runs after each container wakes and remembers those with an inventory. It then registers
        /// both RPCs on the container's view so any peer can serve or answer; a chest without a
        /// view is still tracked but gets no handlers.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        private static void Track(Container __instance)
        {
            try
            {
                if (__instance == null || __instance.GetInventory() == null)
                    return;
                all.Add(__instance);
                ZNetView view = View(__instance);
                if (view == null)
                    return;
                // The lambda captures the chest, so the handler knows which container the call is
                // about.
                view.Register<string, int, int, int>(RpcTake, (sender, name, amount, quality, id) => OnTake(__instance, sender, name, amount, quality, id));
                view.Register<int, int, bool>(RpcTook, OnTook);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao registrar baú: " + e.Message);
            }
        }

        /// <summary>
        /// Raises depth around recipe checks for the local player, except discovery checks and
        /// recipes met by any single ingredient. __state passes the decision to the finalizer, so
        /// each increment is undone exactly once.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        [HarmonyPrefix]
        private static void EnterRecipe(Player __instance, Recipe piece, bool discover, out bool __state)
        {
            __state = Enabled && __instance == Local && !discover && piece != null && !piece.m_requireOnlyOneIngredient;
            if (__state)
                depth++;
        }

        /// <summary>
        /// A finalizer runs even when the original throws, so depth cannot stay raised.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        [HarmonyFinalizer]
        private static void LeaveRecipe(bool __state)
        {
            if (__state)
                depth--;
        }

        /// <summary>
        /// Same for build-piece checks in the CanBuild and CanAlmostBuild modes; checks in other
        /// modes see the bag alone.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPrefix]
        private static void EnterBuild(Player __instance, Player.RequirementMode mode, out bool __state)
        {
            __state = Enabled && __instance == Local && (mode == Player.RequirementMode.CanBuild || mode == Player.RequirementMode.CanAlmostBuild);
            if (__state)
                depth++;
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyFinalizer]
        private static void LeaveBuild(bool __state)
        {
            if (__state)
                depth--;
        }

        /// <summary>
        /// Same around the crafting panel's requirement entries, so the amounts they read include
        /// chests.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        [HarmonyPrefix]
        private static void EnterPanel(Player player, out bool __state)
        {
            __state = Enabled && player != null && player == Local;
            if (__state)
                depth++;
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        [HarmonyFinalizer]
        private static void LeavePanel(bool __state)
        {
            if (__state)
                depth--;
        }

        /// <summary>
        /// Adds chest stock only to counts of the local bag. Available calls CountItems on a chest
        /// inventory, which fails the bag test here, so that call cannot recurse.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "CountItems")]
        [HarmonyPostfix]
        private static void AddStock(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            try
            {
                if (depth <= 0 || name == null || Local == null || __instance != Local.GetInventory())
                    return;
                __result += Stock(name, quality, matchWorldLevel);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao contar os baús: " + e.Message);
            }
        }

        /// <summary>
        /// Only turns a false answer true, checking chest stock of any quality.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "HaveItem", new[] { typeof(string), typeof(bool) })]
        [HarmonyPostfix]
        private static void HaveStock(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            try
            {
                if (__result || depth <= 0 || name == null || Local == null || __instance != Local.GetInventory())
                    return;
                __result = Stock(name, -1, matchWorldLevel) > 0;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao contar os baús: " + e.Message);
            }
        }

        /// <summary>
        /// Chest stock of an item at any quality, matching world level, whatever the depth; 0 when
        /// disabled, when there is no player, or on error.
        /// </summary>
        internal static int Reachable(string name)
        {
            try
            {
                return Enabled && name != null && Local != null ? Stock(name, -1, true) : 0;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao ler o estoque dos baús: " + e.Message);
                return 0;
            }
        }

        private static int Stock(string name, int quality, bool matchWorldLevel)
        {
            if (countsFrame != Time.frameCount)
            {
                counts.Clear();
                countsFrame = Time.frameCount;
            }
            // Example: name N at quality 2 matching world level gives the key N|2|1; quality -1
            // without matching gives N|-1|0.
            string key = name + "|" + quality + (matchWorldLevel ? "|1" : "|0");
            if (counts.TryGetValue(key, out int total))
                return total;
            // Credit is kept without quality, so only any-quality and base-quality queries include
            // it.
            total = quality <= 1 && credit.TryGetValue(name, out int owed) ? owed : 0;
            // The cached list is used here, so the chest set can lag movement by up to Refresh
            // seconds.
            foreach (Container chest in Nearby(false))
            {
                if (Valid(chest))
                    total += Available(chest, name, quality, matchWorldLevel);
            }
            counts[key] = total;
            return total;
        }

        /// <summary>
        /// What a chest still offers: its local count minus every request to it for this name.
        /// Answered requests stay until Expire drops them, because the local copy may not yet show
        /// the removal. Example: 10 in the chest with requests of 6 and 7 gives max(0, -3) = 0.
        /// </summary>
        private static int Available(Container chest, string name, int quality, bool matchWorldLevel)
        {
            int amount = chest.GetInventory().CountItems(name, quality, matchWorldLevel);
            foreach (Request request in requests.Values)
            {
                if (request.Chest == chest && request.Name == name)
                    amount -= request.Amount;
            }
            return Mathf.Max(0, amount);
        }

        /// <summary>
        /// After the craft button, acts only when the timer reads exactly 0 and pays from bag then
        /// chests, booking everything taken as credit. Example: upgrading a quality 2 item charges
        /// level 3 amounts, times m_multiCraftAmount when multi-crafting.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        [HarmonyPostfix]
        private static void PayOnClick(InventoryGui __instance)
        {
            try
            {
                Player player = Local;
                if (!Enabled || player == null || CraftTimer(__instance) != 0f)
                    return;
                Recipe recipe = CraftRecipe(__instance);
                if (recipe == null || recipe.m_requireOnlyOneIngredient)
                    return;
                // Skipped when crafting is free, so nothing is booked as credit.
                if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
                    return;
                ItemDrop.ItemData upgrade = CraftUpgradeItem(__instance);
                int qualityLevel = upgrade == null ? 1 : upgrade.m_quality + 1;
                int multiplier = MultiCrafting(__instance) ? __instance.m_multiCraftAmount : 1;
                Pay(player, recipe.m_resources, qualityLevel, -1, multiplier, true);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao pagar a fabricação: " + e.Message);
            }
        }

        /// <summary>
        /// Runs each inventory GUI frame: it first drops finished requests. Once the craft timer is
        /// negative and every credit-booked request has an answer, it hands back the leftover
        /// credit.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        private static void Settle(InventoryGui __instance)
        {
            try
            {
                Expire();
                // A completed craft has had its credit drained by the consume step; a cancelled
                // one leaves it standing.
                if (credit.Count == 0 || CraftTimer(__instance) >= 0f)
                    return;
                foreach (Request request in requests.Values)
                {
                    if (request.ForCredit && !request.Replied)
                        return;
                }
                Refund();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao devolver material: " + e.Message);
            }
        }

        /// <summary>
        /// Leftover credit goes into the player's bag as new items of quality 1, not back to the
        /// chests it came from.
        /// </summary>
        private static void Refund()
        {
            Player player = Local;
            if (player != null)
            {
                foreach (KeyValuePair<string, int> owed in credit)
                {
                    if (owed.Value > 0 && prefabs.TryGetValue(owed.Key, out ItemDrop prefab) && prefab != null)
                    {
                        // What finds no room in the bag stays owed, and is given back on a later
                        // frame.
                        if (!player.GetInventory().CanAddItem(prefab.m_itemData, owed.Value))
                        {
                            kept[owed.Key] = owed.Value;
                            continue;
                        }
                        player.GetInventory().AddItem(prefab.gameObject.name, owed.Value, 1, 0, 0L, "", false, false);
                    }
                }
            }
            // credit is rebuilt from kept after the loop, because a dictionary cannot change while
            // it is enumerated. With no player, kept stays empty and all credit is cleared.
            credit.Clear();
            foreach (KeyValuePair<string, int> owed in kept)
                credit[owed.Key] = owed.Value;
            kept.Clear();
            countsFrame = -1;
        }

        /// <summary>
        /// Replaces resource consumption for the local player by returning false. When Pay throws,
        /// it returns true so the game charges the bag itself.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        [HarmonyPrefix]
        private static bool Consume(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            try
            {
                if (!Enabled || __instance != Local || requirements == null)
                    return true;
                Pay(__instance, requirements, qualityLevel, itemQuality, multiplier, false);
                return false;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao tirar recursos dos baús: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Charges each requirement in turn: from credit first when consuming, then from the bag,
        /// then from nearby chests in list order until the amount is met. Any remainder is left
        /// unpaid. When booking credit, every unit taken is added to it.
        /// </summary>
        private static void Pay(Player player, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier, bool toCredit)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            Inventory inventory = player.GetInventory();
            List<Container> chests = null;
            foreach (Piece.Requirement requirement in requirements)
            {
                if (requirement == null || requirement.m_resItem == null)
                    continue;
                // At a station, only resources whose upgrader flag matches the station's count;
                // away from one, upgrader resources are skipped.
                if (station != null ? station.m_upgrader != requirement.m_upgraderResource : requirement.m_upgraderResource)
                    continue;
                // Example: 4 per craft with a multiplier of 3 needs 12.
                int left = requirement.GetAmount(qualityLevel) * multiplier;
                if (left <= 0)
                    continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                prefabs[name] = requirement.m_resItem;
                // Credit holds what PayOnClick took for this craft, so it is spent first. Example:
                // 12 needed and 8 owed leaves credit at 0 and 4 still to pay.
                if (!toCredit && credit.TryGetValue(name, out int owed))
                {
                    int used = Mathf.Min(owed, left);
                    credit[name] = owed - used;
                    left -= used;
                }
                int taken = Mathf.Min(left, inventory.CountItems(name, itemQuality, true));
                if (taken > 0)
                {
                    inventory.RemoveItem(name, taken, itemQuality, true);
                    left -= taken;
                    if (toCredit)
                        AddCredit(name, taken);
                }
                if (left > 0)
                {
                    // Forced rebuild, done at most once per call, so the list reflects the moment
                    // of payment.
                    if (chests == null)
                        chests = Nearby(true);
                    foreach (Container chest in chests)
                    {
                        if (left <= 0)
                            break;
                        left -= Withdraw(chest, name, left, itemQuality, toCredit);
                    }
                }
            }
            // Bag and chests changed, so the next Stock call recounts.
            countsFrame = -1;
        }

        private static void AddCredit(string name, int amount)
        {
            credit.TryGetValue(name, out int owed);
            credit[name] = owed + amount;
        }

        /// <summary>
        /// Takes up to amount from one chest and returns what counts as taken. If this peer owns
        /// the chest, or claims it because nobody does, items are removed at once. Otherwise a
        /// request is sent and the full amount counts immediately; OnTook and Expire correct credit
        /// later.
        /// </summary>
        private static int Withdraw(Container chest, string name, int amount, int quality, bool toCredit)
        {
            if (!Valid(chest))
                return 0;
            int wanted = Mathf.Min(amount, Available(chest, name, quality, true));
            if (wanted <= 0)
                return 0;
            ZNetView view = View(chest);
            if (!view.GetZDO().HasOwner())
                view.ClaimOwnership();
            if (view.IsOwner())
            {
                wanted = TakeFrom(chest, name, wanted, quality);
                if (toCredit)
                    AddCredit(name, wanted);
                return wanted;
            }
            Send(new Request
            {
                Chest = chest,
                Name = name,
                Amount = wanted,
                Quality = quality,
                ForCredit = toCredit,
                Revision = LoadedRevision(chest),
                Time = Time.time
            });
            if (toCredit)
                AddCredit(name, wanted);
            return wanted;
        }

        /// <summary>
        /// Files the request under a new id and sends RpcTake through the chest's view; Tries and
        /// Time count this send.
        /// </summary>
        private static void Send(Request request)
        {
            int id = ++nextId;
            request.Tries++;
            request.Time = Time.time;
            requests[id] = request;
            View(request.Chest).InvokeRPC(RpcTake, request.Name, request.Amount, request.Quality, id);
        }

        /// <summary>
        /// Runs on the peer receiving RpcTake and removes items only if it owns the chest and
        /// MayTake agrees. It answers with the id, the count removed and whether it lacked
        /// ownership, even after an exception in the removal.
        /// </summary>
        private static void OnTake(Container chest, long sender, string name, int amount, int quality, int id)
        {
            int removed = 0;
            bool notOwner = false;
            try
            {
                ZNetView view = View(chest);
                if (view == null || !view.IsValid() || !view.IsOwner())
                    notOwner = true;
                else if (MayTake(chest, sender))
                    removed = TakeFrom(chest, name, amount, quality);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao atender pedido de baú: " + e.Message);
            }
            try
            {
                View(chest)?.InvokeRPC(sender, RpcTook, id, removed, notOwner);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao responder pedido de baú: " + e.Message);
            }
        }

        // The owner serves only the sender's own character, within Range of the chest and allowed
        // by its privacy.
        private static bool MayTake(Container chest, long sender)
        {
            // The sender's character is the player whose ZDO that peer owns; if none matches, the
            // take is refused.
            foreach (Player player in Player.GetAllPlayers())
            {
                ZNetView view = player.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender)
                    continue;
                if (Flat(chest.transform.position, player.transform.position) > Range)
                    return false;
                return Opens(chest, player.GetPlayerID());
            }
            return false;
        }

        /// <summary>
        /// Removes up to amount from matching stacks in list order and returns the count removed.
        /// </summary>
        private static int TakeFrom(Container chest, string name, int amount, int quality)
        {
            Inventory inventory = chest.GetInventory();
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData dragged = gui != null ? DragItem(gui) : null;
            ItemDrop.ItemData split = gui != null ? SplitItem(gui) : null;
            int taken = 0;
            // A copy is iterated because removing items changes the inventory's list.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
            {
                if (taken >= amount)
                    break;
                // Stacks the local GUI is dragging or splitting stay in place, so fewer may be
                // taken than Available counted.
                if (item == dragged || item == split || item.m_shared.m_name != name)
                    continue;
                // A negative quality accepts any.
                if (quality >= 0 && item.m_quality != quality)
                    continue;
                // Stacks below the current world level are skipped, like counts that match world
                // level.
                if (item.m_worldLevel < Game.m_worldLevel)
                    continue;
                // Example: amount 10 with stacks of 6 and 50 takes 6, then 4.
                int count = Mathf.Min(item.m_stack, amount - taken);
                if (inventory.RemoveItem(item, count))
                    taken += count;
            }
            return taken;
        }

        private static void OnTook(long sender, int id, int removed, bool notOwner)
        {
            try
            {
                if (!requests.TryGetValue(id, out Request request))
                    return;
                // A peer that did not own the chest is asked again under a new id, up to MaxTries
                // sends in all.
                if (notOwner && request.Tries < MaxTries && Valid(request.Chest))
                {
                    requests.Remove(id);
                    Send(request);
                    return;
                }
                // A shortfall lowers credit by the missing part; for a consume-time take it is
                // only logged. Example: 5 asked and 3 removed lowers credit by 2.
                if (removed < request.Amount)
                {
                    if (request.ForCredit)
                        AddCredit(request.Name, removed - request.Amount);
                    else
                        Debug.LogWarning(string.Format("[QOL TORDETOR] baú entregou {0} de {1} {2}", removed, request.Amount, request.Name));
                }
                // The request stays, now reserving only what was removed, until Expire drops it.
                request.Amount = removed;
                request.Replied = true;
                countsFrame = -1;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao ler resposta de baú: " + e.Message);
            }
        }

        /// <summary>
        /// Drops requests whose chest is gone. Answered ones go once they reserve nothing, the
        /// chest's loaded revision has changed, or ReplyTimeout has passed since the last send.
        /// Unanswered ones go after ReplyTimeout, taking back the credit they had booked.
        /// </summary>
        private static void Expire()
        {
            if (requests.Count == 0)
                return;
            finished.Clear();
            foreach (KeyValuePair<int, Request> pair in requests)
            {
                Request request = pair.Value;
                if (request.Chest == null)
                {
                    finished.Add(pair.Key);
                }
                else if (request.Replied)
                {
                    if (request.Amount <= 0 || LoadedRevision(request.Chest) != request.Revision || Time.time - request.Time > ReplyTimeout)
                        finished.Add(pair.Key);
                }
                else if (Time.time - request.Time > ReplyTimeout)
                {
                    if (request.ForCredit)
                        AddCredit(request.Name, -request.Amount);
                    Debug.LogWarning(string.Format("[QOL TORDETOR] baú não respondeu ao pedido de {0} {1}", request.Amount, request.Name));
                    finished.Add(pair.Key);
                }
            }
            foreach (int id in finished)
                requests.Remove(id);
            if (finished.Count > 0)
                countsFrame = -1;
        }

        /// <summary>
        /// Chests usable for crafting. The list stays empty unless the player is inside the build
        /// range of at least one crafting station of any kind; then it holds every allowed chest
        /// within Range of the player.
        /// </summary>
        private static List<Container> Nearby(bool force)
        {
            if (!force && Time.time - nearbyAt < Refresh)
                return nearby;
            nearbyAt = Time.time;
            nearby.Clear();
            Player player = Local;
            List<CraftingStation> stations = Stations?.GetValue(null) as List<CraftingStation>;
            if (player == null || stations == null)
                return nearby;
            Vector3 position = player.transform.position;
            covering.Clear();
            foreach (CraftingStation station in stations)
            {
                // Station range is strict, while the chest Range test below includes its edge.
                if (station != null && Flat(station.transform.position, position) < station.GetStationBuildRange())
                    covering.Add(station);
            }
            if (covering.Count == 0)
                return nearby;
            // Destroyed chests are removed before the loop reads their transforms.
            all.RemoveWhere(c => c == null);
            foreach (Container chest in all)
            {
                if (Allowed(chest) && Flat(chest.transform.position, position) <= Range)
                    nearby.Add(chest);
            }
            return nearby;
        }

        /// <summary>
        /// Tracked chests, pruned of destroyed ones; the live set itself is returned.
        /// </summary>
        internal static IEnumerable<Container> All()
        {
            all.RemoveWhere(c => c == null);
            return all;
        }

        /// <summary>
        /// Horizontal distance. Vector3 is a struct, so levelling a changes only the local copy.
        /// Example: (0,10,0) to (3,0,4) is 5.
        /// </summary>
        internal static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Whether the local player may draw on a chest. It needs an inventory, must not be a
        /// tombstone or smelter, must pass the guard stone check when it asks for one, and must
        /// open for the local profile.
        /// </summary>
        internal static bool Allowed(Container c)
        {
            if (c.GetInventory() == null)
                return false;
            if (c.GetComponent<TombStone>() != null || c.GetComponent<Smelter>() != null)
                return false;
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                return false;
            return Opens(c, Game.instance.GetPlayerProfile().GetPlayerID());
        }

        // The chest's privacy for one player: public, or private and built by that player.
        private static bool Opens(Container c, long playerID)
        {
            switch (c.m_privacy)
            {
                case Container.PrivacySetting.Private:
                    Piece piece = c.GetComponent<Piece>();
                    return piece != null && piece.GetCreator() == playerID;
                case Container.PrivacySetting.Public:
                    return true;
                // Any other privacy setting refuses.
                default:
                    return false;
            }
        }

        /// <summary>
        /// True while the chest object and its network view both exist; used to skip removed chests
        /// before sending or withdrawing.
        /// </summary>
        private static bool Valid(Container c)
        {
            if (c == null)
                return false;
            ZNetView view = View(c);
            return view != null && view.IsValid();
        }
    }
}
