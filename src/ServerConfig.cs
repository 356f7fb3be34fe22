/*
 * Keeps a client's gameplay settings in step with the server's. Tick, driven with the frame time,
 * registers two routed RPCs on each new RPC instance and, on a client with a local player, asks
 * the server once after a short delay. The server answers in OnAsk with the serialized values of
 * every entry in the gameplay sections, and OnSet writes them into the client's config while
 * remembering each entry's first local value. When the RPC instance goes away, Restore writes
 * those values back and the request and its delay start over.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    internal static class ServerConfig
    {
        private const string RpcAsk = "DalriTia_CfgAsk";
        private const string RpcSet = "DalriTia_CfgSet";
        private const float AskDelay = 3f;

        /// <summary>
        /// Config sections that are synced; any section not listed stays local on both sides.
        /// </summary>
        private static readonly string[] Gameplay =
        {
            "Agility", "Archery", "AutoRepair", "BuildTools", "ChestCrafting", "Crafting", "Exploration",
            "Fires", "Float", "Food", "Mining", "Pets", "Rested", "Strength", "Teleport", "Vitality", "Woodcutting"
        };

        internal static bool Enabled = true;

        /// <summary>
        /// Local value of each entry from before the first server value touched it; filled only in
        /// OnSet and emptied in Restore.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, string> original = new Dictionary<ConfigDefinition, string>();
        /// <summary>
        /// RPC instance the handlers were last registered on, so they are registered again only
        /// when that instance changes.
        /// </summary>
        private static ZRoutedRpc registeredOn;
        private static bool asked;
        private static bool applied;
        private static float timer;

        private static bool OnServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        private static bool IsGameplay(string section)
        {
            return Array.IndexOf(Gameplay, section) >= 0;
        }

        internal static void Tick(float dt)
        {
            try
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null || Plugin.Cfg == null)
                {
                    // Without an RPC instance the server's values are undone, and the next
                    // instance starts a fresh request after the full delay.
                    if (applied) Restore();
                    asked = false;
                    timer = 0f;
                    return;
                }

                if (registeredOn != rpc)
                {
                    rpc.Register(RpcAsk, OnAsk);
                    rpc.Register<ZPackage>(RpcSet, OnSet);
                    registeredOn = rpc;
                }

                if (!Enabled || OnServer || asked || Player.m_localPlayer == null) return;

                // Time accumulates only while a local player exists; with the 3 s delay at 60
                // frames per second the request goes out on about the 180th frame, and asked stops
                // any repeat.
                timer += dt;
                if (timer < AskDelay) return;
                asked = true;

                rpc.InvokeRoutedRPC(RpcAsk);
                Debug.Log("[QOL TORDETOR] configuração pedida ao servidor");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha na configuração do servidor: " + e.Message);
            }
        }

        private static void OnAsk(long sender)
        {
            try
            {
                if (!OnServer || Plugin.Cfg == null) return;

                List<ConfigDefinition> mine = new List<ConfigDefinition>();
                foreach (ConfigDefinition def in Plugin.Cfg.Keys)
                {
                    if (IsGameplay(def.Section)) mine.Add(def);
                }

                ZPackage pkg = new ZPackage();
                // Layout is the count followed by section, key and serialized value for each
                // entry, which OnSet reads back in the same order.
                pkg.Write(mine.Count);
                foreach (ConfigDefinition def in mine)
                {
                    pkg.Write(def.Section);
                    pkg.Write(def.Key);
                    pkg.Write(Plugin.Cfg[def].GetSerializedValue());
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSet, pkg);
                Debug.Log("[QOL TORDETOR] configuração enviada a um jogador: " + mine.Count + " valor(es)");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao enviar a configuração: " + e.Message);
            }
        }

        private static void OnSet(long sender, ZPackage pkg)
        {
            try
            {
                if (!Enabled || OnServer || Plugin.Cfg == null) return;

                int count = pkg.ReadInt();
                // Counts only entries whose value differed; the qualified name below is needed
                // because this local hides the field.
                int applied = 0;
                for (int i = 0; i < count; i++)
                {
                    // All three strings are read before any entry can be skipped, so the package
                    // stays aligned for the next entry.
                    ConfigDefinition def = new ConfigDefinition(pkg.ReadString(), pkg.ReadString());
                    string value = pkg.ReadString();

                    if (!IsGameplay(def.Section) || !Plugin.Cfg.Keys.Contains(def)) continue;
                    ConfigEntryBase entry = Plugin.Cfg[def];
                    if (entry == null) continue;

                    // Only the first value is kept, so a second sync does not record the previous
                    // server value as the local one.
                    if (!original.ContainsKey(def))
                    {
                        original[def] = entry.GetSerializedValue();
                    }

                    if (entry.GetSerializedValue() == value) continue;

                    entry.SetSerializedValue(value);
                    applied++;
                }

                ServerConfig.applied = true;

                if (Plugin.ApplyConfig != null) Plugin.ApplyConfig();
                Debug.Log("[QOL TORDETOR] configuração do servidor recebida: " + count + " valor(es), "
                    + applied + " diferente(s) do local");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao aplicar a configuração do servidor: " + e.Message);
            }
        }

        private static void Restore()
        {
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> kv in original)
                {
                    if (!Plugin.Cfg.Keys.Contains(kv.Key)) continue;
                    ConfigEntryBase entry = Plugin.Cfg[kv.Key];
                    if (entry != null) entry.SetSerializedValue(kv.Value);
                }
                if (original.Count > 0)
                {
                    Debug.Log("[QOL TORDETOR] configuração local restaurada");
                }
                original.Clear();
                applied = false;

                if (Plugin.ApplyConfig != null) Plugin.ApplyConfig();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao restaurar a configuração local: " + e.Message);
            }
        }
    }
}
