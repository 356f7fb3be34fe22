/*
 * Checks the added skills and the stamina, food, rest, swimming and item tweaks against fixed
 * numbers. Skill levels are read and set through World.Level, and Hit builds HitData for a given
 * attacker and tool tier so that boosts can be seen on the hit itself. Several effects are applied
 * per frame, so tests step the engine after changing a level or setting and before asserting.
 */
using System.Linq;
using DalriTia;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class SkillTests
{
    /// <summary>
    /// The default tier 2 is above the minimum of 1 given to the rock and the tree, so only the
    /// tier 0 cases fall below it.
    /// </summary>
    private static HitData Hit(Character attacker, float pickaxe = 0f, float chop = 0f, int tier = 2)
    {
        HitData hit = new HitData { m_toolTier = tier };
        hit.m_damage.m_pickaxe = pickaxe;
        hit.m_damage.m_chop = chop;
        hit.SetAttacker(attacker);
        return hit;
    }

    [Fact]
    public void AgilityRegistersItsSkillsRaisesWithRunsAndBoostsMoveAndFalls()
    {
        World.Start();
        Player p = World.NewPlayer();
        // Every id in this range of seven must be registered and valid, and the first id localizes
        // as Agility.
        for (int id = 715293104; id <= 715293110; id++)
        {
            Assert.Contains(p.GetSkills().m_skills, d => (int)d.m_skill == id);
            Assert.True(p.GetSkills().IsSkillValid((Skills.SkillType)id));
        }
        Assert.Equal("Agility", Localization.instance.Localize("$skill_715293104"));
        // One point of Run raises Agility by one point.
        p.RaiseSkill(Skills.SkillType.Run, 1f);
        Assert.Equal(1f, World.Level(p, World.Agility));

        World.Level(p, World.Agility, 50f);
        Engine.Step();
        // At level 50 the run, base, walk and jump values take these boosted figures once a step
        // applies them.
        Assert.Equal(8.05f, p.m_runSpeed, 3);
        Assert.Equal(4.6f, p.m_speed, 3);
        Assert.Equal(1.84f, p.m_walkSpeed, 3);
        Assert.Equal(9.4f, p.m_jumpForce, 3);

        World.Level(p, World.Agility, 100f);
        HitData fall = new HitData { m_hitType = HitData.HitType.Fall };
        fall.m_damage.m_damage = 100f;
        // At level 100 a 100-point fall hurts the player for 14.8, while a plain Character takes
        // the full 100.
        p.Damage(fall);
        Assert.Equal(14.8f, fall.m_damage.m_damage, 1);
        HitData other = new HitData { m_hitType = HitData.HitType.Fall };
        other.m_damage.m_damage = 100f;
        World.Add<Character>().Damage(other);
        Assert.Equal(100f, other.m_damage.m_damage);
    }

    [Fact]
    public void AgilityLevelsSurviveASaveAndLoad()
    {
        World.Start();
        Player p = World.NewPlayer();
        World.Level(p, World.Agility, 30f);
        ZPackage saved = new ZPackage();
        p.GetSkills().Save(saved);
        Player next = World.NewPlayer();
        // Loading the saved skills into a second player through a fresh package keeps level 30, so
        // Agility is part of the saved skill data.
        next.GetSkills().Load(new ZPackage(saved.GetArray()));
        Assert.Equal(30f, World.Level(next, World.Agility));
    }

    [Fact]
    public void ExplorationPaysNewPixelsCappedAndWidensTheRadius()
    {
        World.Start();
        Player p = World.NewPlayer();
        Minimap map = World.Add<Minimap>();
        Engine.Step();
        Engine.Step();
        float start = World.Level(p, World.Exploring);
        map.Explore(new Vector3(5000f, 0f, 0f), 300f);
        Engine.Step();
        // 81 newly explored pixels pay 0.002 each. The huge second circle pays only 2, which is
        // the cap.
        Assert.Equal(start + 81 * 0.002f, World.Level(p, World.Exploring), 3);
        map.Explore(new Vector3(-3000f, 0f, -3000f), 3000f);
        Engine.Step();
        Assert.Equal(start + 81 * 0.002f + 2f, World.Level(p, World.Exploring), 3);

        World.Level(p, World.Exploring, 50f);
        Engine.Step();
        // Level 50 widens the explore radius to 150, and with the skill disabled the radius falls
        // back to 100.
        Assert.Equal(150f, map.m_exploreRadius, 3);
        using (World.Setting("Exploration", "Enabled", false))
        {
            Engine.Step();
            Assert.Equal(100f, map.m_exploreRadius);
        }
    }

    [Fact]
    public void MiningBoostsTheLocalPickaxeAndMayShatterTheVein()
    {
        World.Start();
        Player p = World.NewPlayer();
        World.Level(p, Mining.Skill, 50f);
        MineRock5 rock = World.Add<MineRock5>();
        rock.m_minToolTier = 1;
        // At level 50 a 10-point pickaxe hit does 17.5, which is 1.75 times the base, and pays one
        // Mining level plus 0.2 Strength.
        rock.Damage(Hit(p, pickaxe: 10f));
        Assert.Equal(100f - 17.5f, rock.m_health, 3);
        Assert.Equal(51f, World.Level(p, Mining.Skill));
        Assert.Equal(0.2f, World.Level(p, Strength.Skill), 3);

        // Random.Fixed = 0 forces the shatter roll: the hit's pickaxe damage exceeds 17000, its
        // radius becomes 8, and a message appears.
        UnityEngine.Random.Fixed = 0f;
        HitData shatter = Hit(p, pickaxe: 10f);
        rock.Damage(shatter);
        Assert.True(shatter.m_damage.m_pickaxe > 17000f);
        Assert.Equal(8f, shatter.m_radius);
        Assert.Contains("Vein shattered!", World.Messages);

        // A tier 0 hit, below the rock's minimum of 1, and a hit from another character both keep
        // their 10 unchanged.
        HitData low = Hit(p, pickaxe: 10f, tier: 0);
        HitData foreign = Hit(World.Add<Character>(), pickaxe: 10f);
        rock.Damage(low);
        World.Add<MineRock>().Damage(foreign);
        Assert.Equal(10f, low.m_damage.m_pickaxe);
        Assert.Equal(10f, foreign.m_damage.m_pickaxe);
    }

    [Fact]
    public void WoodcuttingBoostsTheLocalAxeAndMayFellInOneStrike()
    {
        World.Start();
        Player p = World.NewPlayer();
        World.Level(p, Woodcutting.Skill, 50f);
        TreeBase tree = World.Add<TreeBase>();
        tree.m_minToolTier = 1;
        // Chopping uses the same 1.75 factor (100 - 17.5) and pays one Woodcutting level.
        tree.Damage(Hit(p, chop: 10f));
        Assert.Equal(100f - 17.5f, tree.m_health, 3);
        Assert.Equal(51f, World.Level(p, Woodcutting.Skill));

        UnityEngine.Random.Fixed = 0f;
        // With the roll forced to 0, the log is hit first, and the next strike on the tree takes
        // its health below zero and shows the felling message.
        World.Add<TreeLog>().Damage(Hit(p, chop: 10f));
        tree.Damage(Hit(p, chop: 10f));
        Assert.True(tree.m_health < 0f);
        Assert.Contains("Felled in one strike!", World.Messages);

        HitData low = Hit(p, chop: 10f, tier: 0);
        HitData foreign = Hit(World.Add<Character>(), chop: 10f);
        tree.Damage(low);
        tree.Damage(foreign);
        Assert.Equal(10f, low.m_damage.m_chop);
        Assert.Equal(10f, foreign.m_damage.m_chop);
    }

    [Fact]
    public void VitalityPaysHealthReallyHealedAndRaisesMaximums()
    {
        World.Start();
        Player other = World.NewPlayer();
        Player p = World.NewPlayer();
        p.SetHealth(0f);
        // Healing 40 from empty pays 0.8, which is 0.02 per point. The next two heals bring the
        // total to 2, the rate for 100 points, far less than the 150 requested. The player made
        // first, other, gains nothing.
        p.Heal(40f);
        Assert.Equal(0.8f, World.Level(p, Vitality.Skill), 3);
        p.Heal(100f);
        p.Heal(10f);
        Assert.Equal(2f, World.Level(p, Vitality.Skill), 3);
        other.SetHealth(0f);
        other.Heal(40f);
        Assert.Equal(0f, World.Level(other, Vitality.Skill));

        // Level 50 raises a maximum of 100 to 125 for both health and stamina, while other keeps
        // 100.
        World.Level(p, Vitality.Skill, 50f);
        p.SetMaxHealth(100f, false);
        p.SetMaxStamina(100f, false);
        other.SetMaxHealth(100f, false);
        Assert.Equal(125f, p.GetMaxHealth(), 3);
        Assert.Equal(125f, p.GetMaxStamina(), 3);
        Assert.Equal(100f, other.GetMaxHealth());
    }

    [Fact]
    public void StrengthCarriesMoreAndTrainsOnLoadAndEffort()
    {
        World.Start();
        Player p = World.NewPlayer();
        World.Level(p, Strength.Skill, 50f);
        Assert.Equal(375f, p.GetMaxCarryWeight(), 3);

        World.Level(p, Strength.Skill, 0f);
        // 250 stones in a single stack, moving at 2 units per second for 1.2 seconds, train
        // Strength by at least 0.2. A Swords raise then adds exactly 0.2 more.
        World.Give(p, World.Item("Stone", stack: 500), 250);
        p.m_body.linearVelocity = new Vector3(2f, 0f, 0f);
        Engine.Run(1.2f);
        Assert.True(World.Level(p, Strength.Skill) >= 0.2f - 1e-4f);

        float before = World.Level(p, Strength.Skill);
        p.RaiseSkill(Skills.SkillType.Swords, 1f);
        Assert.Equal(before + 0.2f, World.Level(p, Strength.Skill), 3);
    }

    [Fact]
    public void CraftingDiscountsCostsSpeedsTheTimerAndPaysCraftsAndBuilds()
    {
        World.Start();
        Player p = World.NewPlayer();
        World.Level(p, Crafting.Skill, 50f);
        // At level 50 a cost of 10 drops to 9 while a cost of 1 stays 1. A piece costing 10 can
        // then be built with 9 wood, and its stored amount stays 10.
        Assert.Equal(9, new Piece.Requirement { m_amount = 10 }.GetAmount(1));
        Assert.Equal(1, new Piece.Requirement { m_amount = 1 }.GetAmount(1));

        ItemDrop wood = World.Item("Wood");
        Piece piece = World.Prefab("piece_wall", typeof(Piece)).GetComponent<Piece>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } };
        World.Give(p, wood, 9);
        Assert.True(p.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        Assert.Equal(10, piece.m_resources[0].m_amount);

        ItemDrop club = World.Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        ObjectDB db = World.Db(club);
        db.m_recipes.Add(World.Recipe(club));
        InventoryGui gui = World.Gui();
        gui.Show(null);
        gui.SetRecipe(0);
        gui.OnCraftPressed();
        // After 0.3 seconds the timer reads 0.4, ahead of the elapsed time, and the club is made
        // on the next update. The craft and the GetBuildStamina call together bring the level from
        // 50 to 50.4.
        gui.UpdateRecipe(p, 0.3f);
        Assert.Equal(0.4f, Traverse.Create(gui).Field("m_craftTimer").GetValue<float>(), 3);
        gui.UpdateRecipe(p, 3f);
        Assert.Single(p.GetInventory().GetAllItems(), i => i.m_shared.m_name == "$item_club");
        p.GetBuildStamina();
        Assert.Equal(50.4f, World.Level(p, Crafting.Skill), 3);
    }

    [Fact]
    public void ArcheryEasesTheBowAndTightensTheBurstOnlyWhileItFlies()
    {
        World.Start();
        Player p = World.NewPlayer();
        World.Level(p, Skills.SkillType.Bows, 60f);
        ItemDrop.ItemData bow = World.Give(p, World.Item("Bow", ItemDrop.ItemData.ItemType.Bow, 1));
        bow.m_shared.m_skillType = Skills.SkillType.Bows;
        bow.m_shared.m_attack.m_drawStaminaDrain = 10f;
        // The attack being fired is a copy of the bow's, apart from the bow's own.
        Attack attack = new Attack { m_attackStamina = 10f, m_projectileAccuracyMin = 2f, m_character = p, m_weapon = bow };
        // Bows at level 60 cut the draw drain and the attack stamina from 10 to 7. Firing spreads
        // by 5.2 yet leaves accuracy at 10 on both attacks afterwards, and a sword's drain stays
        // 10.
        Assert.Equal(7f, bow.GetDrawStaminaDrain(), 3);
        Assert.Equal(7f, attack.GetAttackStamina(), 3);
        attack.FireProjectileBurst();
        Assert.Equal(5.2f, attack.m_lastSpread, 3);
        Assert.Equal((10f, 10f), (attack.m_projectileAccuracy, bow.m_shared.m_attack.m_projectileAccuracy));

        ItemDrop.ItemData sword = World.Give(p, World.Item("Sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1));
        sword.m_shared.m_attack.m_drawStaminaDrain = 10f;
        Assert.Equal(10f, sword.GetDrawStaminaDrain());
    }

    [Fact]
    public void FreeMovementZeroesMoveCostsAndGivesThemBackWhenOff()
    {
        World.Start();
        Player p = World.NewPlayer();
        Engine.Step();
        // With FreeMovement on, after a step the run, jump and both swim costs are 0. Turning it
        // off restores 10, 10, 5 and 2.
        Assert.Equal(new[] { 0f, 0f, 0f, 0f }, new[] { p.m_runStaminaDrain, p.m_jumpStaminaUsage, p.m_swimStaminaDrainMinSkill, p.m_swimStaminaDrainMaxSkill });
        using (World.Setting("Stamina", "FreeMovement", false))
        {
            Engine.Step();
            Assert.Equal(new[] { 10f, 10f, 5f, 2f }, new[] { p.m_runStaminaDrain, p.m_jumpStaminaUsage, p.m_swimStaminaDrainMinSkill, p.m_swimStaminaDrainMaxSkill });
        }
    }

    [Fact]
    public void BuildToolsCostNoStaminaAndNoWear()
    {
        World.Start();
        Player p = World.NewPlayer();
        ItemDrop.ItemData hammer = World.Hammer(p);
        // With the hammer, spending 10 stamina leaves 50, building costs no stamina or durability,
        // and a repair leaves the hammer at 100.
        p.UseStamina(10f);
        Assert.Equal(50f, p.GetStamina());
        Assert.Equal(0f, p.GetBuildStamina());
        Assert.Equal(0f, p.GetPlaceDurability());
        p.Repair(hammer, World.Add<Piece>());
        Assert.Equal(100f, hammer.m_durability);
    }

    [Fact]
    public void SwimmingKeepsWhatIsEquippedInHand()
    {
        World.Start();
        Player p = World.NewPlayer();
        // A swim timer of 0 marks the player as swimming. Equipping the axe still succeeds, does
        // not reset the timer, and the next equipment update keeps the axe in hand.
        p.m_swimTimer = 0f;
        p.m_lastGroundTouch = 1f;
        ItemDrop.ItemData axe = World.Give(p, World.Item("Axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1));
        Assert.True(p.EquipItem(axe));
        Assert.Equal(0f, p.m_swimTimer);
        p.UpdateEquipment(0.1f);
        Assert.Same(axe, p.m_rightItem);
    }

    [Fact]
    public void WakingGivesRestedByComfort()
    {
        World.Start();
        StatusEffect rested = ScriptableObject.CreateInstance<StatusEffect>();
        rested.name = "Rested";
        rested.m_ttl = 100f;
        World.Wake<ObjectDB>(db => db.m_StatusEffects.Add(rested));
        Player p = World.NewPlayer();
        // Comfort 5 gives Rested a duration of 3000, in place of the 100 set on the registered
        // effect.
        p.m_comfortLevel = 5;
        p.SetSleeping(true);
        p.SetSleeping(false);
        Assert.Equal(3000f, p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested).m_ttl);
    }

    [Fact]
    public void EatenFoodNeverDecays()
    {
        World.Start();
        Player p = World.NewPlayer();
        Hud hud = World.Add<Hud>();
        hud.m_foodIcons = new[] { World.Rect("food0", hud.transform, 32f, 32f, typeof(UnityEngine.UI.Image)).GetComponent<UnityEngine.UI.Image>() };
        ItemDrop meat = World.Item("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 20);
        meat.m_itemData.m_shared.m_food = 30f;
        meat.m_itemData.m_shared.m_foodStamina = 10f;
        meat.m_itemData.m_shared.m_foodBurnTime = 100f;
        p.ConsumeItem(p.GetInventory(), World.Give(p, meat));
        // Fifty 1-second steps, half the 100-second burn time, leave the food at its full 30
        // health and 10 stamina, max health at 25 + 30, and the icon white.
        Engine.Run(50f, 1f);
        Player.Food food = p.GetFoods().Single();
        Assert.Equal(30f, food.m_health);
        Assert.Equal(10f, food.m_stamina);
        Assert.Equal(25f + 30f, p.GetMaxHealth());
        Assert.Equal(Color.white, hud.m_foodIcons[0].color);
    }

    [Fact]
    public void FoodInTheFoodColumnsIsEatenWhenItsEffectIsNotActive()
    {
        World.Start();
        Player p = World.NewPlayer();
        Engine.Step();
        ItemDrop.ItemData meat = World.Give(p, World.Item("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 20), 2);
        meat.m_shared.m_food = 30f;
        // Cell (3, 4) is in the equipment row. Within 0.6 seconds one meat is eaten, and another
        // second eats nothing more while its food is active.
        meat.m_gridPos = new Vector2i(3, 4);
        Engine.Run(0.6f);
        Assert.Single(p.GetFoods());
        Assert.Equal(1, meat.m_stack);
        Engine.Run(1f);
        Assert.Equal(1, meat.m_stack);
    }

    [Fact]
    public void GemadaDivinaIsRegisteredDrunkAndHoldsTheWalkerOnTheWater()
    {
        World.Start();
        ItemDrop mead = World.Item("MeadSwimmer", ItemDrop.ItemData.ItemType.Consumable, 10);
        ItemDrop egg = World.Item("DragonEgg");
        GameObject cauldron = World.Prefab("piece_cauldron", typeof(CraftingStation));
        ObjectDB db = World.Db(mead, egg);
        World.Wake<ZNetScene>(s => s.m_prefabs.Add(cauldron));
        // Registration adds the item, named Gemada Divina, and a recipe that needs only the dragon
        // egg and is made at the cauldron, while MeadSwimmer keeps its own name.
        GameObject gemada = db.GetItemPrefab("DalriTiaGemadaDivina");
        Recipe recipe = db.m_recipes.Single(r => r.name == "Recipe_DalriTiaGemadaDivina");
        Assert.Equal("Gemada Divina", gemada.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        Assert.Equal("$item_meadswimmer", mead.m_itemData.m_shared.m_name);
        Assert.Same(egg, recipe.m_resources.Single().m_resItem);
        Assert.Equal("piece_cauldron", recipe.m_craftingStation.name);

        // The drinker starts at y = 29, falling at 2 units per second, and two steps after
        // drinking stands at 30.05. The drink is active as a status effect under the hash of its
        // name, and its recipe becomes known.
        Player p = World.NewPlayer(new Vector3(0f, 29f, 0f));
        p.m_lastGroundTouch = 1f;
        p.m_body.linearVelocity = new Vector3(0f, -2f, 0f);
        World.Give(p, egg);
        p.GetInventory().AddItem(gemada, 1);
        p.ConsumeItem(p.GetInventory(), p.GetInventory().GetAllItems().Last());
        Assert.True(p.GetSEMan().HaveStatusEffect("DalriTiaGemadaDivina".GetStableHashCode()));
        Engine.Step();
        Engine.Step();
        Assert.Equal(30.05f, p.transform.position.y, 3);
        Assert.True(p.IsRecipeKnown("Gemada Divina"));
    }
}
