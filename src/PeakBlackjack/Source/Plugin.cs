/*
 * BepInEx entry point. On startup it stores the logger and instance as statics, binds every
 * setting into the plugin's config file, then initializes localization and registers networking.
 * It also hooks scene loads: every load refreshes localization, and each single-mode load starts a
 * table-placement coroutine for that scene's name. Other classes read the static ConfigEntry
 * properties directly, so these are only set once Awake has run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PeakBlackjack.Config;
using PeakBlackjack.Localization;
using PeakBlackjack.Net;
using PeakBlackjack.Placement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakBlackjack;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.evvivo.peakblackjack";
    public const string PluginName = "PEAK BLACKJACK";
    public const string PluginVersion = "1.0.2";
    public const string VersionLabel = "";
    /// <summary>
    /// With VersionLabel empty this is just PluginVersion; otherwise the label is appended after a
    /// space.
    /// </summary>
    public static string DisplayVersion => string.IsNullOrEmpty(VersionLabel) ? PluginVersion : $"{PluginVersion} {VersionLabel}";

    /// <summary>
    /// The null! only silences nullable warnings. These stay null until Awake assigns them, which
    /// BlackjackLog and the audio volume getters check for.
    /// </summary>
    internal static ManualLogSource Log { get; private set; } = null!;
    internal static Plugin Instance { get; private set; } = null!;

    internal static ConfigEntry<bool> EnableAtCampfires { get; private set; } = null!;
    internal static ConfigEntry<bool> EnableAtAirport { get; private set; } = null!;
    internal static ConfigEntry<int> ChipPercent { get; private set; } = null!;
    internal static ConfigEntry<int> MaxChipsPerRound { get; private set; } = null!;
    internal static ConfigEntry<float> BettingSeconds { get; private set; } = null!;
    internal static ConfigEntry<float> TurnSeconds { get; private set; } = null!;
    internal static ConfigEntry<bool> BankCurse { get; private set; } = null!;
    internal static ConfigEntry<bool> PeakShader { get; private set; } = null!;
    internal static ConfigEntry<float> SoundVolume { get; private set; } = null!;
    internal static ConfigEntry<float> AttractVolume { get; private set; } = null!;
    internal static ConfigEntry<BlackjackLogLevel> LogLevel { get; private set; } = null!;

    private void Awake()
    {
        Instance = this;
        // Assigned first because BlackjackLog writes nothing while Log is null.
        Log = Logger;
        Log.LogInfo($"{PluginName} {DisplayVersion} geladen.");

        EnableAtCampfires = Config.Bind("General", "EnableAtCampfires", true,
            "Ein Blackjack-Tisch neben jedem Lagerfeuer auf der Insel.");
        EnableAtAirport = Config.Bind("General", "EnableAtAirport", true,
            "Ein Tisch im Flughafen (Freispiel: Chips kosten nichts, Gewinne wirken nicht - das Spiel blockt dort Statuswerte).");
        // AcceptableValueRange lets BepInEx hold the entry within 1 to 10, and the later ranges
        // work the same way.
        ChipPercent = Config.Bind("Balance", "ChipPercent", 1,
            new ConfigDescription("Wert eines Chips in Prozent der Lebensleiste (wird beim Setzen als Verletzung abgezogen).",
                new AcceptableValueRange<int>(1, 10)));
        MaxChipsPerRound = Config.Bind("Balance", "MaxChipsPerRound", 20,
            new ConfigDescription("Hoechstzahl Chips je Spieler und Runde (vor dem Verdoppeln).",
                new AcceptableValueRange<int>(1, 60)));
        BettingSeconds = Config.Bind("Balance", "BettingSeconds", 15f,
            new ConfigDescription("Sekunden vom ersten Chip bis zum Austeilen (jeder weitere Chip haelt mindestens 5 s offen).",
                new AcceptableValueRange<float>(5f, 90f)));
        TurnSeconds = Config.Bind("Balance", "TurnSeconds", 20f,
            new ConfigDescription("Bedenkzeit je Zug; danach haelt der Spieler automatisch.",
                new AcceptableValueRange<float>(5f, 90f)));
        BankCurse = Config.Bind("Balance", "BankCurse", true,
            "Hat der Dealer einen Blackjack, verflucht die Bank alle am Tisch, die keinen haben.");
        PeakShader = Config.Bind("Visuals", "PeakShader", true,
            "Korpus im Spiel-Look (Shader W/Peak_Standard mit gemalten Schichten). Aus = glattes URP-Material.");
        SoundVolume = Config.Bind("Audio", "Volume", 1f,
            new ConfigDescription("Lautstaerke des Mods, zusaetzlich zu Master- und SFX-Regler des Spiels. 0 = stumm.",
                new AcceptableValueRange<float>(0f, 2f)));
        AttractVolume = Config.Bind("Audio", "AttractVolume", 1f,
            new ConfigDescription("Lautstaerke der Lockmelodie im Leerlauf, zusaetzlich zu Audio.Volume. 0 = aus.",
                new AcceptableValueRange<float>(0f, 2f)));
        LogLevel = Config.Bind("Logging", "LogLevel", BlackjackLogLevel.Info,
            "Wie gespraechig der Mod im BepInEx-Log ist.");

        // Runs after all entries are bound, so any setting read during these calls already exists.
        Loc.Initialize();
        BlackjackNet.Register();

        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Runs for every load, additive ones included, and sits outside the try, so a failure here
        // is not caught by it.
        Loc.Refresh();
        try
        {
            // Additive loads are skipped, so placement runs once per full scene change.
            if (mode != LoadSceneMode.Single) return;
            BlackjackLog.Info($"[Plugin] Szene '{scene.name}' geladen.");
            // The coroutine runs on this plugin's MonoBehaviour and stops if that object is
            // destroyed.
            StartCoroutine(TablePlacer.PlaceForScene(scene.name));
        }
        catch (System.Exception ex)
        {
            // Keeps an exception thrown here from escaping into SceneManager's sceneLoaded
            // callback.
            BlackjackLog.Error($"[Plugin] Fehler in OnSceneLoaded: {ex}");
        }
    }

    private void OnDestroy()
    {
        // The event is static; without removing the handler, it would keep calling into a
        // destroyed plugin.
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }
}
