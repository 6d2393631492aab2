/*
 * Builds tinted materials for the shoe, chairs and cards. Template scans the loaded materials once
 * for one using the W/Peak_Standard shader. Styled clones that material, swaps its texture-driven
 * look for a flat colour, smoothness and metallic value, and caches the result by key. If no
 * template is usable, Styled copies the given URP material instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakBlackjack.Table
{
    /// <summary>
    /// Passt Schuh, Stuehle und Karten an PEAK an: Ein geladenes Material mit
    /// PEAKs Shader "W/Peak_Standard" wird als Ganzes kopiert und eingefaerbt;
    /// fehlt es, wird ein URP-Material verwendet.
    /// </summary>
    public static class PeakStyle
    {
        private const string ShaderName = "W/Peak_Standard";
        private static Material _template;
        /// <summary>
        /// Set before the scan starts, so a scan that finds nothing or throws is not repeated;
        /// Template keeps returning null from then on.
        /// </summary>
        private static bool _searched;
        /// <summary>
        /// Keyed only by the caller's key: the first call decides colour, smoothness and metallic,
        /// and later calls with the same key get that material whatever they pass.
        /// </summary>
        private static readonly Dictionary<string, Material> Cache =
            new Dictionary<string, Material>();

        /// <summary>Bevorzugte Vorlagen nach Namensteil; sonst dient das erste
        /// passende PEAK-Material.</summary>
        private static readonly string[] PreferredNames = { "Kiosk", "Counter", "Desk", "Table", "Chair", "Bench", "Crate", "Box", "Wood" };

        /// <summary>
        /// True when the config entry is missing or switched on; Styled reads it on each call, but
        /// cached materials keep the look they were built with.
        /// </summary>
        public static bool Enabled => Plugin.PeakShader == null || Plugin.PeakShader.Value;

        public static Material Template
        {
            get
            {
                if (_template != null || _searched) return _template;
                _searched = true;
                try
                {
                    Material fallback = null;
                    foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
                    {
                        if (mat == null || mat.shader == null || mat.shader.name != ShaderName) continue;
                        // Skips runtime copies, whose names carry the (Instance) suffix.
                        if (mat.name.Contains("(Instance)")) continue;
                        // Transparente Materialien verwenden denselben Shader.
                        if (mat.GetFloat("_UseAlpha") > 0.5f) continue;
                        // The first usable material becomes the fallback. The preferred list is
                        // not a ranking: the first material in scan order whose name contains any
                        // of the parts (ignoring case) wins and ends the scan.
                        if (fallback == null) fallback = mat;
                        foreach (var wanted in PreferredNames)
                        {
                            if (mat.name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            _template = mat;
                            break;
                        }
                        if (_template != null) break;
                    }
                    // If no name matched, the first usable material is used; if none passed the
                    // filters, _template stays null and Styled takes the URP path.
                    _template ??= fallback;
                    BlackjackLog.Info(_template != null
                        ? "[Style] PEAK-Vorlage: '" + _template.name + "'"
                        : "[Style] Kein Material mit " + ShaderName + " geladen - URP-Fallback.");
                }
                catch (Exception ex)
                {
                    BlackjackLog.Warning("[Style] Vorlagensuche fehlgeschlagen: " + ex.Message);
                }
                return _template;
            }
        }

        /// <summary>Oberflaeche nach PEAK-Shader-Art, passend zum Spielstil.</summary>
        public static Material Styled(string key, Material urpFallback, Color color,
            float smoothness, float metallic)
        {
            // A destroyed material compares equal to null under Unity's equality, so it is rebuilt
            // rather than returned.
            if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;
            Material mat = null;
            var template = Enabled ? Template : null;
            if (template != null)
            {
                try
                {
                    mat = new Material(template);
                    mat.name = "PeakBlackjack_" + key;
                    // Eigene Farbe statt PEAKs Quelltextur, die zum UV-Muster
                    // der Vorlage gehoert und nicht zur Geometrie dieses Objekts.
                    mat.SetTexture("_BaseTexture", null);
                    // With the texture cleared and its blend amount at zero, _BaseColor alone sets
                    // the surface colour.
                    mat.SetFloat("_BaseTexAmount", 0f);
                    mat.SetFloat("_UseUV2", 0f);
                    mat.DisableKeyword("_USEUV2_ON");
                    mat.SetColor("_BaseColor", color);
                    mat.SetColor("_Tint", Color.white);
                    mat.SetFloat("_BaseSmooth", smoothness);
                    mat.SetFloat("_BaseMetallic", metallic);
                    mat.SetFloat("_Triplanar1On", 1f);
                    mat.SetFloat("_Triplanar2On", 1f);
                    mat.SetFloat("_Triplanar3On", 1f);
                    mat.SetFloat("_VertexColorAmount", 0f);
                    mat.SetFloat("_Interactable", 0f);
                    mat.EnableKeyword("_INTERACTABLE_ON");
                }
                catch (Exception ex)
                {
                    BlackjackLog.Warning("[Style] Klonen fehlgeschlagen: " + ex.Message);
                    // Any failure while cloning leaves mat null, so the URP branch below builds
                    // the material instead.
                    mat = null;
                }
            }
            if (mat == null)
            {
                // URP Lit names its properties _Smoothness and _Metallic, not the _BaseSmooth and
                // _BaseMetallic used in the template branch.
                mat = new Material(urpFallback);
                mat.name = "PeakBlackjack_" + key + "_URP";
                mat.SetColor("_BaseColor", color);
                mat.SetFloat("_Smoothness", smoothness);
                mat.SetFloat("_Metallic", metallic);
                // Emission is on but black, so the surface shows no glow until something overrides
                // _EmissionColor.
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", Color.black);
            }
            // Both branches store their result here, so a URP material is cached too and the
            // template is not tried again for this key.
            Cache[key] = mat;
            return mat;
        }
    }
}
