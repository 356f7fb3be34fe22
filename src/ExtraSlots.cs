using System;
using UnityEngine;

namespace DalriTia;

/// <summary>Teclas "9" e "0" usam os slots 9 e 10 do hotbar.</summary>
internal static class ExtraSlots
{
    internal static bool Enabled = true;
    private static Player Local => Player.m_localPlayer;

    /// <summary>False while anything has the keyboard: chat, console, text
    /// input, inventory or a menu.</summary>
    internal static bool CanTakeInput()
    {
        if (Chat.instance != null && Chat.instance.HasFocus())
            return false;
        if (Console.IsVisible() || TextInput.IsVisible())
            return false;
        if (InventoryGui.IsVisible() || Menu.IsVisible())
            return false;
        return true;
    }

    internal static void Tick()
    {
        try
        {
            // GetKeyDown is true only on the frame the key goes down, so this has to run every
            // frame.
            if (!Enabled || Local == null || !CanTakeInput())
                return;
            // The else means only one of the two slots is used when both keys go down on the same
            // frame.
            if (Input.GetKeyDown(KeyCode.Alpha9))
                Local.UseHotbarItem(9); // hotbar index 9 = o slot do "9"
            else if (Input.GetKeyDown(KeyCode.Alpha0))
                Local.UseHotbarItem(10); // index 10 = o slot do "0"
        }
        catch (Exception e)
        {
            Debug.LogWarning("[QOL TORDETOR] falha no atalho de poção: " + e.Message);
        }
    }
}
