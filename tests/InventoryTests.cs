/*
 * Exercises an inventory with an extra bottom row for equipment, the player grid GUI, moving items
 * into nearby chests, crafting that draws on chests including chests other peers own, the craft
 * amount buttons, repair, teleport rules and the grave. Each test begins with World.Start, and
 * most call Engine.Step after creating the player, because several checks rely on a per-frame
 * update having resized the bag or built the GUI. Put, Chest and Count build the fixtures: Put
 * places a stack in an exact cell, Chest makes a networked container at a world position, and
 * Count sums stacks by shared name.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

public class InventoryTests
{
    /// <summary>
    /// Places amount of the prefab's item at cell (x, y) and returns whatever the inventory then
    /// holds in that cell, so a test keeps a handle on the stack that lives in the bag and can
    /// compare it by reference later.
    /// </summary>
    private static ItemDrop.ItemData Put(Inventory inventory, ItemDrop item, int amount, int x, int y)
    {
        inventory.AddItem(item.m_itemData, amount, x, y);
        return inventory.GetItemAt(x, y);
    }

    /// <summary>
    /// Builds a chest-like object at the given world position and feeds each (item, amount) pair
    /// through the prefab overload of AddItem, so the inventory picks the cells. The position
    /// matters because the range checks in the stash and crafting tests depend on it.
    /// </summary>
    private static Container Chest(Vector3 at, params (ItemDrop item, int amount)[] content)
    {
        GameObject go = new GameObject("piece_chest");
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        Container chest = go.AddComponent<Container>();
        foreach ((ItemDrop item, int amount) in content) chest.GetInventory().AddItem(item.gameObject, amount);
        return chest;
    }

    /// <summary>
    /// Totals every stack whose shared name matches, so two stacks of 10 wood count as 20 wherever
    /// they sit.
    /// </summary>
    private static int Count(Inventory inventory, ItemDrop item) => inventory.CountItems(item.m_itemData.m_shared.m_name);

    [Fact]
    public void EquipmentRowHoldsArmourInItsColumnsAndOnlyThere()
    {
        World.Start();
        Player p = World.NewPlayer();
        Engine.Step();
        Inventory bag = p.GetInventory();
        // The bag is 10 by 5 here, against 8 by 4 when EquipSlots is off in the rows test: two
        // extra columns, plus a bottom row y = 4 that holds equipment.
        Assert.Equal((10, 5), (bag.GetWidth(), bag.GetHeight()));

        ItemDrop.ItemData helmet = World.Give(p, World.Item("HelmetLeather", ItemType.Helmet, 1));
        ItemDrop.ItemData chest = World.Give(p, World.Item("ArmorLeatherChest", ItemType.Chest, 1));
        p.EquipItem(helmet);
        p.EquipItem(chest);
        // Equipping moves each piece into its own column of row 4, the helmet to column 0 and the
        // chest to column 1, and logs no warnings.
        Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
        Assert.Equal(new Vector2i(1, 4), chest.m_gridPos);
        Assert.Equal(new string[0], World.Warnings);
        p.UnequipItem(chest);
        // Unequipped armour leaves the reserved row for the first free ordinary cell, which is (0,
        // 0) in this otherwise empty bag.
        Assert.Equal(new Vector2i(0, 0), chest.m_gridPos);

        InventoryGui gui = World.Gui();
        gui.Show(null);
        ItemDrop.ItemData sword = World.Give(p, World.Item("SwordBronze", ItemType.OneHandedWeapon, 1));
        ItemDrop.ItemData legs = World.Give(p, World.Item("ArmorLeatherLegs", ItemType.Legs, 1));
        // Drops into row 4 are checked per column: a sword is refused at column 2, legs are
        // refused at column 3, and legs are accepted at column 2.
        Assert.False(gui.m_playerGrid.DropItem(bag, sword, 1, new Vector2i(2, 4)));
        Assert.False(gui.m_playerGrid.DropItem(bag, legs, 1, new Vector2i(3, 4)));
        Assert.True(gui.m_playerGrid.DropItem(bag, legs, 1, new Vector2i(2, 4)));
    }

    [Fact]
    public void FreeRoomLeavesTheReservedRowOut()
    {
        World.Start();
        Player p = World.NewPlayer();
        Engine.Step();
        Inventory bag = p.GetInventory();
        // A stack size of 1 makes every stone its own stack, so 40 stones fill exactly the 10 x 4
        // ordinary cells.
        ItemDrop stone = World.Item("Stone", stack: 1);
        World.Give(p, stone, 40);
        Assert.Equal(40, bag.NrOfItems());
        // Row 4 is still empty, yet the bag reports no free cell, zero empty slots and no room for
        // one more stone, because the reserved row never counts as space for ordinary items.
        Assert.Equal(new Vector2i(-1, -1), bag.FindEmptySlot(true));
        Assert.Equal(0, bag.GetEmptySlots());
        Assert.False(bag.HaveEmptySlot());
        Assert.False(bag.CanAddItem(stone.m_itemData, 1));
    }

    [Fact]
    public void RowsFollowTheSaveStrayItemsAreRescuedAndOffKeepsEverything()
    {
        World.Start();
        Player p = World.NewPlayer();
        Engine.Step();
        Inventory bag = p.GetInventory();
        ItemDrop.ItemData legs = World.Give(p, World.Item("ArmorLeatherLegs", ItemType.Legs, 1));
        legs.m_gridPos = new Vector2i(2, 4);
        // The invrows key on the player sets the number of ordinary rows. After a step the bag is
        // 6 + 1 = 7 tall, and the legs follow the equipment row from y = 4 to y = 6 while keeping
        // column 2.
        p.AddUniqueKeyValue("invrows", "6");
        Engine.Step();
        Assert.Equal(7, bag.GetHeight());
        Assert.Equal(new Vector2i(2, 6), legs.m_gridPos);
        // Going back to 4 rows brings the equipment row, and the legs with it, back to y = 4.
        p.AddUniqueKeyValue("invrows", "4");
        Engine.Step();
        Assert.Equal(new Vector2i(2, 4), legs.m_gridPos);

        ItemDrop.ItemData stray = World.Give(p, World.Item("Stone", stack: 1));
        // (9, 7) lies outside the 10 x 5 grid, and DropInvalidItems moves the stone to the first
        // free cell (0, 0) rather than dropping it.
        stray.m_gridPos = new Vector2i(9, 7);
        p.DropInvalidItems();
        Assert.Equal(new Vector2i(0, 0), stray.m_gridPos);

        // Column 9 does not exist in the 8-wide bag used when EquipSlots is off, so once the
        // setting changes both this stone and the legs in row 4 are out of bounds.
        stray.m_gridPos = new Vector2i(9, 0);
        // Inside this block EquipSlots is disabled, and the step lets the bag take its smaller
        // shape.
        using (World.Setting("EquipSlots", "Enabled", false))
        {
            Engine.Step();
            p.DropInvalidItems();
            Assert.Equal((8, 4), (bag.GetWidth(), bag.GetHeight()));
            // Both items survive and are moved inside 8 x 4, leaving 2 items and 32 - 2 = 30 empty
            // cells.
            Assert.Equal((2, 30), (bag.NrOfItems(), bag.GetEmptySlots()));
            Assert.All(bag.GetAllItems(), i => Assert.True(i.m_gridPos.x < 8 && i.m_gridPos.y < 4));
        }
    }

    [Fact]
    public void PanelGrowsByTwoCellsCentresTheGridAndShowsSlotSymbols()
    {
        World.Start();
        Player p = World.NewPlayer();
        Engine.Step();
        InventoryGui gui = World.Gui();
        gui.Show(null);
        Engine.Step();
        // The panel is 640 plus two 70-unit cells, 780 in all, so it widens by exactly the two
        // added columns.
        Assert.Equal(640f + 2 * 70f, gui.m_player.sizeDelta.x);
        List<InventoryElement> cells = Traverse.Create(gui.m_playerGrid).Field("m_elements").GetValue<List<InventoryElement>>();
        Vector3[] corners = new Vector3[4];
        gui.m_player.GetWorldCorners(corners);
        // GetWorldCorners yields the bottom-left corner first and the top-right corner third, so
        // the average of their x values is the panel's horizontal centre.
        float panel = (corners[0].x + corners[2].x) / 2f;
        ((RectTransform)cells[0].transform).GetWorldCorners(corners);
        float left = corners[0].x;
        ((RectTransform)cells[9].transform).GetWorldCorners(corners);
        // Cells 0 and 9 are the two ends of the top row, and the midpoint of their outer edges
        // must match the panel centre to one decimal.
        Assert.Equal(panel, (left + corners[2].x) / 2f, 1);
        // Cell 42 is row 4, column 2, and cell 32 is the cell above it. The equipment row sits one
        // 70-unit cell plus a 16-unit gap below row 3.
        Assert.Equal(((RectTransform)cells[32].transform).anchoredPosition.y - 70f - 16f, ((RectTransform)cells[42].transform).anchoredPosition.y, 3);
        // The tenth top-row cell is labelled 0, matching the tenth hotbar key.
        Assert.Equal("0", cells[9].transform.Find("binding").GetComponent<TMP_Text>().text);

        Engine.Step();
        // After another step the first six equipment cells, 40 to 45, each carry exactly one slot
        // symbol drawn at alpha 0.25, and columns 6 to 9 carry none.
        for (int x = 0; x < 10; x++)
        {
            Transform[] symbols = cells[40 + x].transform.Cast<Transform>().Where(t => t.name == "DalriTiaSlotIcon").ToArray();
            Assert.Equal(x < 6 ? 1 : 0, symbols.Length);
            if (x < 6) Assert.Equal(0.25f, symbols[0].GetComponent<Image>().color.a);
        }
        // The symbol in column 5 uses the Food sprite.
        Assert.Equal("Food", cells[45].transform.GetChild(0).GetComponent<Image>().sprite.name);
        using (World.Setting("EquipSlots", "SlotIcons", false))
        {
            Engine.Step();
            // Turning SlotIcons off deactivates the symbol rather than removing it, so Find still
            // returns it.
            Assert.False(cells[40].transform.Find("DalriTiaSlotIcon").gameObject.activeSelf);
        }
    }

    [Fact]
    public void KeysNineAndZeroUseTheNewSlotsAndTheHotbarShowsThem()
    {
        World.Start();
        Player p = World.NewPlayer();
        HotkeyBar bar = World.Add<HotkeyBar>();
        Engine.Step();
        ItemDrop.ItemData mead = World.Give(p, World.Item("MeadHealth", ItemType.Consumable, 10), 3);
        // Column 8 of the top row is the ninth hotbar slot, which the 9 key reaches.
        mead.m_gridPos = new Vector2i(8, 0);
        Input.Press(KeyCode.Alpha9);
        Engine.Step();
        // One of the three meads is used. The bar shows 10 elements, labels the last two 9 and 0,
        // and has the ninth element's image enabled.
        Assert.Equal(2, mead.m_stack);
        Assert.Equal(10, bar.m_elements.Count);
        Assert.Equal("9", bar.m_elements[8].transform.Find("binding").GetComponent<TMP_Text>().text);
        Assert.Equal("0", bar.m_elements[9].transform.Find("binding").GetComponent<TMP_Text>().text);
        Assert.True(bar.m_elements[8].GetComponent<Image>().enabled);

        Chat chat = World.Add<Chat>();
        chat.m_input = World.Add<TMP_InputField>();
        // While the chat input field is active the same key is ignored, so the stack stays at 2.
        chat.m_input.ActivateInputField();
        Input.Press(KeyCode.Alpha9);
        Engine.Step();
        Assert.Equal(2, mead.m_stack);
    }

    [Fact]
    public void QuickStackKeepsHotbarAmmoAndPotionsAndMergesWhatIsLeft()
    {
        World.Start();
        Player p = World.NewPlayer();
        Engine.Step();
        ItemDrop wood = World.Item("Wood");
        ItemDrop arrow = World.Item("ArrowWood", ItemType.Ammo, 100);
        ItemDrop mead = World.Item("MeadStaminaMinor", ItemType.Consumable, 10);
        // The mead gets a consume status effect, which makes it a potion in the sense the test
        // name uses.
        mead.m_itemData.m_shared.m_consumeStatusEffect = ScriptableObject.CreateInstance<StatusEffect>();
        Container chest = Chest(Vector3.zero);
        Inventory box = chest.GetInventory(), bag = p.GetInventory();
        Put(box, wood, 10, 0, 0);
        Put(box, wood, 10, 1, 0);
        Put(box, arrow, 5, 2, 0);
        Put(box, mead, 1, 3, 0);
        // Row 0 is the hotbar, so these 15 wood must stay, while the 5 wood at (0, 1) may go.
        ItemDrop.ItemData hotbarWood = Put(bag, wood, 15, 0, 0);
        Put(bag, wood, 5, 0, 1);
        Put(bag, arrow, 20, 1, 1);
        Put(bag, mead, 3, 2, 1);

        // After StackAll the bag still holds its 15 wood as the same hotbar stack object, all 20
        // arrows and all 3 meads. The box's wood merges into one stack of 10 + 10 + 5 = 25, and
        // Single proves there is only one wood entry left.
        chest.StackAll();
        Assert.Equal(15, Count(bag, wood));
        Assert.Same(hotbarWood, bag.GetItemAt(0, 0));
        Assert.Equal(20, Count(bag, arrow));
        Assert.Equal(3, Count(bag, mead));
        Assert.Equal(25, box.GetAllItems().Single(i => i.m_shared.m_name == "$item_wood").m_stack);
    }

    [Fact]
    public void StashFillsChestsInRangeNearestFirstWithOneMessage()
    {
        World.Start();
        Player p = World.NewPlayer();
        Engine.Step();
        ItemDrop wood = World.Item("Wood");
        ItemDrop stone = World.Item("Stone");
        // The chests sit 5, 10, 12 and 80 units along x, each seeded with one matching item, and
        // the chest at 80 is the one expected to stay out of range.
        Container near = Chest(new Vector3(5f, 0f, 0f), (wood, 1));
        Container far = Chest(new Vector3(10f, 0f, 0f), (wood, 1));
        Container stones = Chest(new Vector3(12f, 0f, 0f), (stone, 1));
        Container away = Chest(new Vector3(80f, 0f, 0f), (wood, 1));
        Put(p.GetInventory(), wood, 30, 0, 1);
        Put(p.GetInventory(), stone, 10, 1, 1);
        InventoryGui gui = World.Gui();
        gui.Show(null);
        Transform stash = gui.m_player.Find("DalriTiaStash");
        Assert.Equal("Stash", stash.Find("ac_text").GetComponent<TMP_Text>().text);
        // The Stash button is labelled Stash and sits below the panel's Armor element.
        Assert.True(stash.position.y < gui.m_player.Find("Armor").position.y);
        Button click = stash.Find("DalriTiaStashHit").GetComponent<Button>();

        click.onClick.Invoke();
        // Two seconds of engine time let the stash finish. All 30 wood go to the nearest chest (1
        // + 30 = 31), the farther wood chest stays at 1, 10 stones go to the stone chest (1 + 10 =
        // 11), the chest at 80 gets nothing, and a single message reports the 40 items moved.
        Engine.Run(2f);
        Assert.Equal(31, Count(near.GetInventory(), wood));
        Assert.Equal(1, Count(far.GetInventory(), wood));
        Assert.Equal(11, Count(stones.GetInventory(), stone));
        Assert.Equal(1, Count(away.GetInventory(), wood));
        Assert.Equal(new[] { "$msg_stackall 40" }, World.Messages.Where(m => m.StartsWith("$msg_stackall")));

        Put(p.GetInventory(), wood, 5, 0, 1);
        ItemDrop.ItemData held = Put(p.GetInventory(), stone, 5, 1, 1);
        // SetupDragItem is private, so it is invoked by reflection to put the 5 stones on the
        // cursor before the click.
        AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(gui, new object[] { held, p.GetInventory(), 5 });
        click.onClick.Invoke();
        // With the stones held, the click moves those 5 stones (11 to 16) while the 5 wood stay in
        // the bag, and no engine time passes in between.
        Assert.Equal(16, Count(stones.GetInventory(), stone));
        Assert.Equal(5, Count(p.GetInventory(), wood));

        foreach (Container chest in new[] { near, far, stones, away }) Object.Destroy(chest.gameObject);
        click.onClick.Invoke();
        Assert.Equal("$msg_stackall_none", World.Messages.Last());
    }

    /// <summary>
    /// Shared setup for the chest crafting tests: a recipe making an iron sword from 6 wood, a
    /// crafting station, and 2 wood in the bag, so the other 4 wood must come from chests.
    /// </summary>
    private static Recipe ChestCraftingSetup(out Player p, out ItemDrop wood)
    {
        World.Start();
        p = World.NewPlayer();
        wood = World.Item("Wood");
        ItemDrop sword = World.Item("SwordIron", ItemType.OneHandedWeapon, 1);
        Recipe recipe = World.Recipe(sword, (wood, 6));
        World.Db(wood, sword).m_recipes.Add(recipe);
        World.Add<CraftingStation>();
        World.Give(p, wood, 2);
        return recipe;
    }

    [Fact]
    public void ChestCraftingCountsAndTakesFromChestsInReach()
    {
        Recipe recipe = ChestCraftingSetup(out Player p, out ItemDrop wood);
        Container chest = Chest(new Vector3(10f, 0f, 0f), (wood, 5));
        // A second chest at 60 units and a private chest built by creator 999 are both expected to
        // add nothing.
        Chest(new Vector3(60f, 0f, 0f), (wood, 5));
        Container locked = Chest(new Vector3(0f, 0f, 10f), (wood, 5));
        locked.m_privacy = Container.PrivacySetting.Private;
        locked.gameObject.AddComponent<Piece>().SetCreator(999L);
        // A cost of 6 is met by 2 in the bag plus 5 in the reachable chest. Raising the cost to 8
        // fails, because 2 + 5 = 7 and neither the far chest nor the private chest is counted.
        Assert.True(p.HaveRequirements(recipe, false, 1));
        recipe.m_resources[0].m_amount = 8;
        Engine.Run(1f);
        Assert.False(p.HaveRequirements(recipe, false, 1));
        recipe.m_resources[0].m_amount = 6;

        InventoryGui gui = World.Gui();
        gui.Show(null);
        gui.SetRecipe(0);
        // Crafting takes the bag's 2 wood and 4 from the chest, which leaves 1 there, and one
        // UpdateRecipe with 5 seconds completes the sword.
        gui.OnCraftPressed();
        gui.UpdateRecipe(p, 5f);
        Assert.Equal(0, Count(p.GetInventory(), wood));
        Assert.Equal(1, Count(chest.GetInventory(), wood));
        Assert.Equal(1, p.GetInventory().CountItems("$item_swordiron"));

        // A craft cancelled while the bag is full keeps what it took until a slot frees up.
        World.Give(p, wood, 5);
        gui.OnCraftPressed();
        World.Give(p, World.Item("Stone", stack: 1), 39);
        // m_craftTimer is private, so Traverse sets it to -1.
        Traverse.Create(gui).Field("m_craftTimer").SetValue(-1f);
        Engine.Step();
        Assert.Equal((0, 0), (Count(p.GetInventory(), wood), Count(chest.GetInventory(), wood)));
        p.GetInventory().RemoveItem("$item_stone", 1, -1, true);
        Engine.Step();
        // The 6 is the 5 wood given before pressing plus the 1 taken from the chest, handed back
        // once the stone's cell is free.
        Assert.Equal(6, Count(p.GetInventory(), wood));
    }

    [Fact]
    public void ChestCraftingAsksAChestAnotherPeerOwns()
    {
        Recipe recipe = ChestCraftingSetup(out Player p, out ItemDrop wood);
        Container chest = Chest(new Vector3(10f, 0f, 0f), (wood, 5));
        ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
        // Peer 7 owns the chest's ZDO, so the crafter has to ask that peer instead of taking the
        // wood directly.
        zdo.SetOwner(7L);
        InventoryGui gui = World.Gui();
        gui.Show(null);
        gui.SetRecipe(0);
        gui.OnCraftPressed();
        // Single also proves that only one take was sent before any reply.
        ZRoutedRpc.Sent ask = ZRoutedRpc.instance.m_sent.Single(s => s.Method == "DalriTia_ChestTake");
        // The request names the chest, the item and the 4 wood still needed after the bag's 2.
        // Parameters[3] is passed back in each reply below.
        Assert.Equal((7L, zdo.m_uid, "$item_wood", 4), (ask.Target, ask.Zdo, (string)ask.Parameters[0], (int)ask.Parameters[1]));
        // A first reply of 0 with the last flag true makes the crafter send a second take.
        // Answering that take with 4 and false completes the sword, and exactly two takes are sent
        // in all.
        ZRoutedRpc.instance.Deliver(7L, zdo.m_uid, "DalriTia_ChestTook", ask.Parameters[3], 0, true);
        ask = ZRoutedRpc.instance.m_sent.Last(s => s.Method == "DalriTia_ChestTake");
        ZRoutedRpc.instance.Deliver(7L, zdo.m_uid, "DalriTia_ChestTook", ask.Parameters[3], 4, false);
        gui.UpdateRecipe(p, 5f);
        Assert.Equal(1, p.GetInventory().CountItems("$item_swordiron"));
        Assert.Equal(0, Count(p.GetInventory(), wood));
        Assert.Equal(2, ZRoutedRpc.instance.m_sent.Count(s => s.Method == "DalriTia_ChestTake"));

        // This peer owns a private chest: peer 7's character is served only while it built the
        // chest and stands in reach.
        Container mine = Chest(new Vector3(0f, 0f, 10f), (wood, 5));
        mine.m_privacy = Container.PrivacySetting.Private;
        Piece piece = mine.gameObject.AddComponent<Piece>();
        GameObject other = new GameObject("Player");
        other.transform.position = new Vector3(0f, 0f, 20f);
        // The other character's ZDO ties peer 7 to player id 999, the creator id the loop sets on
        // the chest.
        ZDO body = other.AddComponent<ZNetView>().GetZDO();
        body.SetOwner(7L);
        body.Set(ZDOVars.s_playerID, 999L);
        other.AddComponent<Player>();
        ZDOID id = mine.GetComponent<ZNetView>().GetZDO().m_uid;
        // Each case is (creator, player z, wood left). Creator 998 gets nothing. Creator 999
        // standing at z = 70, 60 units from the chest, also gets nothing. Creator 999 at z = 20
        // takes 2, leaving 3.
        foreach ((long creator, float z, int left) in new[] { (998L, 20f, 5), (999L, 70f, 5), (999L, 20f, 3) })
        {
            piece.SetCreator(creator);
            other.transform.position = new Vector3(0f, 0f, z);
            ZRoutedRpc.instance.Deliver(7L, id, "DalriTia_ChestTake", "$item_wood", 2, -1, 50);
            Assert.Equal(left, Count(mine.GetInventory(), wood));
        }
    }

    [Fact]
    public void RequirementShowsNeededAndAvailable()
    {
        Recipe recipe = ChestCraftingSetup(out Player p, out ItemDrop wood);
        Chest(new Vector3(10f, 0f, 0f), (wood, 5));
        RectTransform line = World.Rect("res", null, 100f, 20f);
        TMP_Text amount = World.Rect("res_amount", line, 100f, 20f, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        // The line shows 6 needed and 7 available: 2 in the bag plus 5 in the chest.
        Assert.True(InventoryGui.SetupRequirement(line, recipe.m_resources[0], p, true, 1));
        Assert.Equal("6 (7)", amount.text);
    }

    [Fact]
    public void RecipeFilterKeepsMatchingNamesAndClearsOnHide()
    {
        World.Start();
        Player p = World.NewPlayer();
        RectTransform dialog = World.Rect("TextInput", null, 400f, 100f);
        dialog.gameObject.AddComponent<TextInput>();
        World.Rect("InputField", dialog, 300f, 30f, typeof(TMP_InputField));
        ItemDrop bronze = World.Item("Bronze"), nails = World.Item("BronzeNails"), arrow = World.Item("ArrowWood");
        Localization.instance.AddWord("item_bronze", "Bronze");
        Localization.instance.AddWord("item_bronzenails", "Bronze nails");
        Localization.instance.AddWord("item_arrowwood", "Wood arrow");
        World.Db(bronze, nails, arrow).m_recipes.AddRange(new[] { World.Recipe(bronze), World.Recipe(nails), World.Recipe(arrow) });
        Chat chat = World.Add<Chat>();
        InventoryGui gui = World.Gui();
        gui.Show(null);
        TMP_InputField box = gui.m_recipeListRoot.parent.parent.Find("DalriTiaRecipeFilter").GetComponent<TMP_InputField>();
        // bron matches the localized names Bronze and Bronze nails but not Wood arrow, and the
        // list keeps recipe order.
        box.text = "bron";
        Assert.Equal(new[] { bronze, nails }, gui.m_availableRecipes.Select(r => r.Recipe.m_item));
        // Focusing the filter box is reported as chat focus.
        box.ActivateInputField();
        Assert.True(chat.HasFocus());
        // Hiding clears the filter text, and the next Show lists all three recipes again.
        gui.Hide();
        Assert.Equal("", box.text);
        gui.Show(null);
        Assert.Equal(3, gui.m_availableRecipes.Count);
    }

    [Fact]
    public void CraftAmountKeysChooseHowManyTheGameCrafts()
    {
        World.Start();
        Player p = World.NewPlayer();
        ItemDrop wood = World.Item("Wood");
        ItemDrop arrow = World.Item("ArrowWood", ItemType.Ammo, 100);
        World.Db(wood, arrow).m_recipes.Add(World.Recipe(arrow, (wood, 2)));
        World.Give(p, wood, 10);
        InventoryGui gui = World.Gui();
        gui.Show(null);
        gui.SetRecipe(0);
        gui.UpdateRecipe(p, 0.1f);
        Button more = gui.m_craftButton.transform.parent.Find("DalriTiaMore").GetComponent<Button>();
        Button less = gui.m_craftButton.transform.parent.Find("DalriTiaLess").GetComponent<Button>();
        // Nine presses ask for 10 crafts, but 10 wood at 2 per craft affords only 5.
        for (int i = 0; i < 9; i++) more.onClick.Invoke();
        gui.UpdateRecipe(p, 0.1f);
        Assert.Equal(5, gui.m_multiCraftAmount);
        // Two presses of less bring the amount to 3. Crafting 3 arrows costs 6 wood, leaving 4.
        less.onClick.Invoke();
        less.onClick.Invoke();
        gui.UpdateRecipe(p, 0.1f);
        gui.OnCraftPressed();
        gui.UpdateRecipe(p, 5f);
        Assert.Equal(3, Count(p.GetInventory(), arrow));
        Assert.Equal(4, Count(p.GetInventory(), wood));
        // 4 + 36 = 40 wood would afford 20 crafts, so here MaxAmount 6 is what caps the amount.
        World.Give(p, wood, 36);
        using (World.Setting("CraftAmount", "MaxAmount", 6))
        {
            gui.Show(null);
            gui.SetRecipe(0);
            gui.UpdateRecipe(p, 0.1f);
            for (int i = 0; i < 9; i++) more.onClick.Invoke();
            gui.UpdateRecipe(p, 0.1f);
            Assert.Equal(6, gui.m_multiCraftAmount);
            gui.OnCraftPressed();
            gui.UpdateRecipe(p, 5f);
        }
        // The bag ends with 3 + 6 = 9 arrows and 40 - 6 x 2 = 28 wood.
        Assert.Equal(9, Count(p.GetInventory(), arrow));
        Assert.Equal(28, Count(p.GetInventory(), wood));
    }

    [Fact]
    public void OneRepairStepRepairsEveryWornItem()
    {
        World.Start();
        Player p = World.NewPlayer();
        p.m_currentStation = World.Add<CraftingStation>();
        ItemDrop.ItemData[] worn = Enumerable.Range(0, 3).Select(i => World.Give(p, World.Item("Sword" + i, ItemType.OneHandedWeapon, 1))).ToArray();
        foreach (ItemDrop.ItemData item in worn) item.m_durability = 10f;
        // A single UpdateRepair call brings all three swords from 10 to 100 durability, not just
        // one.
        World.Gui().UpdateRepair();
        Assert.All(worn, i => Assert.Equal(100f, i.m_durability));
    }

    [Fact]
    public void PortalsTakeEverythingButTheHighestTier()
    {
        World.Start();
        Player p = World.NewPlayer();
        ItemDrop ore = World.Item("CopperOre");
        ore.m_itemData.m_shared.m_teleportable = false;
        World.Give(p, ore, 5);
        // CopperOre is marked not teleportable, yet the bag stays teleportable, the tooltip has no
        // no-teleport line, and no grid cell shows the no-teleport marker.
        Assert.True(p.GetInventory().IsTeleportable());
        Assert.DoesNotContain("$item_noteleport", ItemDrop.ItemData.GetTooltip(ore.m_itemData, 1, false, 0f, -1, false));
        World.Gui().Show(null);
        Assert.All(Object.FindObjectsOfType<InventoryElement>(), e => Assert.False(e.m_noteleport.enabled));

        ItemDrop egg = World.Item("DragonEgg");
        egg.m_itemData.m_shared.m_teleportable = false;
        // An unteleportable item with tool tier 1000 does block teleporting.
        egg.m_itemData.m_shared.m_toolTier = 1000;
        World.Give(p, egg);
        Assert.False(p.GetInventory().IsTeleportable());
    }

    [Fact]
    public void GraveFitsTheWholeBagOrIsNotMadeAtAll()
    {
        World.Start();
        Player p = World.NewPlayer();
        p.m_tombstone = World.Prefab("Player_tombstone", typeof(TombStone), typeof(Container));
        Engine.Step();
        // Cell (9, 4) is the last cell of the equipment row, so a grave can keep the stone in
        // place only if it has the full 10 x 5 shape.
        World.Give(p, World.Item("Stone"), 5).m_gridPos = new Vector2i(9, 4);
        using (World.Setting("Grave", "KeepInventory", true))
        {
            // With KeepInventory on, death makes no tombstone and the stone stays in the bag.
            p.OnDeath();
            Assert.Empty(Object.FindObjectsOfType<TombStone>());
            Assert.Equal(1, p.GetInventory().NrOfItems());
        }
        // With KeepInventory off, the grave takes the bag's 10 x 5 shape, keeps the stone at (9,
        // 4), and the bag ends empty.
        p.OnDeath();
        Inventory grave = Object.FindObjectOfType<TombStone>().GetComponent<Container>().GetInventory();
        Assert.Equal((10, 5), (grave.GetWidth(), grave.GetHeight()));
        Assert.Equal(5, grave.GetItemAt(9, 4).m_stack);
        Assert.Equal(0, p.GetInventory().NrOfItems());
    }
}
