/*
 * Makes tamable creatures commandable as they are created, and brings tamed followers along when
 * the local player uses a portal. A flag marks the portal's Teleport call, and a postfix on the
 * player's TeleportTo collects network IDs of nearby followers. Tick, called repeatedly, then
 * moves them behind the player once the teleport has finished.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    internal static class Pets
    {
        private static bool enabled = true;
        /// <summary>
        /// Drops destroyed entries, then switches commandability on each creature this code made
        /// commandable, leaving ones that were commandable already untouched.
        /// </summary>
        internal static bool Enabled
        {
            get => enabled;
            set
            {
                enabled = value;
                Adopted.RemoveWhere(t => t == null);
                foreach (Tameable t in Adopted) t.m_commandable = value;
            }
        }
        internal static bool Portal = true;
        private const float GatherRange = 50f;

        /// <summary>Animal torna-se comandável assim que é criado.</summary>
        [HarmonyPatch(typeof(Tameable), "Awake")]
        [HarmonyPrefix]
        private static void MakeCommandable(Tameable __instance)
        {
            try
            {
                // Creatures commandable by design, or without MonsterAI, are never tracked, so
                // turning the feature off cannot strip them.
                if (__instance.m_commandable) return;
                if (__instance.GetComponent<MonsterAI>() == null) return;
                Adopted.Add(__instance);
                __instance.m_commandable = enabled;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha ao tornar o animal comandável: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyPrefix]
        private static void EnterPortal() { inPortal = true; }

        /// <summary>
        /// The finalizer clears the flag even if Teleport throws, so later non-portal teleports do
        /// not gather followers.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyFinalizer]
        private static void LeavePortal() { inPortal = false; }

        [HarmonyPatch(typeof(Player), "TeleportTo")]
        [HarmonyPostfix]
        private static void GatherFollowers(Player __instance, bool __result)
        {
            try
            {
                // Only a successful teleport of the local player from a portal counts.
                if (!Portal || !inPortal || !__result || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
                pending.Clear();
                GameObject self = __instance.gameObject;
                Vector3 at = __instance.transform.position;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || !c.IsTamed()) continue;
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    // A creature counts when it is tamed, follows this player's GameObject and is
                    // within 50 m. Its ZDO ID is kept so it can be found again through ZDOMan
                    // after the teleport.
                    if (ai == null || !ReferenceEquals(ai.GetFollowTarget(), self)) continue;
                    if (Vector3.Distance(c.transform.position, at) > GatherRange) continue;
                    ZDO zdo = c.GetComponent<ZNetView>()?.GetZDO();
                    if (zdo != null) pending.Add(zdo.m_uid);
                }
                pendingSince = Time.time;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha ao reunir os animais no portal: " + ex.Message);
            }
        }

        internal static void Tick()
        {
            // A missing player or a wait past 60 s discards the list.
            if (pending.Count == 0) return;
            try
            {
                Player self = Player.m_localPlayer;
                if (self == null || Time.time - pendingSince > Timeout) { pending.Clear(); return; }
                if (self.IsTeleporting() || ZDOMan.instance == null) return;     // tenta de novo no próximo quadro
                Vector3 at = self.transform.position;
                Quaternion rot = self.transform.rotation;
                for (int i = 0; i < pending.Count; i++)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(pending[i]);
                    if (zdo == null) continue;
                    // Followers are spread in alternating pairs beside a point 1.5 m behind the
                    // player: indices 0, 1, 2, 3 get sideways offsets +1.5, -1.5, +3 and -3,
                    // rotated by the player's facing and raised 0.5.
                    float side = (i / 2 + 1) * WalkSpacing * (i % 2 == 0 ? 1f : -1f);
                    Vector3 spot = at + rot * new Vector3(side, 0.5f, -WalkSpacing);
                    // Taking ownership lets this client write the new position to the ZDO; a
                    // loaded instance is also moved directly, with its rigidbody stopped.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.SetPosition(spot);
                    ZNetView view = ZNetScene.instance?.FindInstance(zdo);
                    if (view == null) continue;
                    view.transform.position = spot;
                    Rigidbody body = view.GetComponent<Rigidbody>();
                    if (body != null) { body.position = spot; body.linearVelocity = Vector3.zero; }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha ao trazer os animais pelo portal: " + ex.Message);
            }
            // Cleared after one pass, even after an exception, so followers are moved only once.
            pending.Clear();
        }

        private const float WalkSpacing = 1.5f;     // distância dos animais atrás do jogador
        private const float Timeout = 60f;

        private static readonly HashSet<Tameable> Adopted = new HashSet<Tameable>();
        private static readonly List<ZDOID> pending = new List<ZDOID>();
        private static float pendingSince;
        private static bool inPortal;
    }
}
