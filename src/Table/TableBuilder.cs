/*
 * Builds one playable blackjack table from the prefab in BundleAssets.Table. Build instantiates
 * the prefab, swaps materials by name for styled or emissive copies and derives three lamp
 * materials. It then attaches a BlackjackTable, wires it to named child transforms, and adds
 * colliders, highlighted hit zones, a shoe interaction and two audio sources, calling Initialize
 * last. A missing prefab or required child throws, which TablePlacer.Create turns into a logged
 * null. The highlight material and the font are cached in static fields and shared by every table.
 */
using System;
using TMPro;
using UnityEngine;

namespace PeakBlackjack.Table;

/// <summary>
/// Baut EINEN Tisch aus dem geladenen Kasino-Prefab: Materialien, Lampen,
/// Texte, Trefferzonen und Audio.
/// </summary>
public static class TableBuilder
{
    /// <summary>
    /// Height of the table surface. The body collider reaches up to it, and the hit zones sit just
    /// above it.
    /// </summary>
    const float TableTop = 0.8f;

    /// <summary>
    /// Result of GetFont, kept for every later table and text.
    /// </summary>
    static TMP_FontAsset _font;
    static bool _fontSearched;

    // ---------------------------------------------------------------- konstruktion

    public static BlackjackTable Build(int id, Vector3 position, Quaternion rotation,
        bool airport = false)
    {
        var proto = BundleAssets.Table;
        if (proto == null) throw new Exception("Tisch-Prefab fehlt (Bundle nicht geladen).");

        var root = UnityEngine.Object.Instantiate(proto, position, rotation);
        root.name = $"PeakBlackjack_Table_{id}";
        // Putting the whole hierarchy on Default, a layer TablePlacer raycasts against, makes
        // later placements see this table as ground or as an obstacle.
        SetLayerRecursive(root.transform, LayerMask.NameToLayer("Default"));

        // ??= creates each material at most once per Build, so all renderers of one table share
        // the same styled copy.
        Material mBody = null, mTrim = null, mLamp = null, mMarquee = null, mChip = null;
        var lamps = new System.Collections.Generic.List<Renderer>();
        var shoes = new System.Collections.Generic.List<Renderer>();
        foreach (var rend in root.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers keep their own materials.
            if (rend is ParticleSystemRenderer) continue;
            // sharedMaterials is edited as an array and written back only when a slot changed.
            var mats = rend.sharedMaterials;
            var dirty = false;
            for (int m = 0; m < mats.Length; m++)
            {
                var mat = mats[m];
                if (mat == null) continue;
                switch (mat.name)
                {
                    case "M_Body":
                        mBody ??= PeakStyle.Styled("Body", mat, BodyColor, 0.55f, 0.4f);
                        mats[m] = mBody;
                        dirty = true;
                        break;
                    case "M_Trim":
                        mTrim ??= PeakStyle.Styled("Trim", mat, TrimColor, 0.6f, 0.5f);
                        mats[m] = mTrim;
                        dirty = true;
                        break;
                    case "M_Lamp":
                        // The last M_Lamp found becomes the base for the lamp variants. Only
                        // renderers named "Lamp_..." become switchable lights, and the material
                        // itself is left in place.
                        mLamp = mat;
                        if (rend.name.StartsWith("Lamp_", StringComparison.Ordinal)) lamps.Add(rend);
                        break;
                    case "M_Marquee":
                        mMarquee ??= Emissive(mat, Glow, Glow);
                        mats[m] = mMarquee;
                        dirty = true;
                        break;
                }
            }
            if (dirty) rend.sharedMaterials = mats;
            // Shoe renderers are collected whatever their material, for ShoeInteract's hover
            // effect.
            if (rend.name.StartsWith("Shoe", StringComparison.Ordinal)) shoes.Add(rend);
        }

        // "M_Chip" aus dem Chip-Prefab
        if (BundleAssets.Chip != null)
        {
            // Takes the first renderer in the chip prefab whose material is M_Chip. With no prefab
            // or no match, ChipMaterial stays null.
            foreach (var r in BundleAssets.Chip.GetComponentsInChildren<Renderer>(true))
                if (r.sharedMaterial != null && r.sharedMaterial.name == "M_Chip")
                    { mChip = r.sharedMaterial; break; }
        }

        // Lampen-Materialien: aus, an, hell
        var lampBase = mLamp != null ? mLamp : new Material(Shader.Find("Universal Render Pipeline/Lit"));
        // Without an M_Lamp the base is a plain URP Lit material. Off dims colour to 35% and glow
        // to 15%, on raises glow to 1.6x, and bright is white with 4x glow. With Glow (1, 0.85,
        // 0.25), the off colour is about (0.35, 0.30, 0.09).
        var lampOff = Emissive(lampBase, Glow * 0.35f, Glow * 0.15f);
        var lampOn = Emissive(lampBase, Glow, Glow * 1.6f);
        var lampBright = Emissive(lampBase, Color.white, Glow * 4f);
        foreach (var rend in lamps) rend.sharedMaterial = lampOff;     // alle Lichter aus
        // The first Light under the root, inactive ones included, is tinted to the marquee glow.
        var marqueeLight = root.GetComponentInChildren<Light>(true);
        if (marqueeLight != null) marqueeLight.color = Glow;

        // ------------------------------------------------------------------ script
        var bj = root.AddComponent<BlackjackTable>();
        bj.Id = id;
        bj.IsAirport = airport;
        bj.ChipPrefab = BundleAssets.Chip;
        bj.CardPrefab = BundleAssets.Card;
        bj.ChipMaterial = mChip;
        bj.Lights = lamps.ToArray();
        bj.LightOff = lampOff;
        bj.LightOn = lampOn;
        bj.LightBright = lampBright;
        bj.MarqueeLight = marqueeLight;

        // references
        bj.DealerHand = Require(root, "DealerHand");
        // ShoeAnchor and the FX children are optional and come back null when absent, unlike the
        // Require lookups that throw.
        bj.ShoeAnchor = root.transform.Find("ShoeAnchor");
        bj.FxCoins = FindFx(root, "FX_Coins");
        bj.FxLose = FindFx(root, "FX_Lose");
        bj.FxDeal = FindFx(root, "FX_Deal");
        bj.FxConfetti = FindFx(root, "FX_Confetti");
        bj.FxRays = FindFx(root, "FX_Rays");
        bj.FxSparkle = FindFx(root, "FX_Sparkle");
        // Each seat needs BetSpot_i and HandSpot_i children, or Build throws.
        for (int i = 0; i < BlackjackRules.Seats; i++)
        {
            bj.BetSpots[i] = Require(root, $"BetSpot_{i}");
            bj.HandSpots[i] = Require(root, $"HandSpot_{i}");
        }
        // Only the anchors' local positions are used; the texts are new objects placed there.
        var titleAnchor = Require(root, "TitleAnchor");
        var messageAnchor = Require(root, "MessageAnchor");
        // Sizes are in centimetres because Text scales by 0.01, so 70 by 20 gives a 0.7 by 0.2 m
        // box. Either text is null if the TextMeshPro setup failed.
        bj.TitleText = Text(root, "TitleText", titleAnchor.localPosition,
            widthCm: 70f, heightCm: 20f, minSize: 40f, maxSize: 120f, color: Glow);
        bj.MessageText = Text(root, "MessageText", messageAnchor.localPosition,
            widthCm: 56f, heightCm: 8f, minSize: 16f, maxSize: 60f, color: new Color(1f, 0.85f, 0.4f));

        // Tisch-Korpus
        var bodyCollider = root.AddComponent<BoxCollider>();
        // Centre 0.4 and height TableTop make the box run from the ground to the table top over a
        // 1.9 by 1.1 m footprint.
        bodyCollider.center = new Vector3(0f, 0.4f, 0f);
        bodyCollider.size = new Vector3(1.9f, TableTop, 1.1f);

        // ------------------------------------------------------------------ hit zones
        for (int i = 0; i < BlackjackRules.Seats; i++)
        {
            // Spots take x and z from the prefab anchors, and Spot fixes their height. The
            // highlight is handed to the component so it can be switched.
            var spot = Spot(root, $"Seat_{i}_Bet", bj.BetSpots[i].localPosition, new Vector2(0.11f, 0.11f), out var betHi).AddComponent<SeatSpot>();
            spot.Table = bj;
            spot.Seat = i;
            spot.Highlight = betHi;
            var hand = Spot(root, $"Seat_{i}_Hand", bj.HandSpots[i].localPosition, new Vector2(0.15f, 0.13f), out var handHi).AddComponent<HandSpot>();
            hand.Table = bj;
            hand.Seat = i;
            hand.Highlight = handHi;
        }

        // dealer cap
        var dealerSpot = new GameObject("DealerSpot");
        dealerSpot.transform.SetParent(root.transform, false);
        // Places a thin collider at tabletop height, slightly offset from the dealer hand.
        dealerSpot.transform.localPosition = new Vector3(bj.DealerHand.localPosition.x + 0.03f, 0.82f, bj.DealerHand.localPosition.z - 0.01f);
        dealerSpot.layer = root.layer;
        var dc = dealerSpot.AddComponent<BoxCollider>();
        dc.size = new Vector3(0.26f, 0.04f, 0.16f);
        dealerSpot.AddComponent<DealerSpot>().Table = bj;

        // shoe
        var shoeGo = new GameObject("ShoeInteract");
        shoeGo.transform.SetParent(root.transform, false);
        // The shoe collider uses a fixed local position, not ShoeAnchor.
        shoeGo.transform.localPosition = new Vector3(-0.62f, 0.85f, -0.33f);
        shoeGo.layer = root.layer;
        var sbc = shoeGo.AddComponent<BoxCollider>();
        sbc.size = new Vector3(0.15f, 0.12f, 0.27f);
        var interact = shoeGo.AddComponent<ShoeInteract>();
        interact.Table = bj;
        interact.HoverRenderers = shoes.ToArray();

        // ------------------------------------------------------------------ audio
        var audio = root.AddComponent<AudioSource>();
        // Full 3D sound that falls off linearly from 2 m to silence at 28 m, with Doppler off.
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.minDistance = 2f;
        audio.maxDistance = 28f;
        audio.playOnAwake = false;
        audio.dopplerLevel = 0f;
        bj.Audio = audio;

        var ambientGo = new GameObject("AmbientAudio");
        ambientGo.transform.SetParent(root.transform, false);
        ambientGo.transform.localPosition = new Vector3(0f, 1.9f, -0.5f);
        var ambient = ambientGo.AddComponent<AudioSource>();
        ambient.spatialBlend = 1f;
        // Custom rolloff reads the curve over 0 to maxDistance. That gives gain 0.6 at 0.12 (2.16
        // m) and 0.22 at 0.4 (7.2 m), reaching silence at 18 m.
        ambient.rolloffMode = AudioRolloffMode.Custom;
        ambient.minDistance = 1f;
        ambient.maxDistance = 18f;
        ambient.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(0.12f, 0.6f), new Keyframe(0.4f, 0.22f),
            new Keyframe(0.75f, 0.06f), new Keyframe(1f, 0f)));
        ambient.playOnAwake = false;
        // Looping but at volume 0 and not playing; Build itself never starts it.
        ambient.loop = true;
        ambient.volume = 0f;
        ambient.dopplerLevel = 0f;
        ambient.spread = 20f;
        bj.AmbientAudio = ambient;

        BlackjackAudio.Route(bj.Audio);
        BlackjackAudio.Route(bj.AmbientAudio);
        // Runs only after every field and child object above has been assigned.
        bj.Initialize();
        return bj;
    }

    // ------------------------------------------------------------------ collider spots

    static GameObject Spot(GameObject root, string name, Vector3 anchorLocal,
                           Vector2 size, out GameObject highlight)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        // A 4 cm collider centred at 0.82 m covers 0.80 to 0.84 m, just above TableTop, so a
        // downward ray meets the zone before the table body.
        go.transform.localPosition = new Vector3(anchorLocal.x, 0.82f, anchorLocal.z);
        go.layer = root.layer;
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(size.x, 0.04f, size.y);

        // highlight strip
        var hl = GameObject.CreatePrimitive(PrimitiveType.Cube);
        hl.name = name + "_Highlight";
        var col = hl.GetComponent<Collider>();
        // The cube's own collider is removed so only the zone box takes hits. Destroy takes effect
        // at the end of the frame.
        if (col != null) UnityEngine.Object.Destroy(col);
        hl.transform.SetParent(root.transform, false);
        hl.transform.localPosition = new Vector3(anchorLocal.x, 0.8085f, anchorLocal.z);
        hl.transform.localScale = new Vector3(size.x, 0.003f, size.y);
        hl.layer = root.layer;
        var r = hl.GetComponent<Renderer>();
        r.sharedMaterial = HighlightMaterial();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Starts hidden; the returned object is what the seat components switch on and off.
        hl.SetActive(false);
        highlight = hl;
        return go;
    }

    /// <summary>
    /// One material serves every highlight on every table and is created on first use.
    /// </summary>
    static Material _highlightMaterial;

    /// <summary>
    /// Geteiltes, transparent-gelbes Markierungsmaterial fuer alle Trefferzonen.
    /// </summary>
    static Material HighlightMaterial()
    {
        if (_highlightMaterial != null) return _highlightMaterial;
        // Prefers the Unlit shader and falls back to Lit.
        var shader = Shader.Find("Universal Render Pipeline/Unlit")
                     ?? Shader.Find("Universal Render Pipeline/Lit");
        var mat = new Material(shader) { name = "PeakBlackjack_Highlight" };
        // Yellow at 45% alpha.
        var color = new Color(1f, 0.9f, 0.3f, 0.45f);
        mat.SetColor("_BaseColor", color);
        mat.SetColor("_Color", color);
        mat.SetFloat("_Surface", 1f);        // transparent
        mat.SetFloat("_Blend", 0f);          // alpha blend
        mat.SetFloat("_ZWrite", 0f);
        mat.SetInt("_SrcBlend", 5);          // SrcAlpha
        mat.SetInt("_DstBlend", 10);         // OneMinusSrcAlpha
        mat.SetOverrideTag("RenderType", "Transparent");
        // 3000 is Unity's transparent render queue.
        mat.renderQueue = 3000;
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        _highlightMaterial = mat;
        return mat;
    }

    /// <summary>
    /// A missing child stops Build with an exception naming the path. Find also accepts
    /// slash-separated paths to nested children.
    /// </summary>
    static Transform Require(GameObject root, string path)
    {
        return root.transform.Find(path)
               ?? throw new Exception($"'{path}' fehlt im Prefab");
    }

    static ParticleSystem FindFx(GameObject root, string name)
    {
        var t = root.transform.Find(name);
        return t != null ? t.GetComponent<ParticleSystem>() : null;
    }

    /// <summary>
    /// The prototype is copied so prefab materials stay unchanged. Both _BaseColor and _Color are
    /// set so URP and legacy shader property names get the colour.
    /// </summary>
    static Material Emissive(Material proto, Color color, Color emission)
    {
        var m = new Material(proto);
        m.SetColor("_BaseColor", color);
        m.SetColor("_Color", color);
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", emission);
        return m;
    }

    /// <summary>
    /// Walks the hierarchy depth-first and sets every descendant.
    /// </summary>
    static void SetLayerRecursive(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayerRecursive(t.GetChild(i), layer);
    }

    static TMP_Text Text(GameObject parent, string name, Vector3 localPos,
        float widthCm, float heightCm, float minSize, float maxSize, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPos;
        // Turned 180 degrees about Y relative to the anchor's parent.
        go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        // At 0.01 scale, one sizeDelta unit equals one centimetre in the world.
        go.transform.localScale = Vector3.one * 0.01f;
        try
        {
            var tmp = go.AddComponent<TextMeshPro>();
            var font = GetFont();
            if (font != null) tmp.font = font;
            tmp.rectTransform.sizeDelta = new Vector2(widthCm, heightCm);
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = minSize;
            tmp.fontSizeMax = maxSize;
            // Auto sizing starts at maxSize and shrinks toward minSize to fit, and text that still
            // overflows is truncated.
            tmp.fontSize = maxSize;
            tmp.color = color;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            tmp.overflowMode = TextOverflowModes.Truncate;
            tmp.characterSpacing = 2f;
            tmp.text = "";
            return tmp;
        }
        catch (Exception ex)
        {
            BlackjackLog.Warning($"[Builder] Text '{name}' konnte nicht angelegt werden: {ex.Message}");
            // On failure the object is removed and null returned, so callers must cope with a
            // missing text.
            UnityEngine.Object.Destroy(go);
            return null;
        }
    }

    /// <summary>
    /// The first font whose name contains "daruma" wins. Otherwise it takes the first font whose
    /// name has no "icon", "emoji" or "sprite".
    /// </summary>
    public static TMP_FontAsset GetFont()
    {
        // A found font is returned at once. If none was found, _fontSearched stays false and the
        // next call searches again.
        if (_font != null || _fontSearched) return _font;
        try
        {
            TMP_FontAsset fallback = null;
            // FindObjectsOfTypeAll also returns loaded font assets that are not in any scene.
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f == null) continue;
                var fn = f.name.ToLowerInvariant();
                if (fn.Contains("daruma")) { _font = f; break; }
                if (fallback == null && !fn.Contains("icon") && !fn.Contains("emoji") &&
                    !fn.Contains("sprite")) fallback = f;
            }
            if (_font == null) _font = fallback;
            if (_font != null)
            {
                _fontSearched = true;
                BlackjackLog.Debug($"[Builder] Font: {_font.name}");
            }
        }
        catch (Exception ex) { BlackjackLog.Warning($"[Builder] Font-Suche fehlgeschlagen: {ex.Message}"); }
        return _font;
    }

    /// <summary>
    /// Gold body, dark red trim and warm yellow glow, shared by every table.
    /// </summary>
    static readonly Color BodyColor = new Color(0.85f, 0.65f, 0.15f);
    static readonly Color TrimColor = new Color(0.45f, 0.10f, 0.10f);
    static readonly Color Glow = new Color(1f, 0.85f, 0.25f);
}
