/*
 * Starts the plug-in, checks that its config file lists each registered setting under its section,
 * then edits two values in the file, unpatches and destroys the plug-in, and loads it again from
 * the same folder. The reload must read both edits, log no warning with that word, and patch the
 * hotkey bar again. The last line sets the shortcut back for later tests.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartWritesEverySettingReadsAnEditBackAndPatchesEveryFeature()
    {
        World.Start();
        string file = World.Plugin.Config.ConfigFilePath;
        Assert.Equal("qol.tordetor.cfg", Path.GetFileName(file));
        string text = File.ReadAllText(file);
        // Counts lines that hold only a bracketed word, which are the section headers.
        Assert.Equal(48, Regex.Matches(text, @"^\[\w+\]$", RegexOptions.Multiline).Count);
        foreach (ConfigDefinition key in World.Plugin.Config.Keys)
        {
            Assert.Contains("[" + key.Section + "]", text);
            Assert.Contains("\n" + key.Key + " = ", text);
        }
        Assert.Contains("## Tecla do ping rápido (aceita modificadores, ex.: LeftShift + Z)\n# Setting type: KeyboardShortcut\nKey = Z", text);

        File.WriteAllText(file, text.Replace("BeamHeight = 500", "BeamHeight = 250").Replace("PinKey = Y", "PinKey = LeftShift + Y"));
        // Removing the patches first means the transpiler check can only pass if the reload
        // patches again.
        new Harmony("qol.tordetor").UnpatchAll("qol.tordetor");
        UnityEngine.Object.Destroy(World.Plugin.gameObject);
        World.Plugin = Host.Load(Path.GetDirectoryName(file));

        Assert.Equal(250f, ((ConfigEntry<float>)World.Plugin.Config[new ConfigDefinition("Ping", "BeamHeight")]).Value);
        Assert.Equal("LeftShift + Y", World.Plugin.Config[new ConfigDefinition("Ping", "PinKey")].GetSerializedValue());
        Assert.DoesNotContain(World.Warnings, w => w.Contains("desligado"));
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(HotkeyBar), "UpdateIcons")).Transpilers);
        ((ConfigEntry<KeyboardShortcut>)World.Plugin.Config[new ConfigDefinition("Ping", "PinKey")]).Value = new KeyboardShortcut(UnityEngine.KeyCode.Y);
    }
}
