/*
 * Builds each table sound procedurally on first use as a mono 44.1 kHz AudioClip, and routes audio
 * sources into the game's SFX mixer group. Each clip property lazily passes a generator of time
 * and duration to Build, which samples it, scales loud results down and returns the clip for
 * caching in a static field. The generators combine sine partials, a sawtooth, a shared xorshift
 * noise source and the Env attack-hold-decay envelope. SfxGroup tries several fallbacks, caches
 * the first group it finds and retries at most every 5 s while nothing is found.
 */
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;

namespace PeakBlackjack.Table;

/// <summary>
/// Tischsounds als prozedural erzeugte Mono-Clips (Chips, Karten, Jingles).
///
/// Lautstaerke: Die Quellen werden ueber die SFX-Mixergruppe des Spiels geleitet
/// (Route), damit sie Master- und SFX-Regler folgen; zusaetzlich skaliert der
/// Config-Wert Audio.Volume. Die Gruppensuche wird hoechstens alle 5 s wiederholt,
/// solange nichts gefunden wurde.
/// </summary>
public static class BlackjackAudio
{
    private const int Rate = 44100;
    private const float TWOPI = 2f * Mathf.PI;
    private static AudioMixerGroup? _sfxGroup;
    /// <summary>
    /// Starts at 0, so the first access searches at once.
    /// </summary>
    private static float _nextSearch;

    /// <summary>Lautstaerke 0-2 aus der Config, Standard 1.</summary>
    public static float Volume => Plugin.SoundVolume != null ? Mathf.Clamp(Plugin.SoundVolume.Value, 0f, 2f) : 1f;

    /// <summary>Lautstaerke der Lockmelodie im Leerlauf: AttractVolume × Audio.Volume.</summary>
    public static float AttractVolume => Volume * (Plugin.AttractVolume != null ? Mathf.Clamp(Plugin.AttractVolume.Value, 0f, 2f) : 1f);

