using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    // Pins every named portal on the map of the whole group. The host keeps
    // them per world and hands them to whoever joins.
    internal static class PortalPins
    {
        /// <summary>
        /// Set from outside; when false, portal renames are not pinned, but incoming pins are still
        /// taken while QuickPing is on.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Any value is allowed here: PinKind clamps it into 0..4, so 9 gives Icon4 and -1 gives
        /// Icon0.
        /// </summary>
        internal static int Icon = 4;

        private static readonly Minimap.PinType[] Icons =
        {
            Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2,
            Minimap.PinType.Icon3, Minimap.PinType.Icon4,
        };
        private static Minimap.PinType PinKind
        {
            get { return Icons[Mathf.Clamp(Icon, 0, Icons.Length - 1)]; }
        }

        /// <summary>
        /// Route names must match on every peer; renaming one stops old and new builds from hearing
        /// each other.
        /// </summary>
        private const string RpcPin = "DalriTia_Pin";
        private const string RpcPins = "DalriTia_Pins";
        /// <summary>
        /// A separate route for the coloured batch, so a peer still listening only on RpcPins never
        /// misreads the extra int.
        /// </summary>
        private const string RpcPins2 = "DalriTia_Pins2";
        /// <summary>
        /// Pins of the same kind closer than five units on the ground plane count as one spot.
        /// </summary>
        private const float SameSpot = 5f;
        private const char TAB = '\t';

        private class Shared
        {
            internal string Name;
            internal int Icon;
        }
        /// <summary>
        /// Host-side record, keyed by rounded x;z; a second name at the same key replaces the
        /// first.
        /// </summary>
        private static readonly Dictionary<string, Shared> world =
            new Dictionary<string, Shared>();
        private static bool worldDirty;
        /// <summary>
        /// Remembers which router the handlers went on, so a new router after reconnecting gets
        /// them again and the same one never twice.
        /// </summary>
        private static ZRoutedRpc registeredOn;
        private static string tag;

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>
        /// Called with the tag of the world entered; the same tag again is a no-op so the list is
        /// not wiped and reloaded.
        /// </summary>
        internal static void NewWorld(string worldTag)
        {
            if (tag == worldTag) return;
            // The previous world's unsaved pins are written under the old tag before the tag
            // changes.
            if (tag != null && worldDirty) Save();
            tag = worldTag;
            world.Clear();
            worldDirty = false;
            // Only the host reads the file; clients learn the pins from SendAllTo.
            if (OnServer) Load();
        }

        private static bool OnServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// Quick pings reuse these routes, so pins still arrive while portal pinning is off.
        /// </summary>
        private static bool Accepting
        {
            get { return Enabled || QuickPing.Enabled; }
        }

        // Rounded to the whole unit only: a portal carries no height, and rounding
        // keeps one spot down to one line however the floats happen to land
        private static string KeyOf(Vector3 p)
        {
            // Example: (12.6, 40, -3.4) gives "13;-3".
            return Mathf.RoundToInt(p.x).ToString(CultureInfo.InvariantCulture) + ";"
                + Mathf.RoundToInt(p.z).ToString(CultureInfo.InvariantCulture);
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.SetText))]
        [HarmonyPostfix]
        private static void OnNamed(TeleportWorld __instance, string text)
        {
            try
            {
                if (!Enabled || __instance == null || string.IsNullOrEmpty(text)) return;
                // Fires on every rename, so a renamed portal replaces its old pin through Place
                // rather than adding one.
                Share(__instance.transform.position, text, PinKind, SameSpot);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no pin do portal: " + ex.Message);
            }
        }

        internal static void Register(ZRoutedRpc rpc)
        {
            // Null or an already wired router is skipped, since registering a route twice on one
            // router would clash.
            if (rpc == null || registeredOn == rpc) return;
            rpc.Register<ZPackage>(RpcPin, OnPin);
            rpc.Register<ZPackage>(RpcPins, OnPins);
            rpc.Register<ZPackage>(RpcPins2, OnPins2);
            registeredOn = rpc;
        }

        // What the world already knew, for the character that has just landed.
        // Targeted at that one character, never at the whole world: on a
        // dedicated server each peer runs its own Minimap, and there is nobody
        // else's to fill.
        internal static void SendAllTo(long peer)
        {
            // Nothing is sent when the world is empty, so a joining peer gets no packet at all.
            if (!OnServer || world.Count == 0 || ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(world.Count);
            foreach (KeyValuePair<string, Shared> kv in world)
            {
                // Coordinates come back from the rounded key, so the joiner sees the pin at whole
                // units with height 0.
                string[] xz = kv.Key.Split(';');
                pkg.Write(new Vector3(
                    float.Parse(xz[0], CultureInfo.InvariantCulture), 0f,
                    float.Parse(xz[1], CultureInfo.InvariantCulture)));
                pkg.Write(kv.Value.Name); pkg.Write(kv.Value.Icon);
            }
            // Sent on the coloured route; the layout is count, then position, name and icon per
            // pin.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcPins2, pkg);
        }

        // Draws it, keeps it as host and sends it to everybody. May run where
        // portals are not being pinned (the quick one).
        internal static void Share(Vector3 pos, string name, Minimap.PinType kind, float sameSpot)
        {
            // An empty name would make a pin nobody can read, and SetText with blank text reaches
            // here as a clear.
            if (string.IsNullOrEmpty(name)) return;
            Place(pos, name, kind, sameSpot);
            // The host records its own pins directly, since its own routed call may not come back
            // to it.
            if (OnServer) Remember(pos, name, kind);
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write(name);
            // Field order must match OnPin: position, name, then the kind as an int.
            pkg.Write((int)kind);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcPin, pkg);
        }

        // Saves what changed since the last save
        internal static void Tick()
        {
            // Meant to be polled; it writes only on the host and only after a change.
            if (OnServer && worldDirty) Save();
        }

        private static void OnPin(long sender, ZPackage pkg)
        {
            try
            {
                if (!Accepting) return;
                Vector3 pos = pkg.ReadVector3();
                string name = pkg.ReadString();
                Minimap.PinType kind = ReadKind(pkg);
                // Only the host keeps incoming pins, so it can hand them to later joiners.
                if (OnServer) Remember(pos, name, kind);
                Place(pos, name, kind, SameSpot);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao receber pin: " + ex.Message);
            }
        }

        private static void OnPins(long sender, ZPackage pkg)
        {
            try
            {
                if (!Accepting) return;
                // A count larger than the data makes a read throw; the catch keeps the pins placed
                // so far.
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                    Place(pkg.ReadVector3(), pkg.ReadString(), PinKind, SameSpot);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao receber os pins: " + ex.Message);
            }
        }

        // The same batch as `OnPins`, one spot after another each with its own
        // colour.
        private static void OnPins2(long sender, ZPackage pkg)
        {
            try
            {
                if (!Accepting) return;
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    Vector3 pos = pkg.ReadVector3();
                    string name = pkg.ReadString();
                    Place(pos, name, (Minimap.PinType)pkg.ReadInt(), SameSpot);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao receber os pins: " + ex.Message);
            }
        }

        // Older builds send no colour, so the local icon is used for them.
        private static Minimap.PinType ReadKind(ZPackage pkg)
        {
            // Reads a kind only if bytes remain, so a three-field packet from an older sender
            // still decodes.
            return pkg.GetPos() < pkg.Size() ? (Minimap.PinType)pkg.ReadInt() : PinKind;
        }

        // Replaces a pin of the same kind nearby that has another name. A pin
        // that is already there gets no second set.
        private static void Place(Vector3 pos, string name, Minimap.PinType kind, float sameSpot)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            List<Minimap.PinData> pins = PinsRef(map);
            if (pins != null)
            {
                // Walks backwards because RemovePin shrinks the list during the loop.
                for (int i = pins.Count - 1; i >= 0; i--)
                {
                    Minimap.PinData pin = pins[i];
                    // Pins of another kind are left alone, so a quick ping beside a portal does
                    // not erase its pin.
                    if (pin.m_type != kind || Utils.DistanceXZ(pin.m_pos, pos) >= sameSpot) continue;
                    // Already present with this name: returning here keeps a repeated pin from
                    // being drawn twice.
                    if (pin.m_name == name) return;
                    map.RemovePin(pin);
                }
            }
            map.AddPin(pos, kind, name, true, false, 0L, new Splatform.PlatformUserID());
        }

        private static void Remember(Vector3 pos, string name, Minimap.PinType kind)
        {
            world[KeyOf(pos)] = new Shared { Name = name, Icon = (int)kind };
            worldDirty = true;
        }

        // One line per portal: the spot, then the colour, then the name all the
        // way to the end of the line
        private static void Load()
        {
            try
            {
                if (!File.Exists(WorldFile)) return;
                foreach (string line in File.ReadAllLines(WorldFile))
                {
                    int eq = line.IndexOf('=');
                    // Lines with no key before '=' are skipped; names may hold '=' since only the
                    // first one splits.
                    if (eq <= 0) continue;
                    string rest = line.Substring(eq + 1);
                    // A line from before colours existed has no tab in it and
                    // gets the current icon
                    int tab = rest.IndexOf(TAB), icon = (int)PinKind, parsed;
                    // Requires a non-empty int before the tab, so a tab inside an old name is not
                    // taken for a colour.
                    if (tab > 0 && int.TryParse(rest.Substring(0, tab), out parsed))
                    {
                        icon = parsed;
                        rest = rest.Substring(tab + 1);
                    }
                    world[line.Substring(0, eq)] = new Shared { Name = rest, Icon = icon };
                }
                Debug.Log("[QOL TORDETOR] " + world.Count + " pin(s) compartilhados carregados");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao ler os pins: " + ex.Message);
            }
        }

        private static void Save()
        {
            try
            {
                // Cleared before writing: if the write fails the change is not retried until the
                // next pin.
                worldDirty = false;
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, Shared> kv in world)
                    lines.Add(kv.Key + "=" + kv.Value.Icon + TAB + kv.Value.Name);
                File.WriteAllLines(WorldFile, lines.ToArray());
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao gravar os pins: " + ex.Message);
            }
        }

        // One file per world, named after its tag
        private static string WorldFile
        {
            get
            {
                // The tag goes straight into the file name, so it must be valid in a path.
                return Path.Combine(Paths.ConfigPath, "qol.tordetor." + tag + ".pins");
            }
        }
    }
}
