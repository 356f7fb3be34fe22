/*
 * Tests game behaviour that depends on settings switched through World.Setting. Each test starts a
 * fresh World, builds the objects it needs and asserts the default outcome. Four of the five tests
 * then flip one setting inside a using block and assert the other outcome. The cape test instead
 * checks the recipe cost per quality and the Wet status.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

public class InteractionTests
{
    [Fact]
    public void SignsOpenOnlyWithShift()
    {
        World.Start();
        Player p = World.NewPlayer();
        World.Add<TextInput>();
        Sign sign = World.Add<Sign>();
        // Without the third flag set, the sign neither opens nor shows the text input.
        Assert.False(p.Interact(sign.gameObject, false, false));
        Assert.False(TextInput.IsVisible());
        Assert.True(p.Interact(sign.gameObject, false, true));
        Assert.True(TextInput.IsVisible());
        using (World.Setting("Interact", "SignRequiresShift", false)) Assert.True(p.Interact(sign.gameObject, false, false));
    }

    [Fact]
    public void BuildToolsStillHoverAndUseObjects()
    {
        World.Start();
        Player p = World.NewPlayer();
        World.Hammer(p);
        World.Add<GameCamera>();
        World.Gui();
        Container chest = World.Add<Container>();
        // Gives the chest a collider, the stub's default unit box, placed 2 units along z from the
        // origin.
        chest.gameObject.AddComponent<Collider>();
        chest.transform.position = new Vector3(0f, 0f, 2f);
        p.UpdateHover();
        Assert.Same(chest.gameObject, p.GetHoverObject());
        Assert.True(p.Interact(p.GetHoverObject(), false, false));
        Assert.True(InventoryGui.IsVisible());
        Assert.True(p.InPlaceMode());
        using (World.Setting("Interact", "HoverWithBuildTool", false))
        {
            p.UpdateHover();
            // With HoverWithBuildTool off, the same setup while holding the hammer yields no hover
            // object.
            Assert.Null(p.GetHoverObject());
        }
    }

    [Fact]
    public void TheStartUpVideoDoesNotPlay()
    {
        World.Start();
        VideoPlayer video = World.Add<VideoPlayer>();
        // With the default settings, waking the splash video leaves the player stopped.
        World.Wake<SplashVideo>(s => s.m_video = video);
        Assert.False(video.isPlaying);
        using (World.Setting("Intro", "SkipStartupVideo", false))
        {
            World.Wake<SplashVideo>(s => s.m_video = video);
            Assert.True(video.isPlaying);
        }
    }

    [Fact]
    public void ModsNoLongerTurnAchievementsOffButCheatsDo()
    {
        World.Start();
        Achievements.Unlock("ach_modded");
        // Only ach_modded is expected in the end: the unlock made while m_cheat is true is
        // dropped, and so is the one made while KeepEnabled is false.
        Console.m_cheat = true;
        Achievements.Unlock("ach_cheated");
        Console.m_cheat = false;
        using (World.Setting("Achievements", "KeepEnabled", false)) Achievements.Unlock("ach_off");
        Assert.Equal(new[] { "ach_modded" }, Achievements.s_unlocked);
    }

    [Fact]
    public void UpgradedTrollCapeCostsResinAndKeepsTheWearerDry()
    {
        World.Start();
        ItemDrop cape = World.Item("CapeTrollHide", ItemDrop.ItemData.ItemType.Shoulder, 1);
        ItemDrop hide = World.Item("TrollHide"), resin = World.Item("Resin");
        Recipe recipe = World.Recipe(cape, (hide, 10));
        StatusEffect wet = ScriptableObject.CreateInstance<StatusEffect>();
        wet.name = "Wet";
        World.Wake<ObjectDB>(db => { db.m_items.AddRange(new[] { cape.gameObject, hide.gameObject, resin.gameObject }); db.m_recipes.Add(recipe); db.m_StatusEffects.Add(wet); });
        Piece.Requirement cost = recipe.m_resources.Single(r => r.m_resItem == resin);
        // Resin costs 50 for the step to quality 4 and nothing for quality 3, so the upgrade adds
        // resin only at the top level.
        Assert.Equal((50, 0), (cost.GetAmount(4), cost.GetAmount(3)));
        Assert.Equal(4, cape.m_itemData.m_shared.m_maxQuality);

        World.Add<EnvMan>().SetEnv(new EnvSetup { m_isWet = true }, 0f);
        foreach (int quality in new[] { 4, 3 })
        {
            Player p = World.NewPlayer();
            ItemDrop.ItemData worn = World.Give(p, cape);
            worn.m_quality = quality;
            p.EquipItem(worn);
            p.UpdateEnvStatusEffects(1f);
            // Only the quality 4 cape keeps Wet away; a quality 3 cape in the same wet environment
            // still gets it.
            Assert.Equal(quality < 4, p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
        }
    }
}
