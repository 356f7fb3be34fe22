// The host's part of the mod loader: finds the [BepInPlugin] class, puts it on a new kept
// GameObject (so the engine runs its Awake and then its Update every frame).
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public static class Host
{
    public static BaseUnityPlugin Load(string configPath)
    {
        Paths.ConfigPath = configPath;
        Type type = typeof(DalriTia.Plugin).Assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        GameObject manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        return (BaseUnityPlugin)manager.AddComponent(type);
    }
}
