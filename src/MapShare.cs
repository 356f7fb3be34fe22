/*
 * Keeps explored minimap cells in sync between peers over routed RPCs, and on the server also
 * keeps a saved union of everything reported. Harmony patches on Minimap.Explore queue the cells
 * the local player uncovers. Tick, called with the frame delta, registers the handlers and resets
 * state when the world UID changes. A few seconds after a local player appears, it announces the
 * full local map, then sends queued cells in batches. Receivers reveal cells through the minimap's
 * other-player layer, and the server folds every batch into its world bit array, stored in a file
 * under the config folder. Full maps travel run-length encoded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    /// <summary>
    /// Compartilha os mapas explorados via RPC. Todo jogador publica as células que o
    /// próprio jogador explorou e adota as que os outros mandaram. O servidor guarda a
    /// união do que todos descobriram e serve a baselines aos que entram.
    /// </summary>
    internal static class MapShare
    {
        /// <summary>
        /// When false, OpenWindow stops recording new cells, and Tick and the three RPC handlers
        /// return at once.
        /// </summary>
        internal static bool Enabled = true;

        /// <summary>
        /// Names the three handlers are registered under; every peer must use the same strings for
        /// the messages to reach each other.
        /// </summary>
        private const string RpcCells = "DalriTia_MapCells";
        private const string RpcFull = "DalriTia_MapFull";
        private const string RpcAsk = "DalriTia_MapAsk";
        /// <summary>
        /// Times in seconds: batches go out at most every 2 s, the first announce waits 5 s after a
        /// local player appears, and the server writes a dirty world map once 30 s have built up.
        /// </summary>
        private const float SendInterval = 2f;
        private const float JoinDelay = 5f;
        private const float SaveInterval = 30f;

        /// <summary>
        /// Accessors into Minimap's private state: the local explored bits, the bits learned from
        /// other players, the fog texture, and ExploreOthers(x, y), which reveals a cell as seen by
        /// someone else.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredRef = AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
        private static readonly AccessTools.FieldRef<Minimap, BitArray> OthersRef = AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> FogRef = AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
        private static readonly Func<Minimap, int, int, bool> ExploreOthers =
            AccessTools.MethodDelegate<Func<Minimap, int, int, bool>>(
                AccessTools.Method(typeof(Minimap), "ExploreOthers", new[] { typeof(int), typeof(int) }));

        /// <summary>
        /// Cell indices uncovered locally since the last batch, each stored as y * textureSize + x;
        /// Record fills it and Tick drains it.
        /// </summary>
        private static readonly List<int> pending = new List<int>();

        // mapa do mundo (só no servidor)
        private static BitArray world;
        /// <summary>
        /// Side length of the world grid, set by the first size MergeWorld accepts or by the file
        /// header; batches of any other size are then ignored.
        /// </summary>
        private static int worldSize;
        /// <summary>
        /// Set when MergeWorld flips a bit and cleared by SaveWorld, so an unchanged map is not
        /// rewritten.
        /// </summary>
        private static bool worldDirty;
        private static float saveTimer;

        /// <summary>
        /// Tag of the world whose state is loaded; when it changes, Tick resets all per-world
        /// state.
        /// </summary>
        private static string tag;
        /// <summary>
        /// One file per world, keyed by the tag, in the BepInEx config folder.
        /// </summary>
        private static string WorldFile => Path.Combine(Paths.ConfigPath, "qol.tordetor." + tag + ".map");

        /// <summary>
        /// Returns the world UID as text, or "unknown" when there is no network instance or the UID
        /// is 0, so all such worlds share one file.
        /// </summary>
        internal static string WorldTag()
        {
            long uid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
            return uid != 0 ? uid.ToString() : "unknown";
        }

        /// <summary>
        /// True only while the position-based Explore runs, so Record queues just the cells
        /// uncovered by the local player's own exploration.
        /// </summary>
        private static bool live;
        private static float sendTimer;
        private static float joinTimer;
        /// <summary>
        /// The routed RPC instance the handlers were registered on; a new instance triggers
        /// registration again.
        /// </summary>
        private static ZRoutedRpc registeredOn;
        /// <summary>
        /// The local Player object the full map was last announced for; a different object, or
        /// none, restarts the join wait.
        /// </summary>
        private static Player announcedFor;

        private static bool OnServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Opens the recording window for the duration of the position-based Explore.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), new[] { typeof(Vector3), typeof(float) })]
        [HarmonyPrefix]
        private static void OpenWindow() => live = Enabled;

        /// <summary>
        /// A finalizer runs even when Explore throws, so live cannot stay true and record cells
        /// from other sources.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), new[] { typeof(Vector3), typeof(float) })]
        [HarmonyFinalizer]
        private static void CloseWindow() => live = false;

        /// <summary>
        /// __result is true only for a newly explored cell, so known cells are not queued. Example:
        /// with textureSize 256, x 10 and y 3 queue 3 * 256 + 10 = 778.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), new[] { typeof(int), typeof(int) })]
        [HarmonyPostfix]
        private static void Record(Minimap __instance, int __0, int __1, bool __result)
        {
            if (live && __result) pending.Add(__1 * __instance.m_textureSize + __0);
        }

        /// <summary>
        /// Must be called every frame with the elapsed seconds. Exceptions are logged, so one
        /// failing frame does not stop later ticks.
        /// </summary>
        internal static void Tick(float dt)
        {
            try
            {
                ZRoutedRpc routed = ZRoutedRpc.instance;
                if (!Enabled || routed == null) return;
                // Registration repeats only when the routed RPC instance changes, which keeps
                // handlers from being added twice to one instance.
                if (!ReferenceEquals(registeredOn, routed))
                {
                    routed.Register<ZPackage>(RpcCells, OnCells);
                    routed.Register<ZPackage>(RpcFull, OnFull);
                    routed.Register(RpcAsk, OnAsk);
                    registeredOn = routed;
                    PortalPins.Register(routed);
                }

                // The local variable shadows the field, and comparing them detects a world switch.
                // The old world's map is saved first, then every per-world field is cleared and
                // the server loads the new world's file.
                string tag = WorldTag();
                if (MapShare.tag != tag)
                {
                    if (MapShare.tag != null && worldDirty && world != null) SaveWorld();
                    MapShare.tag = tag;
                    world = null;
                    worldSize = 0;
                    worldDirty = false;
                    live = false;
                    pending.Clear();
                    announcedFor = null;
                    joinTimer = 0f;
                    if (OnServer) LoadWorld();
                    PortalPins.NewWorld(tag);
                }

                // saveTimer grows only on the server, and SaveWorld zeroes it.
                if (OnServer && (saveTimer += dt) >= SaveInterval)
                {
                    if (worldDirty) SaveWorld();
                    PortalPins.Tick();
                }

                // Without a minimap or a local player nothing can be announced, so the join wait
                // restarts and queued cells are dropped.
                Minimap map = Minimap.instance;
                if (map == null || Player.m_localPlayer == null)
                {
                    announcedFor = null;
                    joinTimer = 0f;
                    pending.Clear();
                    return;
                }

                // After JoinDelay the whole local map goes out with target 0L, followed by an ask
                // that peers answer with their own maps.
                if (!ReferenceEquals(announcedFor, Player.m_localPlayer))
                {
                    joinTimer += dt;
                    if (joinTimer < JoinDelay) return;
                    announcedFor = Player.m_localPlayer;
                    joinTimer = 0f;
                    routed.InvokeRoutedRPC(0L, RpcFull, PackFull(map));
                    routed.InvokeRoutedRPC(0L, RpcAsk);
                }

                // With nothing queued the timer keeps growing, so the next queued cell goes out on
                // the following tick.
                sendTimer += dt;
                if (sendTimer < SendInterval || pending.Count == 0) return;
                sendTimer = 0f;

                // Batch layout: texture size, cell count, then each index; OnCells reads them in
                // the same order.
                ZPackage pkg = new ZPackage();
                pkg.Write(map.m_textureSize);
                pkg.Write(pending.Count);
                foreach (int c in pending) pkg.Write(c);
                // The server adds its own cells to the world union directly.
                if (OnServer) MergeWorld(map.m_textureSize, pending);
                pending.Clear();
                routed.InvokeRoutedRPC(0L, RpcCells, pkg);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha ao compartilhar o mapa: " + ex.Message);
            }
        }

        /// <summary>
        /// The server replies to sender with its stored union and its portal pins. A client replies
        /// with its own current map, so a newcomer receives both.
        /// </summary>
        private static void OnAsk(long sender)
        {
            try
            {
                if (!Enabled || ZRoutedRpc.instance == null) return;
                if (OnServer)
                {
                    if (world != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcFull, PackRuns(world, worldSize));
                    PortalPins.SendAllTo(sender);
                }
                else if (Minimap.instance != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcFull, PackFull(Minimap.instance));
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha ao responder o mapa: " + ex.Message);
            }
        }

        /// <summary>
        /// The server records the batch in the world union whatever the local map's size. The
        /// minimap is changed only when the sender's texture size matches, since indices depend on
        /// it.
        /// </summary>
        private static void OnCells(long sender, ZPackage pkg)
        {
            try
            {
                if (!Enabled) return;
                int size = pkg.ReadInt();
                int count = pkg.ReadInt();
                List<int> cells = new List<int>();
                for (int i = 0; i < count; i++) cells.Add(pkg.ReadInt());
                if (OnServer) MergeWorld(size, cells);
                Minimap map = Minimap.instance;
                if (map != null && size == map.m_textureSize) Apply(map, cells);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha ao receber células do mapa: " + ex.Message);
            }
        }

        /// <summary>
        /// The map is decoded only if it fits the local minimap or the server may merge it. The
        /// merge cap of 8192 allows at most 8192 * 8192 = 67,108,864 cells.
        /// </summary>
        private static void OnFull(long sender, ZPackage pkg)
        {
            try
            {
                if (!Enabled) return;
                int size = pkg.ReadInt();
                Minimap map = Minimap.instance;
                bool mine = map != null && size == map.m_textureSize;
                bool merge = OnServer && size > 0 && size <= 8192;
                if (!mine && !merge) return;
                long limit = (long)size * size;
                List<int> cells = new List<int>();
                // Decoded positions only increase, so the first index past size * size ends the
                // loop. The long product keeps that bound from overflowing.
                foreach (int c in UnpackRuns(pkg))
                {
                    if (c >= limit) break;
                    cells.Add(c);
                }
                if (OnServer) MergeWorld(size, cells);
                if (mine) Apply(map, cells);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha ao receber o mapa: " + ex.Message);
            }
        }

        /// <summary>
        /// Each index is turned back into x = c % size and y = c / size (778 with size 256 gives
        /// 10, 3). Cells out of range or already known either way are skipped.
        /// </summary>
        private static void Apply(Minimap map, IEnumerable<int> cells)
        {
            BitArray explored = ExploredRef(map);
            BitArray others = OthersRef(map);
            if (explored == null || others == null) return;
            int size = map.m_textureSize;
            bool any = false;
            foreach (int c in cells)
            {
                if (c < 0 || c >= explored.Length || explored[c] || others[c]) continue;
                if (ExploreOthers(map, c % size, c / size)) any = true;
            }
            // a névoa é repintada uma vez por lote
            if (any) FogRef(map).Apply();
        }

        /// <summary>
        /// Run lengths alternate, starting with unset cells, and every index in an odd-numbered run
        /// is yielded. Example: runs 2, 3, 2 yield 2, 3 and 4. A negative run or an overflowing
        /// position throws into the caller's handler.
        /// </summary>
        private static IEnumerable<int> UnpackRuns(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            int pos = 0;
            for (int k = 0; k < count; k++)
            {
                int run = pkg.ReadInt();
                if (run < 0) throw new InvalidDataException("sequência inválida no mapa");
                int end = checked(pos + run);
                if (k % 2 == 1) for (int j = 0; j < run; j++) yield return pos + j;
                pos = end;
            }
        }

        /// <summary>
        /// Encodes the union of the explored and others bits. Runs start with the unset state, so a
        /// map whose first cell is set begins with a run of 0.
        /// </summary>
        private static ZPackage PackFull(Minimap map)
        {
            BitArray explored = ExploredRef(map);
            BitArray others = OthersRef(map);
            List<int> runs = new List<int>();
            bool state = false;
            int length = 0;
            for (int i = 0; i < explored.Length; i++)
            {
                bool saved = explored[i] || others[i];
                if (saved == state)
                {
                    length++;
                    continue;
                }
                runs.Add(length);
                state = saved;
                length = 1;
            }
            runs.Add(length);

            ZPackage pkg = new ZPackage();
            pkg.Write(map.m_textureSize);
            pkg.Write(runs.Count);
            foreach (int r in runs) pkg.Write(r);
            return pkg;
        }

        /// <summary>
        /// Same encoding as PackFull, but for one bit array with an explicit size; used for the
        /// server's world union.
        /// </summary>
        private static ZPackage PackRuns(BitArray bits, int size)
        {
            List<int> runs = new List<int>();
            bool state = false;
            int length = 0;
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i] == state) { length++; continue; }
                runs.Add(length);
                state = bits[i];
                length = 1;
            }
            runs.Add(length);

            ZPackage pkg = new ZPackage();
            pkg.Write(size);
            pkg.Write(runs.Count);
            foreach (int r in runs) pkg.Write(r);
            return pkg;
        }

        /// <summary>
        /// Only newly set bits mark the map dirty. The first valid size allocates the array.
        /// </summary>
        private static void MergeWorld(int size, IEnumerable<int> cells)
        {
            if (size <= 0 || size > 8192) return;
            if (world == null)
            {
                world = new BitArray(size * size);
                worldSize = size;
            }
            if (size != worldSize) return;
            foreach (int c in cells)
            {
                if (c < 0 || c >= world.Length || world[c]) continue;
                world[c] = true;
                worldDirty = true;
            }
        }

        /// <summary>
        /// Reads SaveWorld's layout: a 4-byte size, then the packed bits. The array is cut to size
        /// * size, dropping the padding bits of the last byte.
        /// </summary>
        private static void LoadWorld()
        {
            try
            {
                if (!File.Exists(WorldFile)) return;
                byte[] file = File.ReadAllBytes(WorldFile);
                if (file.Length < 4) return;
                worldSize = BitConverter.ToInt32(file, 0);
                byte[] bits = new byte[file.Length - 4];
                Array.Copy(file, 4, bits, 0, bits.Length);
                world = new BitArray(bits) { Length = worldSize * worldSize };
                UnityEngine.Debug.Log("[QOL TORDETOR] mapa do mundo " + tag + " carregado (" + worldSize + "x" + worldSize + ")");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha ao ler o mapa do mundo: " + ex.Message);
            }
        }

        /// <summary>
        /// The size is written in the machine's byte order, then the bits eight to a byte: 10 cells
        /// take (10 + 7) / 8 = 2 bytes. Timer and dirty flag are reset before writing, so a failed
        /// write waits for new cells before another try.
        /// </summary>
        private static void SaveWorld()
        {
            try
            {
                saveTimer = 0f;
                worldDirty = false;
                if (world == null) return;
                byte[] bits = new byte[(world.Length + 7) / 8];
                world.CopyTo(bits, 0);
                byte[] file = new byte[bits.Length + 4];
                Buffer.BlockCopy(BitConverter.GetBytes(worldSize), 0, file, 0, 4);
                Buffer.BlockCopy(bits, 0, file, 4, bits.Length);
                File.WriteAllBytes(WorldFile, file);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha ao gravar o mapa do mundo: " + ex.Message);
            }
        }
    }
}
