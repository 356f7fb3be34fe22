/*
 * Covers the HUD clock, the look-at ping, portal pins, shared map exploration and server settings
 * pushed to clients. Network traffic goes through ZRoutedRpc: calls the code sends are recorded in
 * m_sent, and Deliver plays an incoming call from a given peer. Per-world data lives in files
 * under Paths.ConfigPath, keyed by world uid. The tests change m_worldUID and step the engine to
 * have the previous world's data written, then switch back to have it in use again.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DalriTia;
using TMPro;
using UnityEngine;
using Xunit;

public class NetworkTests
{
    /// <summary>
    /// Returns the most recent recorded call to method, or null when none was sent.
    /// </summary>
    private static ZRoutedRpc.Sent Sent(string method) => ZRoutedRpc.instance.m_sent.LastOrDefault(s => s.Method == method);

    [Fact]
    public void ClockShowsDayAndTimeAtTheTopOfEachHud()
    {
        World.Start();
        EnvMan env = World.Add<EnvMan>();
        env.m_day = 3;
        // 0.76042 of a day is 18.25 hours, which shows as 18:15 on day 3.
        env.m_dayFraction = 0.76042f;
        foreach (int hud in new[] { 1, 2 })
        {
            Hud made = World.Add<Hud>();
            made.m_rootObject = World.Rect("root", made.transform, 1920f, 1080f).gameObject;
            made.m_healthText = World.Rect("health", made.m_rootObject.transform, 100f, 30f, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            Engine.Step();
            RectTransform clock = (RectTransform)made.m_rootObject.transform.Find("AgilityClock");
            TMP_Text text = clock.GetComponent<TMP_Text>();
            Assert.Equal(("Day 3 · 18:15", 18f), (text.text, text.fontSize));
            Assert.Equal((new Vector2(0.5f, 1f), new Vector2(0f, -12f)), (clock.anchorMin, clock.anchoredPosition));
            Object.Destroy(made.gameObject);
        }
    }

    [Fact]
    public void PingNamesWhatTheCameraSeesPinsItOnceAndRaisesABeam()
    {
        World.Start();
        Player p = World.NewPlayer();
        Chat chat = World.Add<Chat>();
        Minimap map = World.Add<Minimap>();
        World.Add<GameCamera>().transform.position = new Vector3(0f, 1f, 0f);
        MineRock5 copper = World.Add<MineRock5>();
        copper.m_name = "$piece_deposit_copper";
        copper.transform.position = new Vector3(0f, 1f, 20f);
        copper.gameObject.AddComponent<Collider>().size = new Vector3(2f, 2f, 2f);
        Localization.instance.AddWord("piece_deposit_copper", "Copper deposit");

        // The camera at height 1 faces the deposit 20 units ahead. Pressing Z names the deposit in
        // chat without pinning it.
        Input.Press(KeyCode.Z);
        Engine.Step();
        Assert.Equal("Tester: Copper deposit", chat.WorldTexts.Last().m_textMeshField.text);
        Assert.Empty(map.GetPins());
        // Pressing Y twice leaves a single pin and raises a beam, which is gone after 6 seconds.
        Input.Press(KeyCode.Y);
        Engine.Step();
        Input.Press(KeyCode.Y);
        Engine.Step();
        Minimap.PinData pin = map.GetPins().Single();
        Assert.Equal(("Copper deposit", Minimap.PinType.Icon3), (pin.m_name, pin.m_type));
        Assert.NotNull(GameObject.Find("dalritia_ping_beam"));
        Engine.Run(6f);
        Assert.Null(GameObject.Find("dalritia_ping_beam"));

        // Neither the Z press with the large map open nor the Z press while typing in chat adds
        // text, and the first ping's text has expired during the 6 seconds.
        map.m_mode = Minimap.MapMode.Large;
        Input.Press(KeyCode.Z);
        Engine.Step();
        map.m_mode = Minimap.MapMode.Small;
        chat.m_input = World.Add<TMP_InputField>();
        chat.m_input.ActivateInputField();
        Input.Press(KeyCode.Z);
        Engine.Step();
        Assert.Empty(chat.WorldTexts);
    }

    [Fact]
    public void NamedPortalsArePinnedForEveryoneAndKeptByTheHost()
    {
        World.Start();
        ZNet.instance.m_worldUID = 5100L;
        Minimap map = World.Add<Minimap>();
        Engine.Step();
        GameObject portal = new GameObject("portal_wood");
        portal.transform.position = new Vector3(100f, 0f, 50f);
        portal.AddComponent<ZNetView>();
        // Naming a portal pins it locally with Icon4 and broadcasts the pin to everybody.
        portal.AddComponent<TeleportWorld>().SetText("Home");
        Minimap.PinData pin = map.GetPins().Single();
        Assert.Equal(("Home", Minimap.PinType.Icon4), (pin.m_name, pin.m_type));
        Assert.Equal(ZRoutedRpc.Everybody, Sent("DalriTia_Pin").Target);

        // Switching the world uid writes the old world's pins file. After switching back, a map
        // request from peer 5 is answered with a package holding a count, a position and a name.
        ZNet.instance.m_worldUID = 5101L;
        Engine.Step();
        Assert.Contains("Home", File.ReadAllText(Path.Combine(Paths.ConfigPath, "qol.tordetor.5100.pins")));
        ZNet.instance.m_worldUID = 5100L;
        Engine.Step();
        ZRoutedRpc.instance.Deliver(5L, ZDOID.None, "DalriTia_MapAsk");
        ZRoutedRpc.Sent answer = Sent("DalriTia_Pins2");
        ZPackage pins = (ZPackage)answer.Parameters[0];
        Assert.Equal((5L, 1, new Vector3(100f, 0f, 50f), "Home"), (answer.Target, pins.ReadInt(), pins.ReadVector3(), pins.ReadString()));
    }

    [Fact]
    public void MapShareSendsExploredCellsTheHostKeepsAndServesThem()
    {
        World.Start();
        ZNet.instance.m_isServer = false;
        ZNet.instance.m_worldUID = 5200L;
        World.NewPlayer();
        Minimap map = World.Add<Minimap>();
        // After 5.5 seconds of running, the test explores a 100-unit circle and clears the log, so
        // what appears within the next 2.2 seconds is the exploration being sent.
        Engine.Run(5.5f);
        map.Explore(new Vector3(3000f, 0f, 3000f), 100f);
        ZRoutedRpc.instance.m_sent.Clear();
        Engine.Run(2.2f);
        ZPackage cells = (ZPackage)Sent("DalriTia_MapCells").Parameters[0];

        // As host, the cells received from peer 7 are written to the world's map file on the uid
        // switch, and the whole map is served to peer 9 on request.
        ZNet.instance.m_isServer = true;
        ZNet.instance.m_worldUID = 5201L;
        Engine.Step();
        ZNet.instance.m_worldUID = 5200L;
        Engine.Step();
        ZRoutedRpc.instance.Deliver(7L, ZDOID.None, "DalriTia_MapCells", cells);
        ZNet.instance.m_worldUID = 5201L;
        Engine.Step();
        Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "qol.tordetor.5200.map")));
        ZNet.instance.m_worldUID = 5200L;
        Engine.Step();
        ZRoutedRpc.instance.Deliver(9L, ZDOID.None, "DalriTia_MapAsk");
        ZRoutedRpc.Sent union = Sent("DalriTia_MapFull");
        Assert.Equal(9L, union.Target);

        Object.Destroy(map.gameObject);
        // A fresh client minimap that applies that package marks the point as explored by others
        // while leaving its own exploration untouched.
        Minimap joiner = World.Add<Minimap>();
        ZNet.instance.m_isServer = false;
        ZRoutedRpc.instance.Deliver(1L, ZDOID.None, "DalriTia_MapFull", union.Parameters[0]);
        joiner.WorldToPixel(new Vector3(3000f, 0f, 3000f), out int x, out int y);
        Assert.True(joiner.IsExploredByOthers(x, y));
        Assert.False(joiner.IsExplored(x, y));
    }

    [Fact]
    public void ClientsTakeTheServersGameplaySettingsForTheSession()
    {
        World.Start();
        ZPackage answer;
        using (World.Setting("Agility", "XpMultiplier", 3f))
        using (World.Setting("Mining", "XpPerHit", 5f))
        {
            ZRoutedRpc.instance.Deliver(4L, ZDOID.None, "DalriTia_CfgAsk");
            answer = (ZPackage)Sent("DalriTia_CfgSet").Parameters[0];
        }
        // Each entry is packed as section, key and value after a leading count, and the loop
        // checks every section against those that stay local.
        ZPackage read = new ZPackage(answer.GetArray());
        int count = read.ReadInt();
        for (int i = 0; i < count; i++, read.ReadString(), read.ReadString())
            Assert.DoesNotContain(read.ReadString(), new[] { "Clock", "Ping", "EquipSlots", "ServerConfig" });

        Object.Destroy(ZNet.instance.gameObject);
        Engine.Step();
        World.Wake<ZNet>(z => z.m_isServer = false);
        World.NewPlayer();
        // A new client asks for settings between 2.9 and 3.1 seconds after start, addressing the
        // request to peer 1000.
        Engine.Run(2.9f);
        Assert.Null(Sent("DalriTia_CfgAsk"));
        Engine.Run(0.2f);
        Assert.Equal(1000L, Sent("DalriTia_CfgAsk").Target);

        ZPackage clock = new ZPackage();
        clock.Write(1);
        clock.Write("Clock");
        clock.Write("FontSize");
        clock.Write("30");
        // The server's answer applies its agility and mining values. The Clock entry is ignored,
        // so the font size stays 18.
        ZRoutedRpc.instance.Deliver(1000L, ZDOID.None, "DalriTia_CfgSet", answer);
        ZRoutedRpc.instance.Deliver(1000L, ZDOID.None, "DalriTia_CfgSet", clock);
        ConfigEntryBase xp = World.Plugin.Config[new ConfigDefinition("Agility", "XpMultiplier")];
        Assert.Equal(("3", 5f), (xp.GetSerializedValue(), Mining.XpPerHit));
        Assert.Equal("18", World.Plugin.Config[new ConfigDefinition("Clock", "FontSize")].GetSerializedValue());

        // Destroying ZNet ends the session and restores the client's own values.
        Object.Destroy(ZNet.instance.gameObject);
        Engine.Step();
        Assert.Equal(("1", 1f), (xp.GetSerializedValue(), Mining.XpPerHit));
    }
}
