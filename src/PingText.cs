/*
 * Adjusts in-world ping markers and thins mist. After Chat.AddInworldText adds a ping, a postfix
 * can swap its text for a one-shot message. It also starts a coroutine on the plugin host that
 * draws a fading vertical line from the ping position. A second class, patched on the mist
 * particle component, scales mist alpha by an opacity percentage; at 0 it stops the mist and lets
 * aim pass through it. A separate Weather switch zeroes fog density and skips the distant and
 * ground mist emitters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DalriTia
{
    /// <summary>
    /// Troca a mensagem mostrada no balão do ping e desenha um feixe no ponto marcado.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "AddInworldText")]
    internal static class PingText
    {
        /// <summary>Substitui a mensagem do próximo ping recebido (uma vez).</summary>
        internal static string Pending;

        /// <summary>
        /// Height in world units, lifetime in seconds where 0 means the chat's world-text lifetime,
        /// and line width.
        /// </summary>
        internal static bool Beam = true;
        internal static float BeamHeight = 500f;
        internal static float BeamSeconds = 0f;
        internal static float BeamWidth = 0.3f;

        /// <summary>
        /// Makes the missing-shader warning appear only once.
        /// </summary>
        private static bool warned;

        [HarmonyPostfix]
        private static void OnPing(Chat __instance, object[] __args)
        {
            try
            {
                // Arguments are read by position: index 3 must be the Ping type and index 2 the
                // position; other messages pass through untouched.
                if (__args == null || __args.Length < 4) return;
                if (!(__args[3] is Talker.Type type) || type != Talker.Type.Ping) return;

                if (!string.IsNullOrEmpty(Pending))
                {
                    var texts = __instance.WorldTexts;
                    if (texts != null && texts.Count > 0)
                    {
                        // The new ping was just appended, so it is the last entry. Both the stored
                        // text and the visible "name: text" label are replaced.
                        var entry = texts[texts.Count - 1];
                        entry.m_text = Pending;
                        if (entry.m_textMeshField != null) entry.m_textMeshField.text = entry.m_name + ": " + Pending;
                    }
                    Pending = null;
                }

                if (!(__args[2] is Vector3 position)) return;
                ShowBeam(position);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha no texto do ping: " + ex.Message);
            }
        }

        internal static void ShowBeam(Vector3 position)
        {
            try
            {
                // A running host object is needed to run the coroutine; without one no beam is
                // shown.
                if (!Beam || Plugin.Host == null) return;
                Plugin.Host.StartCoroutine(BeamRoutine(position));
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[QOL TORDETOR] falha no feixe do ping: " + ex.Message);
            }
        }

        private static IEnumerator BeamRoutine(Vector3 position)
        {
            // Built-in shaders are tried in turn; with none found, the coroutine ends before
            // creating anything.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color")
                ?? Shader.Find("UI/Default") ?? Shader.Find("Particles/Standard Unlit");
            if (shader == null)
            {
                if (!warned) { warned = true; UnityEngine.Debug.LogWarning("[QOL TORDETOR] nenhum shader para o feixe do ping"); }
                yield break;
            }

            // Example: BeamSeconds 0 and a chat lifetime of 5 give a 5 s beam; with no chat
            // instance the lifetime also falls back to 5.
            float life = BeamSeconds > 0f ? BeamSeconds : Chat.instance != null ? Chat.instance.m_worldTextTTL : 5f;
            GameObject go = new GameObject("dalritia_ping_beam");
            go.transform.position = position;
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPosition(0, position);
            line.SetPosition(1, position + Vector3.up * BeamHeight);
            line.startWidth = BeamWidth;
            line.endWidth = BeamWidth;
            Material material = new Material(shader);
            line.material = material;
            line.material.color = Color.white;
            line.startColor = new Color(1f, 1f, 1f, 0.9f);
            line.endColor = new Color(1f, 1f, 1f, 0.1f);

            // Alpha falls linearly with remaining life, so halfway through it is 0.5. The loop
            // also ends if the object is destroyed elsewhere. The material created here is
            // destroyed separately, because destroying the GameObject does not free it.
            float total = life;
            while (life > 0f && go != null)
            {
                life -= Time.deltaTime;
                if (line != null && line.material != null) line.material.color = new Color(1f, 1f, 1f, Mathf.Clamp01(life / total));
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
            UnityEngine.Object.Destroy(material);
        }
    }

    /// <summary>
    /// Bruma do Mistlands — três maneiras de reduzir a névoa.
    /// </summary>
    [HarmonyPatch(typeof(ParticleMist))]
    internal static class Mist
    {
        /// <summary>
        /// Percent, clamped to 0..100 when applied; 0 turns the mist off.
        /// </summary>
        internal static int Opacity = 100;
        internal static bool Weather = true;

        /// <summary>
        /// Cache for the last mist instance seen: its original start color and emission state, so
        /// opacity always scales the original colors, never an already faded one.
        /// </summary>
        private static ParticleMist seen;
        private static ParticleSystem system;
        private static ParticleSystem.MinMaxGradient full;
        private static bool emitted;
        /// <summary>
        /// Opacity currently applied; -1 forces a fresh application for a newly seen instance.
        /// </summary>
        private static int applied = -1;
        private static bool Off => Opacity <= 0;

        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        private static bool Thin(ParticleMist __instance)
        {
            // A different instance refills the cache; one without a ParticleSystem runs its own
            // Update unchanged.
            if (!ReferenceEquals(seen, __instance))
            {
                ParticleSystem s = __instance.GetComponent<ParticleSystem>();
                if (s == null) return true;
                seen = __instance; system = s;
                ParticleSystem.MainModule main = s.main;
                full = main.startColor;
                emitted = s.emission.enabled;
                applied = -1;
            }
            ParticleSystem ps = system;
            if (ps == null) return true;

            int want = Mathf.Clamp(Opacity, 0, 100);
            // Colors and emission are rewritten only when opacity changes. Example: 40 multiplies
            // every alpha by 0.4, and emission stays on only if it was on originally.
            if (applied != want)
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = Scale(full, want / 100f);
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = emitted && want > 0;
                applied = want;
                UnityEngine.Debug.Log("[QOL TORDETOR] [Mist] névoa do Mistlands a " + want + "%");
            }

            // At 0 the original Update is skipped and live particles are cleared, so nothing stays
            // visible.
            if (!Off) return true;
            if (ps.particleCount > 0) ps.Clear();
            return false;
        }

        /// <summary>Escala o alfa de um MinMaxGradient inteiro.</summary>
        private static ParticleSystem.MinMaxGradient Scale(ParticleSystem.MinMaxGradient colors, float k)
        {
            // Each gradient mode fades the colors it holds. Other modes come back unchanged, so
            // for them only opacity 0, which stops the system, has an effect.
            switch (colors.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Fade(colors.color, k));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Fade(colors.colorMin, k), Fade(colors.colorMax, k));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Fade(colors.gradient, k));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Fade(colors.gradientMin, k), Fade(colors.gradientMax, k));
                default:
                    UnityEngine.Debug.Log("[QOL TORDETOR] [Mist] a névoa usa cores " + colors.mode + "; só o valor 0 tem efeito");
                    return colors;
            }
        }

        private static Color Fade(Color c, float k) { c.a *= k; return c; }

        /// <summary>
        /// Alpha keys are scaled on a copy and put into a new gradient, leaving the cached original
        /// at full strength.
        /// </summary>
        private static Gradient Fade(Gradient g, float k)
        {
            GradientAlphaKey[] alpha = g.alphaKeys;
            for (int i = 0; i < alpha.Length; i++) alpha[i].alpha *= k;
            Gradient faded = new Gradient { mode = g.mode };
            faded.SetKeys(g.colorKeys, alpha);
            return faded;
        }

        /// <summary>Com a névoa desligada, ela não bloqueia a mira.</summary>
        [HarmonyPatch("IsMistBlocked")]
        [HarmonyPrefix]
        private static bool NothingBlocksAim(ref bool __result)
        {
            // The check is overridden only while the mist is off and FindHoverObject is running,
            // as tracked by the prefix and postfix below; all other callers keep the original
            // result.
            if (!Off || !aiming) return true;
            __result = false;
            return false;
        }

        private static bool aiming;

        [HarmonyPatch(typeof(Player), "FindHoverObject")]
        [HarmonyPrefix]
        private static void Aiming() { aiming = true; }

        [HarmonyPatch(typeof(Player), "FindHoverObject")]
        [HarmonyPostfix]
        private static void Aimed() { aiming = false; }

        /// <summary>Zera a densidade do nevoeiro ao trocar de ambiente.</summary>
        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        [HarmonyPostfix]
        private static void NoFog()
        {
            if (Weather) RenderSettings.fogDensity = 0f;
        }

        /// <summary>Desliga os bancos de névoa distantes.</summary>
        [HarmonyPatch(typeof(DistantFogEmitter), "Update")]
        [HarmonyPrefix]
        private static bool NoDistantBanks() { return !Weather; }

        /// <summary>Desliga os emissores de névoa.</summary>
        [HarmonyPatch(typeof(MistEmitter), "Update")]
        [HarmonyPrefix]
        private static bool NoGroundMist() { return !Weather; }
    }
}
