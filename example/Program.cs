// Beispiel: spielt die Rolle des Hosts. Es laedt das Plug-in wie BepInEx, legt an, was PEAK bereitstellt
// (Spielfigur, Kamera, Interaktion, SFX-Mixer), und liest die Befehle des Spielers von stdin.
using System;
using System.Globalization;
using System.Linq;
using PeakBlackjack;
using PeakBlackjack.Placement;
using PeakBlackjack.Table;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

const string Usage = "Befehle: scene NAME | campfire X Z | table N | look|use seat N|hand N|shoe|dealer | wait SEKUNDEN | status";

// Each object made here is moved to the DontDestroyOnLoad scene, so the scene command, whose
// LoadScene destroys the old scene's root objects, leaves the plug-in, player, camera and audio
// objects in place.
GameObject Kept(string name)
{
    var go = new GameObject(name);
    Object.DontDestroyOnLoad(go);
    return go;
}

// BepInEx: ein bleibendes Objekt traegt das Plug-in.
Kept("BepInEx_Manager").AddComponent<Plugin>();
// PEAK: Spielfigur, Kamera, Interaktion und die SFX-Gruppe eines Mischers mit "SFXVolume".
var character = Kept("Scout").AddComponent<Character>();
var camera = Kept("MainCamera").AddComponent<MainCamera>();
Kept("Interaction").AddComponent<Interaction>();
var mixer = new AudioMixer("MasterMixer");
mixer.SetFloat("SFXVolume", 0f);
Kept("SFX_Player").AddComponent<SFX_Player>().defaultMixerGroup = new AudioMixerGroup(mixer, "SFX");

// This is the table the player stands at. It stays null until a table command picks one, and look,
// use and the dealer part of status need it.
BlackjackTable table = null;
string line;
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries makes runs of spaces act as one separator. Blank lines and lines starting
    // with # are skipped without being echoed.
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    Console.WriteLine("> " + line.Trim());
    try
    {
        switch (words[0])
        {
            case "scene":
                SceneManager.LoadScene(words[1]);
                // Only scenes whose name starts with Level_ get a ground: a 500 by 500 box on the
                // Terrain layer, centred at y -0.5 with height 1, so its top face lies at y 0.
                if (words[1].StartsWith("Level_", StringComparison.Ordinal))
                {
                    var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Terrain") };
                    var box = ground.AddComponent<BoxCollider>();
                    box.center = new Vector3(0f, -0.5f, 0f);
                    box.size = new Vector3(500f, 1f, 500f);
                }
                // The old table went with the old scene, so the selection is dropped. Run(0.1f)
                // then plays three frames of 1/30 s (ceil(0.1 * 30 - 0.001) = 3), so the new
                // scene's Update calls and coroutines run before the next command.
                table = null;
                EngineLoop.Run(0.1f);
                break;
            case "campfire":
                new GameObject("Campfire").AddComponent<Campfire>().transform.position = new Vector3(Number(words[1]), 0f, Number(words[2]));
                break;
            case "table":
                // N indexes TablePlacer.All. A non-numeric N throws FormatException, which the
                // catch below turns into the usage line.
                table = TablePlacer.All[int.Parse(words[1])];
                // Vor den Tisch auf die Spielerseite (+Z), die Kamera in Augenhoehe.
                character.transform.position = table.transform.TransformPoint(new Vector3(0f, 0f, 1.1f));
                camera.transform.position = table.transform.TransformPoint(new Vector3(0f, 1.6f, 1.1f));
                // One 0.02 s frame lets each active component's Update run once with the new
                // positions before the message is printed.
                EngineLoop.Frame(0.02f);
                Console.WriteLine($"Am Tisch #{table.Id} bei {TablePlacer.Fmt(table.transform.position)}");
                break;
            case "look":
            case "use":
                var spot = Spot(words);
                if (spot == null) { Console.WriteLine("Kein Tisch oder kein solcher Platz. " + Usage); break; }
                if (words[0] == "use")
                {
                    if (!spot.IsInteractible(character)) { Console.WriteLine($"{spot.GetName()}: kann gerade nicht benutzt werden ({spot.GetInteractionText()})"); break; }
                    // Hold-type interactions are played out by running the engine for their
                    // interact time before finishing the cast, so Update and coroutines keep
                    // running during the hold. Other interactions fire at once.
                    if (spot is IInteractibleConstant cast)
                    {
                        EngineLoop.Run(cast.GetInteractTime(character));
                        cast.Interact_CastFinished(character);
                    }
                    else spot.Interact(character);
                }
                Console.WriteLine($"{spot.GetName()}: {spot.GetInteractionText()}");
                break;
            case "wait":
                // Frames are 1/30 s long, so wait 2 gives ceil(60 - 0.001) = 60 frames.
                EngineLoop.Run(Number(words[1]));
                break;
            case "status":
                Status();
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentOutOfRangeException || e is FormatException)
    {
        // A missing argument (words[1] on a one-word line) or an unparsable number ends only this
        // command. Any other exception leaves the loop and ends the program.
        Console.WriteLine(Usage);
    }
}

static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

// The target words map to a child path of the table: seat 2 gives Seat_2_Bet and hand 2 gives
// Seat_2_Hand. An unknown word, a missing child or no selected table gives null.
IInteractible Spot(string[] words)
{
    if (table == null) return null;
    string path = words[1] switch
    {
        "seat" => $"Seat_{int.Parse(words[2])}_Bet",
        "hand" => $"Seat_{int.Parse(words[2])}_Hand",
        "shoe" => "ShoeInteract",
        "dealer" => "DealerSpot",
        _ => null,
    };
    var t = path != null ? table.transform.Find(path) : null;
    return t != null ? t.GetComponent<IInteractible>() : null;
}

// Each card byte becomes the rank text at index BlackjackRules.Rank (0 to 12, A to K) plus the
// letter at index BlackjackRules.Suit in "SHDC". For example, rank 0 with suit 2 prints AD. With
// hideSecond, the card at index 1 prints as ??.
static string Cards(System.Collections.Generic.IReadOnlyList<byte> cards, bool hideSecond = false) =>
    string.Join(" ", cards.Select((c, i) => hideSecond && i == 1 ? "??" :
        new[] { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" }[BlackjackRules.Rank(c)] + "SHDC"[BlackjackRules.Suit(c)]));

void Status()
{
    if (table != null)
    {
        Console.WriteLine($"Tisch #{table.Id} [{table.State}] {table.TitleText.text}: {table.MessageText.text}");
        Console.WriteLine($"  Dealer: {Cards(table.DealerCards, !table.HoleRevealed)} ({table.DealerVisibleText()})");
        for (int i = 0; i < table.Seats.Length; i++)
        {
            var s = table.Seats[i];
            if (s.Chips > 0)
                Console.WriteLine($"  Platz {i}: {s.Name}, {s.Chips} Chip(s){(s.Doubled ? " verdoppelt" : "")}, {Cards(s.Cards)} ({BlackjackRules.ValueText(s.Cards)})");
        }
    }
    var a = character.refs.afflictions;
    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Spieler: Injury {0:P1}, Curse {1:P1}, Effekte: {2}",
        a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse),
        a.afflictionList.Count > 0 ? string.Join(", ", a.afflictionList) : "keine"));
}
