/*
 * Checks the game changes the loaded plug-in makes, each test first calling World.Start for a
 * fresh scene. Prefabs are built under the inactive root and registered by waking a ZNetScene or
 * ObjectDB that already lists them, and the tests expect the changes to show right after that.
 * Place copies a prefab so that the copy wakes with a ZDO. Private game methods are reached by
 * name through Call, and settings are flipped for a block with World.Setting, whose dispose
 * restores them. Time moves with Engine.Step and Engine.Run.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class WorldTests
{
    /// <summary>
    /// Builds a smelter prefab with a network view and one conversion entry per pair, in the order
    /// given; it stays asleep under the inactive root.
    /// </summary>
    private static Smelter SmelterPrefab(string name, params (ItemDrop from, ItemDrop to)[] conversions)
    {
        Smelter smelter = World.Prefab(name, typeof(ZNetView), typeof(Smelter)).GetComponent<Smelter>();
        foreach ((ItemDrop from, ItemDrop to) in conversions) smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
        return smelter;
    }

    /// <summary>
    /// Wakes a ZNetScene whose prefab list already holds every given object, so anything it does on
    /// wake sees them all.
    /// </summary>
    private static ZNetScene Scene(params Component[] prefabs) => World.Wake<ZNetScene>(s => s.m_prefabs.AddRange(prefabs.Select(p => p.gameObject)));

    /// <summary>
    /// The copy is made at the scene root rather than under the inactive root, so it wakes even
    /// though the prefab never does.
    /// </summary>
    private static T Place<T>(T prefab) where T : Component => Object.Instantiate(prefab.gameObject).GetComponent<T>();

    /// <summary>
    /// Finds the method by name on the target's runtime type, private ones included, and returns
    /// its result boxed.
    /// </summary>
    private static object Call(object target, string method, params object[] args) => AccessTools.Method(target.GetType(), method).Invoke(target, args);

    [Fact]
    public void ItemsWithABodyAndAColliderFloatOnce()
    {
        World.Start();
        ItemDrop iron = World.Item("IronScrap");
        // Only y is off the axis here; the float setup is expected to zero it and keep z at 0.2.
        iron.gameObject.AddComponent<Rigidbody>().centerOfMass = new Vector3(0f, -1.5f, 0.2f);
        iron.gameObject.AddComponent<Collider>();
        ItemDrop loose = World.Item("Feathers");
        loose.gameObject.AddComponent<Rigidbody>();
        ObjectDB db = World.Db(iron, loose);
        // Copying the db onto itself runs the pass a second time; a single Floating afterwards
        // shows the component is not added twice.
        db.CopyOtherDB(db);
        Assert.Single(iron.gameObject.GetComponents<Floating>());
        Assert.Equal(new Vector3(0f, 0f, 0.2f), iron.GetComponent<Rigidbody>().centerOfMass);
        // Feathers have a body but no collider, so they are expected to get no Floating.
        Assert.Null(loose.GetComponent<Floating>());
    }

    [Fact]
    public void BronzeYieldsWhatItSpends()
    {
        World.Start();
        ItemDrop bronze = World.Item("Bronze"), copper = World.Item("Copper"), tin = World.Item("Tin");
        Recipe recipe = World.Recipe(bronze, (copper, 2), (tin, 1));
        World.Wake<ObjectDB>(db => db.m_recipes.Add(recipe));
        // Two copper plus one tin give a yield of 3, the summed resource amounts, once an ObjectDB
        // wakes with the recipe.
        Assert.Equal(3, recipe.m_amount);
    }

    [Fact]
    public void BlastFurnaceSmeltsEarlierOresCheaperForOneUpdate()
    {
        World.Start();
        ItemDrop ore = World.Item("CopperOre"), copper = World.Item("Copper"), scrap = World.Item("BlackMetalScrap"), black = World.Item("BlackMetal");
        Smelter furnace = SmelterPrefab("blastfurnace", (scrap, black));
        // Registering both prefabs is expected to give the blast furnace the plain smelter's
        // conversions too, so it takes copper ore.
        Scene(SmelterPrefab("smelter", (ore, copper)), furnace);
        Assert.Contains(furnace.m_conversion, c => c.m_from == ore);

        Smelter placed = Place(furnace);
        // At two fuel per product with two fuel loaded, copper ore is expected to use one fuel and
        // black metal scrap none over the step.
        placed.m_fuelPerProduct = 2;
        ZDO zdo = placed.GetComponent<ZNetView>().GetZDO();
        foreach (string queued in new[] { "CopperOre", "BlackMetalScrap" })
        {
            // Each pass puts one item of the looped kind in the first queue slot with fresh fuel
            // before time moves.
            zdo.Set("item0", queued);
            zdo.Set(ZDOVars.s_queued, 1);
            zdo.Set(ZDOVars.s_fuel, 2f);
            Engine.Step(6f);
            Assert.Equal(queued == "CopperOre" ? 1f : 2f, zdo.GetFloat(ZDOVars.s_fuel));
            // After each pass the speed and fuel cost read 10 seconds and 2 again, so any cheaper
            // rate lasts only for that update.
            Assert.Equal((10f, 2), (placed.m_secPerProduct, placed.m_fuelPerProduct));
        }
    }

    [Fact]
    public void KilnsTakeEveryWoodByItsWeight()
    {
        World.Start();
        ItemDrop wood = World.Item("Wood"), fine = World.Item("FineWood"), coal = World.Item("Coal");
        Smelter kiln = SmelterPrefab("charcoal_kiln", (wood, coal));
        kiln.m_maxOre = 25;
        Scene(kiln, wood, fine, coal);
        // A kiln prefab set to hold 25 is expected to hold 100 once the scene wakes.
        Assert.Equal(100, kiln.m_maxOre);

        Player p = World.NewPlayer();
        ItemDrop.ItemData fineWood = World.Give(p, fine, 2);
        World.Give(p, wood, 5);
        Smelter placed = Place(kiln);
        ZDO zdo = placed.GetComponent<ZNetView>().GetZDO();
        // One add with two fine wood and five wood in the bag is expected to bring the queue count
        // to 8, not to the item count of 7.
        Assert.True((bool)Call(placed, "OnAddOre", null, p, fineWood));
        Assert.Equal(8, zdo.GetInt(ZDOVars.s_queued));

        // With 95 queued, the fine wood is refused with the full message, but a call with no item
        // still adds one plain wood into slot 95.
        zdo.Set(ZDOVars.s_queued, 95);
        Assert.False((bool)Call(placed, "OnAddOre", null, p, fineWood));
        Assert.Equal("$msg_itsfull", World.Messages.Last());
        Assert.True((bool)Call(placed, "OnAddOre", null, p, null));
        Assert.Equal(96, zdo.GetInt(ZDOVars.s_queued));
        Assert.Equal("Wood", zdo.GetString("item95"));
    }

    [Fact]
    public void SmelterBoxFeedsOreThenFuelOnceASecond()
    {
        World.Start();
        ItemDrop ore = World.Item("CopperOre"), copper = World.Item("Copper"), coal = World.Item("Coal");
        Smelter prefab = SmelterPrefab("smelter", (ore, copper));
        prefab.m_fuelItem = coal;
        Smelter smelter = Place(prefab);
        Inventory box = smelter.GetComponent<Container>().GetInventory();
        // Placing a smelter is expected to give it a 5 by 2 container.
        Assert.Equal((5, 2), (box.GetWidth(), box.GetHeight()));
        ZDO zdo = smelter.GetComponent<ZNetView>().GetZDO();

        box.AddItem(ore.gameObject, 2);
        box.AddItem(coal.gameObject, 2);
        // One item moves per second: the first step queues one ore and leaves one in the box. Once
        // the last ore is taken out, the next step moves one coal into fuel.
        Engine.Step(1f);
        Assert.Equal((1, "CopperOre"), (zdo.GetInt(ZDOVars.s_queued), zdo.GetString("item0")));
        Assert.Equal(1, box.CountItems("$item_copperore"));
        box.RemoveItem("$item_copperore", 1);
        Engine.Step(1f);
        Assert.Equal(1f, zdo.GetFloat(ZDOVars.s_fuel));
        Assert.Equal(1, box.CountItems("$item_coal"));

        InventoryGui gui = World.Gui();
        gui.Show(smelter.GetComponent<Container>());
        // The smelter's box hides take-all and stack-all, while an ordinary container shows both
        // again.
        Assert.False(gui.m_takeAllButton.gameObject.activeSelf || gui.m_stackAllButton.gameObject.activeSelf);
        gui.Show(World.Add<Container>());
        Assert.True(gui.m_takeAllButton.gameObject.activeSelf && gui.m_stackAllButton.gameObject.activeSelf);
    }

    [Fact]
    public void CookingAndFermentingShowTheTimeLeft()
    {
        World.Start();
        ItemDrop raw = World.Item("RawMeat");
        raw.m_itemData.m_shared.m_name = "$item_meat_raw";
        Localization.instance.AddWord("item_meat_raw", "Raw meat");
        Scene(raw);
        GameObject go = new GameObject("cooking_station");
        go.AddComponent<ZNetView>();
        CookingStation station = go.AddComponent<CookingStation>();
        // Three slots share one transform, and each slot's status is its index; the expected text
        // reads 0 as cooking, 1 as ready and 2 as burnt.
        station.m_slots = new[] { go.transform, go.transform, go.transform };
        station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_cookTime = 25f });
        ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
        for (int slot = 0; slot < 3; slot++)
        {
            zdo.Set("slot" + slot, "RawMeat");
            zdo.Set("slotstatus" + slot, slot);
        }
        // The float under slot0 is the time cooked: 25 needed minus 10 done gives the 15s shown.
        zdo.Set("slot0", 10f);
        Assert.Equal("Cooking station\nRaw meat: ready in 15s\nRaw meat: ready\nRaw meat: burnt\n[<color=yellow><b>E</b></color>] Cook", station.GetHoverText());

        GameObject barrel = new GameObject("fermenter");
        // The start time is 100 seconds before now, so 38m 20s left means a total of 2300 + 100 =
        // 2400 seconds.
        barrel.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-100).Ticks);
        Assert.Contains("\nReady in 38m 20s\n[", barrel.AddComponent<Fermenter>().GetHoverText());
    }

    [Fact]
    public void FiresNeverRunOut()
    {
        World.Start();
        Fireplace fire = World.Add<Fireplace>();
        // After time runs with the fire unfed, the fuel is expected to stay at 5.
        Engine.Run(10f, 1f);
        Assert.Equal(5f, fire.m_fuel);
    }

    [Fact]
    public void TreeStumpsFallInOneHit()
    {
        World.Start();
        TreeBase tree = World.Prefab("Beech1", typeof(TreeBase)).GetComponent<TreeBase>();
        tree.m_stubPrefab = World.Prefab("Beech_Stub", typeof(Destructible));
        tree.m_stubPrefab.GetComponent<Destructible>().m_health = 80f;
        Scene(tree);
        // Registering the tree is expected to drop its stub's health from 80 to 1, so one hit
        // fells it.
        Assert.Equal(1f, tree.m_stubPrefab.GetComponent<Destructible>().m_health);
    }

    [Fact]
    public void StructuresCarryThreeTimesFurther()
    {
        World.Start();
        World.Add<WearNTear>().GetMaterialProperties(out float max, out float min, out float horizontal, out float vertical);
        // Max support is expected to be 300, and the horizontal and vertical losses a third of
        // 0.125 and 0.1; the min is not checked.
        Assert.Equal((300f, 0.125f / 3f, 0.1f / 3f), (max, horizontal, vertical));
    }

    [Fact]
    public void TerrainMovesSixteenInsteadOfEight()
    {
        World.Start();
        GameObject ground = new GameObject("terrain");
        ground.AddComponent<Heightmap>();
        TerrainComp comp = ground.AddComponent<TerrainComp>();
        Heightmap map = ground.GetComponent<Heightmap>();
        // Raising by 12 at the origin gives 12 at centre sample (8, 8); levelling at y = -12 then
        // gives -12, a drop of 24 in one operation.
        comp.DoOperation(Vector3.zero, new TerrainOp.Settings { m_raise = true, m_raiseDelta = 12f });
        Assert.Equal(12f, map.GetHeight(8, 8));
        comp.DoOperation(new Vector3(0f, -12f, 0f), new TerrainOp.Settings { m_level = true });
        Assert.Equal(-12f, map.GetHeight(8, 8));
    }

    [Fact]
    public void NothingSticksInTar()
    {
        World.Start();
        // A tar volume sits at y = 5 with objects at the origin; neither an item nor a floating
        // object is expected to count as in tar.
        new GameObject("tarpit").AddComponent<LiquidVolume>().transform.position = new Vector3(0f, 5f, 0f);
        Assert.False(World.Add<ItemDrop>().InTar());
        Assert.False(World.Add<Floating>().IsInTar());
    }

    [Fact]
    public void EachPersonAboardAddsSailForce()
    {
        World.Start();
        Ship ship = World.Add<Ship>();
        Traverse.Create(ship).Field("m_players").GetValue<List<Player>>().AddRange(new[] { World.NewPlayer(), World.NewPlayer(), World.NewPlayer() });
        // Three players are pushed straight into the private list; with these arguments the force
        // is expected to be 1.75 forward only.
        Assert.Equal(new Vector3(0f, 0f, 1.75f), ship.GetSailForce(10f, 0.1f));
    }

    [Fact]
    public void TamedAnimalsObeyAndFollowThroughPortals()
    {
        World.Start();
        Player p = World.NewPlayer();
        GameObject boar = World.Prefab("Boar", typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Tameable));
        boar.GetComponent<Character>().m_tamed = true;
        Character near = Place(boar.GetComponent<Character>()), far = Place(boar.GetComponent<Character>());
        Assert.True(near.GetComponent<Tameable>().m_commandable);
        // While AllFollow is off the same pet loses the command flag; the using block puts the
        // setting back.
        using (World.Setting("Pets", "AllFollow", false)) Assert.False(near.GetComponent<Tameable>().m_commandable);

        near.transform.position = new Vector3(10f, 0f, 0f);
        // Both pets follow the player, one 10 units away and one 60 away. After teleporting
        // through two portals sharing the text home and two frames, only the near pet is expected
        // within 5 of the player, and the far one stays where it was.
        far.transform.position = new Vector3(60f, 0f, 0f);
        foreach (Character pet in new[] { near, far }) pet.GetComponent<MonsterAI>().SetFollowTarget(p.gameObject);
        GameObject here = new GameObject("portal"), there = new GameObject("portal");
        there.transform.position = new Vector3(500f, 0f, 0f);
        foreach (GameObject portal in new[] { here, there }) { portal.AddComponent<ZNetView>(); portal.AddComponent<TeleportWorld>().SetText("home"); }
        here.GetComponent<TeleportWorld>().Teleport(p);
        Engine.Step();
        Engine.Step();
        Assert.True(Vector3.Distance(near.transform.position, p.transform.position) < 5f);
        Assert.Equal(new Vector3(60f, 0f, 0f), far.transform.position);
    }

    [Fact]
    public void MistFadesByTheSettingAndWeatherFogStops()
    {
        World.Start();
        GameObject cloud = new GameObject("Mist");
        ParticleSystem particles = cloud.AddComponent<ParticleSystem>();
        cloud.AddComponent<ParticleMist>();
        using (World.Setting("Mist", "MistlandsOpacity", 50))
        {
            Engine.Step();
            // At opacity 50 the particle start colour alpha is expected to be 0.5.
            Assert.Equal(0.5f, particles.main.startColor.color.a);
        }
        Player p = World.NewPlayer();
        Collider target = World.Add<Collider>();
        target.transform.position = new Vector3(0f, 0f, 3f);
        World.Add<GameCamera>();
        // At the default setting the collider 3 units ahead is not returned as hovered. At opacity
        // 0 it is, even after five particles are emitted by hand.
        p.FindHoverObject(out GameObject blocked, out _);
        Assert.Null(blocked);
        using (World.Setting("Mist", "MistlandsOpacity", 0))
        {
            Engine.Step();
            // At opacity 0 the system is emptied and emission is off.
            Assert.Equal(0, particles.particleCount);
            Assert.False(particles.emission.enabled);
            particles.Emit(5);
            p.FindHoverObject(out GameObject seen, out _);
            Assert.Same(target.gameObject, seen);
        }

        World.Add<EnvMan>().SetEnv(new EnvSetup { m_fogDensity = 0.5f }, 0f);
        // Weather fog of 0.5 is expected to leave render fog at 0, and after a frame the ground
        // mist and distant fog emitters emit and place nothing.
        Assert.Equal(0f, RenderSettings.fogDensity);
        MistEmitter ground = World.Add<MistEmitter>();
        DistantFogEmitter banks = World.Add<DistantFogEmitter>();
        Engine.Step();
        Assert.Equal((0, 0), (ground.m_emitted, banks.m_placed));
    }

    [Fact]
    public void BuildToolsPlaceWithoutDust()
    {
        World.Start();
        Player p = World.NewPlayer();
        ItemDrop.ItemData hammer = World.Hammer(p);
        ItemDrop.ItemData axe = World.Give(p, World.Item("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1));
        foreach (ItemDrop.ItemData tool in new[] { hammer, axe })
        {
            // A fresh wall prefab per tool, each with one dust and one sound effect, so the finds
            // below see only this placement's clones or earlier sound clones.
            Piece piece = World.Prefab("piece_wall", typeof(Piece)).GetComponent<Piece>();
            piece.m_placeEffect.m_effectPrefabs = new[]
            {
                new EffectList.EffectData { m_prefab = World.Prefab("vfx_Place_wood") },
                new EffectList.EffectData { m_prefab = World.Prefab("sfx_build_hammer_wood") }
            };
            p.EquipItem(tool);
            p.PlacePiece(piece, Vector3.zero, Quaternion.identity, false);
            // The sound copy is expected for both tools, but the placement dust only with the axe,
            // not with the hammer.
            Assert.Equal((tool == axe, true), (GameObject.Find("vfx_Place_wood(Clone)") != null, GameObject.Find("sfx_build_hammer_wood(Clone)") != null));
        }
    }
}