    /// <summary>
    /// Mixer-Gruppe des Spiels fuer SFX: erst SFX_Player.defaultMixerGroup,
    /// sonst die SFX-Gruppe im Master-Mischer, sonst eine SFX-Gruppe aus allen
    /// geladenen Mischern, zuletzt deren Master-Gruppe. Null, wenn nichts
    /// gefunden wird.
    /// </summary>
    public static AudioMixerGroup? SfxGroup
    {
        get
        {
            // Unity's null check also treats a destroyed cached group as missing, which triggers a
            // new search.
            if (_sfxGroup != null) return _sfxGroup;
            // During the 5 s back-off this returns null without searching; unscaledTime keeps the
            // back-off running even when the time scale is 0.
            if (Time.unscaledTime < _nextSearch) return null;
            _nextSearch = Time.unscaledTime + 5f;
            try
            {
                var player = Object.FindFirstObjectByType<SFX_Player>();
                if (player != null && player.defaultMixerGroup != null)
                    _sfxGroup = player.defaultMixerGroup;

                // A group from SFX_Player only lends its mixer to the Master fallback; otherwise
                // the game's master mixer is tried with FindSfx.
                var mixer = _sfxGroup != null ? _sfxGroup.audioMixer : MasterMixer;
                if (_sfxGroup == null && mixer != null) _sfxGroup = FindSfx(mixer);
                if (_sfxGroup == null)
                {
                    // Alle geladenen Gruppen aus Mischern mit "SFXVolume" durchsuchen:
                    // exakt "SFX" bevorzugt, sonst die erste, die "sfx" im Namen traegt.
                    AudioMixerGroup? inexact = null;
                    foreach (var g in Resources.FindObjectsOfTypeAll<AudioMixerGroup>())
                    {
                        // GetFloat returns false when a mixer exposes no SFXVolume parameter, so
                        // groups of such mixers are skipped.
                        if (g == null || g.audioMixer == null || !g.audioMixer.GetFloat("SFXVolume", out _)) continue;
                        if (string.Equals(g.name, "SFX", System.StringComparison.OrdinalIgnoreCase)) { _sfxGroup = g; break; }
                        if (inexact == null && g.name.IndexOf("sfx", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            inexact = g;
                        mixer ??= g.audioMixer;
                    }
                    _sfxGroup ??= inexact;
                }
                if (_sfxGroup == null && mixer != null)
                {
                    // Letzter Versuch: die Master-Gruppe des gefundenen Mischers.
                    var masterGroups = mixer.FindMatchingGroups("Master");
                    if (masterGroups != null && masterGroups.Length > 0) _sfxGroup = masterGroups[0];
                }
                if (_sfxGroup != null)
                    BlackjackLog.Info($"[Audio] Ausgabe ueber Mixer-Gruppe '{_sfxGroup.name}' ({_sfxGroup.audioMixer.name}) - folgt Master- und SFX-Regler.");
                else
                    BlackjackLog.Warning("[Audio] Keine Mixergruppe gefunden - Lautstaerke folgt den Spielreglern nicht (Config: Audio.Volume).");
            }
            catch (System.Exception ex)
            {
                // The search attempt ends here, but whatever was found so far is still returned,
                // and the next attempt waits for the back-off.
                BlackjackLog.Warning($"[Audio] Mixer-Suche fehlgeschlagen: {ex.Message}");
            }
            return _sfxGroup;
        }
    }

    /// <summary>Master-Mischer des Spiels aus StaticReferences.masterMixerGroup.</summary>
    private static AudioMixer? MasterMixer
    {
        get
        {
            try
            {
                var masterMixerGroup = SingletonAsset<StaticReferences>.Instance != null
                    ? SingletonAsset<StaticReferences>.Instance.masterMixerGroup : null;
                return masterMixerGroup != null ? masterMixerGroup.audioMixer : null;
            }
            catch (System.Exception ex)
            {
                BlackjackLog.Debug($"[Audio] StaticReferences nicht lesbar: {ex.Message}");
                return null;
            }
        }
    }

    private static AudioMixerGroup? FindSfx(AudioMixer mixer)
    {
        // Requires the exposed SFXVolume parameter, then tries the three spellings in order and
        // takes the first match.
        if (mixer == null || !mixer.GetFloat("SFXVolume", out _)) return null;
        foreach (var groupName in new[] { "SFX", "Sfx", "sfx" })
        {
            var g = mixer.FindMatchingGroups(groupName);
            if (g != null && g.Length > 0) return g[0];
        }
        return null;
    }

    /// <summary>
    /// Leitet eine Quelle ueber die SFX-Mixergruppe des Spiels. Gibt true zurueck,
    /// wenn die Gruppe zugewiesen wurde.
    /// </summary>
    public static bool Route(AudioSource? source)
    {
        if (source == null) return false;
        var group = SfxGroup;
        // When there is no group yet, the source keeps its current output.
        if (group == null) return false;
        source.outputAudioMixerGroup = group;
        return true;
    }

    /// <summary>
    /// 32-bit xorshift state shared by all clips, so each clip's noise depends on which clips were
    /// built before it.
    /// </summary>
    private static uint _noiseState = 0x9E3779B9;
    private static float Noise(float t)
    {
        _noiseState ^= _noiseState << 13;
        _noiseState ^= _noiseState >> 17;
        _noiseState ^= _noiseState << 5;
        return _noiseState / (float)uint.MaxValue * 2f - 1f;
    }
    /// <summary>
    /// Linear rise to 1 over attack, flat for hold, then exponential decay. For example, with
    /// attack 0, hold 0.01 and rate 60, t = 0.02 gives exp(-0.6) ≈ 0.55. With attack 0, t &lt;
    /// attack is false for every t ≥ 0, so there is no division by zero.
    /// </summary>
    private static float Env(float t, float attack, float hold, float decayRate)
    {
        if (t < 0f) return 0f;
        if (t < attack) return t / attack;
        var e = t - attack - hold;
        return e <= 0f ? 1f : Mathf.Exp(-e * decayRate);
    }
    private static float Saw(float freq, float t)
    {
        // Rises from -1 toward 1 once per period; for example, 100 Hz at t = 0.0125 is phase 0.25,
        // giving an output of -0.5.
        var phase = (freq * t) % 1f;
        return 2f * phase - 1f;
    }

    private static AudioClip? _chip, _card, _flip, _win, _jackpot, _lose, _curse, _coin, _attract;

    public static AudioClip Chip => _chip ??= Build("PeakBlackjack_Chip", 0.16f, (t, d) =>
        Mathf.Sin(TWOPI * 2900f * t) * Env(t, 0f, 0.01f, 60f) * 0.7f +
        Noise(t) * Env(t, 0f, 0.004f, 120f) * 0.5f);

    public static AudioClip Card => _card ??= Build("PeakBlackjack_Card", 0.32f, (t, d) =>
    {
        // A noise swish amplitude-modulated at 11 Hz, followed by a tap that starts at 0.22 s.
        var swish = Noise(t) * Env(t, 0.02f, 0.06f, 30f) * 0.35f * (0.5f + 0.5f * Mathf.Sin(TWOPI * 11f * t));
        var l = t - 0.22f;
        var tap = l >= 0f ? (Mathf.Sin(TWOPI * 900f * l) * 0.6f + Noise(t) * 0.5f) * Env(l, 0f, 0.006f, 110f) : 0f;
        return swish + tap;
    });

    public static AudioClip Flip => _flip ??= Build("PeakBlackjack_Flip", 0.14f, (t, d) =>
        Noise(t) * Env(t, 0f, 0.008f, 90f) * 0.6f +
        Mathf.Sin(TWOPI * 1400f * t) * Env(t, 0.004f, 0.01f, 70f) * 0.4f);

    /// <summary>Kurzer Jingle: C5-E5-G5-C6.</summary>
    public static AudioClip Win => _win ??= Build("PeakBlackjack_Win", 0.95f, (t, d) =>
        Arpeggio(t, new[] { 523.25f, 659.25f, 783.99f, 1046.5f }, 0.17f, 0.9f));

    /// <summary>Blackjack-Jackpot: aufwaertsarpeggio, dann ein schimmernder Dreiklang.</summary>
    public static AudioClip Jackpot => _jackpot ??= Build("PeakBlackjack_Jackpot", 2.4f, (t, d) =>
    {
        // Seven 0.11 s notes end at 0.77 s. Arpeggio keeps the last note ringing until the chime
        // triad takes over at 1.1 s.
        if (t < 1.1f) return Arpeggio(t, new[] { 523.25f, 659.25f, 783.99f, 1046.5f, 1318.5f, 1568f, 2093f }, 0.11f, 0.9f);
        var l = t - 1.1f;
        var chimes = Mathf.Sin(TWOPI * 1046.5f * l) + Mathf.Sin(TWOPI * 1318.5f * l) + Mathf.Sin(TWOPI * 1568f * l);
        var shimmer = 1f + 0.02f * Mathf.Sin(TWOPI * 6f * l);
        return chimes / 3f * shimmer * Env(l, 0.02f, 1.2f, 2.2f) * 0.8f;
    });

    /// <summary>
    /// The pitch falls linearly from 170 Hz to 85 Hz over the clip length d; at t = 0.35 it is
    /// 127.5 Hz.
    /// </summary>
    public static AudioClip Lose => _lose ??= Build("PeakBlackjack_Lose", 0.7f, (t, d) =>
        Saw(Mathf.Lerp(170f, 85f, t / d), t) * Env(t, 0.01f, 0.6f, 3f) * 0.45f);

    /// <summary>Bank-Fluch: langsames, verstimmtes Abwaertsmurmeln.</summary>
    public static AudioClip Curse => _curse ??= Build("PeakBlackjack_Curse", 1.4f, (t, d) =>
    {
        var f = Mathf.Lerp(240f, 95f, t / d);
        var wobble = 0.6f + 0.4f * Mathf.Sin(TWOPI * 9f * t);
        // Two sines 6% apart beat against each other as both glide from 240 Hz to 95 Hz.
        return (Mathf.Sin(TWOPI * f * t) + Mathf.Sin(TWOPI * (f * 1.06f) * t)) * 0.5f * wobble * Env(t, 0.05f, 1.2f, 1.8f) * 0.7f;
    });

    /// <summary>Muenzklang: zwei kurze metallische Klings mit schnellem Ausklingen.</summary>
    public static AudioClip Coin => _coin ??= Build("PeakBlackjack_Coin", 0.5f, (t, d) =>
    {
        // The time base restarts at 0.22 s, giving a second, identical kling.
        var l = t < 0.22f ? t : t - 0.22f;
        return (Mathf.Sin(TWOPI * 2350f * l) + 0.6f * Mathf.Sin(TWOPI * 3520f * l)) * Env(l, 0f, 0.2f, 22f) * 0.5f;
    });

    /// <summary>
    /// Lockmelodie im Leerlauf: 16 perlende Toene, ab 3,3 s dieselbe Folge eine
    /// Oktave tiefer als Bass, dazu zwei leise metallische Klings.
    /// Lautstaerke: AttractVolume des Mods.
    /// </summary>
    public static AudioClip Attract => _attract ??= Build("PeakBlackjack_Attract", 6f, (t, d) =>
    {
        var notes = new[] { 587.33f, 698.46f, 880f, 1174.7f, 880f, 698.46f, 587.33f, 523.25f,
            659.25f, 783.99f, 987.77f, 1318.5f, 987.77f, 783.99f, 659.25f, 493.88f };
        var tone = 0f;
        const float step = 0.18f;
        var i = (int)(t / step);
        // 16 steps of 0.18 s end at 2.88 s; after that only bass and klings remain.
        if (i < notes.Length)
        {
            var l = t - i * step;
            var f = notes[i];
            var v = Mathf.Sin(TWOPI * f * l) + 0.4f * Mathf.Sin(TWOPI * f * 2f * l) + 0.12f * Mathf.Sin(TWOPI * f * 4f * l);
            tone += v / 1.5f * Env(l, 0.004f, 0.03f, 9f) * 0.5f;
        }
        // Bass: dieselbe Folge eine Oktave tiefer.
        var bs = t - 3.3f;
        // The bass restarts the same steps at half frequency from 3.3 s and runs until the clip
        // ends.
        if (bs >= 0f)
        {
            var j = (int)(bs / step);
            if (j < notes.Length)
            {
                var l = bs - j * step;
                var f = notes[j] * 0.5f;
                tone += Mathf.Sin(TWOPI * f * l) * Env(l, 0.005f, 0.05f, 10f) * 0.28f;
            }
        }
        foreach (var st in new[] { 2.95f, 5.85f })
        {
            var ts = t - st;
            if (ts >= 0f && ts < 0.25f)
                tone += (Mathf.Sin(TWOPI * 2350f * ts) + 0.5f * Mathf.Sin(TWOPI * 3520f * ts)) * Env(ts, 0f, 0.05f, 24f) * 0.22f;
        }
        return tone;
    });

    private static float Arpeggio(float t, float[] notes, float noteLength, float gain)
    {
        // The index is clamped, so the final note keeps sounding after its step. For example, Win
        // at t = 0.4 plays index 2 (G5) at local time 0.06.
        var i = Mathf.Min(notes.Length - 1, (int)(t / noteLength));
        var l = t - i * noteLength;
        var f = notes[i];
        // The partial weights 1, 0.35 and 0.15 sum to 1.5, which the division below undoes.
        var v = Mathf.Sin(TWOPI * f * l) + 0.35f * Mathf.Sin(TWOPI * f * 2f * l) + 0.15f * Mathf.Sin(TWOPI * f * 3f * l);
        // The last note holds for 0.5 s instead of 0.02 s so the phrase rings out.
        var hold = i == notes.Length - 1 ? 0.5f : 0.02f;
        return v / 1.5f * Env(l, 0.005f, hold, 12f) * gain;
    }

    private static AudioClip Build(string name, float seconds, System.Func<float, float, float> generator)
    {
        // For example, 0.16 s gives 7056 samples.
        var n = (int)(seconds * Rate);
        var samples = new float[n];
        // Starting above 0 keeps the gain division finite for a silent generator.
        var peak = 0.001f;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)Rate;
            var v = generator(t, seconds);
            samples[i] = v;
            peak = Mathf.Max(peak, Mathf.Abs(v));
        }
        // Only scales down: a peak of 1.7 gives gain 0.5 and a final peak of 0.85, while quieter
        // clips keep gain 1.
        var gain = Mathf.Min(1f, 0.85f / peak);
        for (var i = 0; i < n; i++) samples[i] = Mathf.Clamp(samples[i] * gain, -1f, 1f);
        var clip = AudioClip.Create(name, n, 1, Rate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
