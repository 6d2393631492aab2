/*
 * Loads prefabs lazily from an AssetBundle embedded as a manifest resource in the plugin assembly.
 * The first Prefab call makes the single load attempt. Each prefab that is found has its material
 * shaders rebound by name to the running game's shaders and is then cached by name. If the
 * resource or the bundle is missing, every call returns null.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PeakBlackjack;

/// <summary>
/// Prefabs aus dem eingebetteten AssetBundle (Ressource in der DLL).
/// Ohne Bundle liefert Prefab()/Table/Card/Chip null.
/// Shader werden nach dem Laden per Namen neu gebunden.
/// </summary>
public static class BundleAssets
{
    private const string ResourceName = "PeakBlackjack.Assets.peakblackjack.bundle";

    private static readonly Dictionary<string, GameObject> Prefabs = new();
    private static AssetBundle? _bundle;
    /// <summary>
    /// Set before the first load attempt, so a missing or failed bundle is never retried and later
    /// calls go straight to returning null.
    /// </summary>
    private static bool _tried;

    public static GameObject? Table => Prefab("BlackjackTable");
    public static GameObject? Card => Prefab("Card");
    public static GameObject? Chip => Prefab("Chip");

    public static GameObject? Prefab(string name)
    {
        // The != null check uses Unity's object comparison, so a cached prefab that has been
        // destroyed is loaded from the bundle again.
        if (Prefabs.TryGetValue(name, out var cached) && cached != null)
            return cached;

        if (!_tried)
        {
            _tried = true;
            try { Load(); }
            catch (System.Exception ex) { BlackjackLog.Error($"[Bundle] Laden fehlgeschlagen: {ex}"); }
        }

        if (_bundle == null) return null;

        var go = _bundle.LoadAsset<GameObject>(name);
        // A missing name is not cached, so each request for it repeats LoadAsset and the warning.
        if (go == null)
        {
            BlackjackLog.Warning($"[Bundle] Prefab '{name}' nicht im Bundle. Inhalt: {string.Join(", ", _bundle.GetAllAssetNames())}");
            return null;
        }
        RebindShaders(go);
        Prefabs[name] = go;
        return go;
    }

    private static void Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        if (stream == null)
        {
            BlackjackLog.Warning("[Bundle] Kein eingebettetes Bundle in der DLL.");
            return;
        }
        using var ms = new MemoryStream();
        // LoadFromMemory takes a byte array, so the resource stream is copied out whole first.
        stream.CopyTo(ms);
        var data = ms.ToArray();
        _bundle = AssetBundle.LoadFromMemory(data);
        if (_bundle == null)
        {
            BlackjackLog.Warning($"[Bundle] AssetBundle.LoadFromMemory lieferte null ({data.Length} Bytes).");
            return;
        }
        // Integer division: for example, 300000 bytes are logged as 292 KB.
        BlackjackLog.Info($"[Bundle] Geladen: {data.Length / 1024} KB, Inhalt: {string.Join(", ", _bundle.GetAllAssetNames())}");
    }

    /// <summary>
    /// Bindet die Shader aller Materialien des Prefabs per Namen an die
    /// gleichnamigen Shader des Spiels; jedes Material wird nur einmal behandelt.
    /// </summary>
    private static void RebindShaders(GameObject prefab)
    {
        var rebound = new HashSet<Material>();
        var count = 0;
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            foreach (var mat in r.sharedMaterials)
            {
                // rebound.Add returns false for a material already met on another renderer, so
                // shared materials are handled once. Materials with a null shader are still
                // counted in rebound.
                if (mat == null || !rebound.Add(mat) || mat.shader == null) continue;
                var resolved = Shader.Find(mat.shader.name);
                // The shader is replaced only when the game has a shader of that name that is a
                // different object from the bundle's copy.
                if (resolved != null && resolved != mat.shader)
                {
                    mat.shader = resolved;
                    count++;
                }
            }
        }
        BlackjackLog.Debug($"[Bundle] {prefab.name}: {rebound.Count} Materialien, {count} Shader neu gebunden.");
    }
}
