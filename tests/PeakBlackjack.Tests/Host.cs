// Spielt den Host (BepInEx + PEAK): frische Welt je Test. Der Stand-in ist statisch, also nie parallel.
using PeakBlackjack;
using PeakBlackjack.Placement;
using PeakBlackjack.Table;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    /// <summary>
    /// Start writes or deletes this file before it adds Plugin, so each test's plugin reads exactly
    /// that test's settings.
    /// </summary>
    public static readonly string CfgPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.PluginGuid + ".cfg");
    /// <summary>Alles, was der Prozess auf die Konsole schreibt (das BepInEx-Log).</summary>
    public static readonly StringWriter Log = new();
    static readonly List<GameObject> Kept = new();
    public static Character Me;
    /// <summary>Die SFX-Gruppe des Spiels (wie im Beispiel: ein Mischer mit "SFXVolume").</summary>
    public static readonly AudioMixerGroup Sfx;

    static Host()
    {
        // This runs in the static constructor, so Log holds every console line from the first use
        // of Host onward. Tests compare slices of it.
        Console.SetOut(Log);
        // Ein Material der Spielszene mit PEAKs Shader; PeakStyle sucht nur einmal je Prozess.
        new Material(Shader.Find("W/Peak_Standard")) { name = "Airport_Kiosk" };
        var mixer = new AudioMixer("MasterMixer");
        mixer.SetFloat("SFXVolume", 0f);
        Sfx = new AudioMixerGroup(mixer, "SFX");
    }

    /// <summary>Neue Welt: Plug-in laden (cfg null = keine Datei), Spielfigur, Kamera, Interaktion, Szene.</summary>
    public static void Start(string scene, string cfg = "")
    {
        SceneManager.LoadScene("Reset");   // alte Tische gehen, solange Interaction noch lebt
        foreach (var go in Kept) Object.Destroy(go);
        Kept.Clear();
        // These statics outlive a test. A room left over from Multiplayer would make later tests
        // run as a client.
        PhotonNetwork.CurrentRoom = null;
        PhotonNetwork.LocalPlayer = new Player(-1, "");
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        // Null deletes the file so the plugin starts without one. Any other string, the default
        // included, becomes the file's whole content.
        if (cfg == null) File.Delete(CfgPath);
        else { Directory.CreateDirectory(Path.GetDirectoryName(CfgPath)); File.WriteAllText(CfgPath, cfg); }
        Keep("Plugin").AddComponent<Plugin>();
        Me = Keep("Scout").AddComponent<Character>();
        Keep("MainCamera").AddComponent<MainCamera>();
        Keep("Interaction").AddComponent<Interaction>();
        Keep("SFX_Player").AddComponent<SFX_Player>().defaultMixerGroup = Sfx;
        // The scene loads only after the plugin and the kept objects exist, so its scene handling
        // finds character, camera and interaction.
        SceneManager.LoadScene(scene);
        EngineLoop.Run(0.1f);
    }

    static GameObject Keep(string name)
    {
        var go = new GameObject(name);
        // Kept objects survive the "Reset" and test scene loads. Only the next Start destroys
        // them.
        Object.DontDestroyOnLoad(go);
        Kept.Add(go);
        return go;
    }

    /// <summary>Level-Szene mit Boden und einem Lagerfeuer im Ursprung; liefert den Tisch daneben.</summary>
    public static BlackjackTable Camp(string cfg = "")
    {
        Start("Level_1", cfg);
        Ground();
        Campfire(0f, 0f);
        // Tables appear over frames. These tests give placement 2.5 s before reading Table.
        EngineLoop.Run(2.5f);
        return Table;
    }

    public static void Ground()
    {
        var box = new GameObject("Ground") { layer = LayerMask.NameToLayer("Terrain") }.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(500f, 1f, 500f);
    }

    public static void Campfire(float x, float z) =>
        new GameObject("Campfire").AddComponent<Campfire>().transform.position = new Vector3(x, 0f, z);

    /// <summary>
    /// This is the first placed table and throws if none was placed.
    /// </summary>
    public static BlackjackTable Table => TablePlacer.All[0];
    public static IInteractible Spot(string path) => Table.transform.Find(path).GetComponent<IInteractible>();

    /// <summary>Taste halten bis zum Ende des Casts.</summary>
    public static void Use(string path)
    {
        var spot = (IInteractibleConstant)Spot(path);
        Assert.True(spot.IsInteractible(Me), path + ": " + spot.GetInteractionText());
        // This skips the hold time: it checks IsInteractible, then finishes the cast at once. On
        // failure the message shows the interaction text.
        spot.Interact_CastFinished(Me);
    }

    public static float Status(CharacterAfflictions.STATUSTYPE type) => Me.refs.afflictions.GetCurrentStatus(type);
    public static float Injury => Status(CharacterAfflictions.STATUSTYPE.Injury);

    /// <summary>Laesst die Schleife laufen, bis die Bedingung gilt (hoechstens max Sekunden).</summary>
    public static bool Until(Func<bool> done, float max = 30f)
    {
        // The loop steps 1/30 s frames, so max 30 gives at most 900 frames. done() is checked
        // again after the loop so a condition met on the last frame still counts.
        for (float t = 0f; t < max && !done(); t += 1f / 30f) EngineLoop.Frame(1f / 30f);
        return done();
    }

    /// <summary>Seed fuer einen Platz: Hand unter 10 (ist am Zug, eine Karte bleibt unter 21), Dealer ohne Blackjack.</summary>
    public static int PlainSeed => SeedWhere((seat, dealer) => BlackjackRules.HandValue(seat) < 10 && !BlackjackRules.IsBlackjack(dealer));

    /// <summary>Erster Seed, dessen erste Karten (ein Platz: 0 und 2, Dealer: 1 und 3) die Bedingung erfuellen.</summary>
    public static int SeedWhere(Func<byte[], byte[], bool> hands) => Enumerable.Range(1, 2000).First(s =>
    {
        // First throws InvalidOperationException if none of the seeds 1 to 2000 fits.
        var c = BlackjackRules.Shoe(s);
        return hands(new[] { c[0], c[2] }, new[] { c[1], c[3] });
    });
}
