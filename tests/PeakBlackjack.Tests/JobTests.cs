// Je Aufgabe des Plug-ins ein Test, so wie Plugin sie anstoesst: Plug-in laden, Szene laden, an den Spots handeln.
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using PeakBlackjack;
using PeakBlackjack.Net;
using PeakBlackjack.Placement;
using PeakBlackjack.Table;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using State = PeakBlackjack.Table.BlackjackTable.TableState;

/// <summary>
/// Each test begins with Host.Start or Host.Camp, which rebuilds the world, the network state and
/// the config file, so the tests share only the process-wide log and caches noted below.
/// </summary>
public class JobTests
{
    /// <summary>
    /// ChipPercent 5 makes one chip cost 0.05 Injury, and the short timers keep each test within a
    /// few simulated seconds.
    /// </summary>
    const string Fast = "[Balance]\nChipPercent = 5\nBettingSeconds = 5\nTurnSeconds = 5\n";

    [Fact]
    public void ConfigFileReachesPlugin()
    {
        // A config with only some keys must still take effect: the airport gets no table, and
        // ChipPercent 5 reaches RewardService.
        Host.Start("Airport", "[General]\nEnableAtAirport = false\n[Balance]\nChipPercent = 5\n");
        Assert.Empty(TablePlacer.All);
        Assert.Equal(5, RewardService.ChipPercent);

        // With cfg null, Host.Start deletes the file, so the plugin writes a fresh one with every
        // setting at its default.
        Host.Start("Title", null);   // ohne Datei: wird mit allen Einstellungen geschrieben
        // The regex keeps only lines of the form key = value, so headers, comments and blank lines
        // are left out of the count of 11.
        var entries = File.ReadAllLines(Host.CfgPath).Where(l => Regex.IsMatch(l, @"^\w+ = ")).ToArray();
        Assert.Equal(11, entries.Length);
        Assert.Contains("ChipPercent = 1", entries);
        Assert.Contains("LogLevel = Info", entries);
    }

    [Fact]
    public void AirportTable()
    {
        Host.Start("Airport", "[Balance]\nChipPercent = 5\n");
        var t = Assert.Single(TablePlacer.All);
        Assert.Equal(new Vector3(-3f, 0.55f, 81.67f), t.transform.position);
        Assert.Equal("BLACKJACK", t.TitleText.text);
        Assert.Equal("FREE PLAY - TAKE A SEAT", t.MessageText.text);
        // The ray starts one unit above each spot and points down on the Default layer, ignoring
        // triggers; its first hit must be the spot itself, so nothing else on the table covers it.
        foreach (var path in new[] { "Seat_0_Bet", "Seat_4_Bet", "Seat_0_Hand", "Seat_4_Hand", "DealerSpot", "ShoeInteract" })
        {
            var spot = t.transform.Find(path);
            Assert.True(Physics.Raycast(spot.position + Vector3.up, Vector3.down, out var hit, 2f,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore), path);
            Assert.Same(spot.gameObject, hit.collider.gameObject);
        }
        // Host.Log gathers console output from the start of the process, so this passes even when
        // an earlier test loaded the bundle.
        Assert.Contains("[Bundle] Geladen", Host.Log.ToString());   // einmal je Prozess
        Host.Use("Seat_0_Bet");
        Assert.Equal(1, t.Seats[0].Chips);
        Assert.Equal(0f, Host.Injury);   // Freispiel
    }

    [Fact]
    public void CampfireTables()
    {
        Host.Start("Level_1");
        Host.Ground();
        Host.Campfire(10f, 5f);
        // This fire has no ground below it, so it must get no table; that is why exactly one table
        // is expected.
        Host.Campfire(1000f, 0f);   // kein Boden darunter
        EngineLoop.Run(4.5f);
        var t = Assert.Single(TablePlacer.All);
        var toFire = new Vector3(10f, 0f, 5f) - t.transform.position;
        toFire.y = 0f;
        Assert.InRange(toFire.magnitude, 4.2f, 6.6f);
        // Facing within 0.05 of the unit vector to the fire means the table's forward direction
        // points at the fire.
        Assert.True((t.transform.forward - toFire.normalized).magnitude < 0.05f);   // blickt zum Feuer
        Assert.Equal(0f, t.transform.position.y, 3);

        // Host.Start does not call Ground, so this scene has no terrain and the fire gets no
        // table.
        Host.Start("Level_2");   // Szene ohne Boden
        Host.Campfire(0f, 0f);
        EngineLoop.Run(2.5f);
        Assert.Empty(TablePlacer.All);
    }

    [Fact]
    public void RoundAtCampfire()
    {
        var t = Host.Camp(Fast);
        var a = Host.Me.refs.afflictions;
        Host.Use("Seat_0_Bet");
        Assert.Equal(0.05f, Host.Injury, 4);
        // 4.8 s is just under BettingSeconds 5, so betting is still open; the next 3 s give the
        // deal time to happen.
        EngineLoop.Run(4.8f);
        Assert.Equal(State.Betting, t.State);
        Assert.True(Host.Until(() => t.DealerCards.Count == 2, 3f));
        Assert.Equal(2, t.Seats[0].Cards.Count);
        Assert.Equal(2, t.HandSpots[0].childCount);
        Assert.Equal(2, t.DealerHand.childCount);
        // The second dealer card lies face down, turned 180 degrees about its local z axis.
        Assert.Equal(180f, t.DealerHand.GetChild(1).localRotation.eulerAngles.z, 1);   // verdeckt

        // The cards come at random here; a blackjack ends the seat's turn at once, so standing is
        // tried only if the turn actually comes.
        if (Host.Until(() => t.IsMyTurn(0), 1f))   // zufaellige Karten: ohne Blackjack am Zug
        {
            Host.Use("Seat_0_Bet");   // stehen
            EngineLoop.Frame(0.02f);
            Assert.True(t.Seats[0].Done);
        }
        Assert.True(Host.Until(() => t.State == State.Result));
        var outcome = BlackjackRules.Outcome(t.Seats[0].Cards, t.DealerCards);
        Assert.Equal(outcome, t.Seats[0].Outcome);
        // The 0.05 Injury paid for one chip is reduced by Payout(outcome, 1) chips of 0.05 each
        // and floored at zero, so any payout of a full chip or more clears it.
        Assert.Equal(Math.Max(0f, 0.05f - BlackjackRules.Payout(outcome, 1) * 0.05f), Host.Injury, 4);
        // Curse rises to 0.11 only when the dealer has blackjack; every other outcome leaves it at
        // zero.
        Assert.Equal(outcome == SeatOutcome.DealerBlackjack ? 0.11f : 0f, Host.Status(CharacterAfflictions.STATUSTYPE.Curse), 4);
        Assert.Equal(outcome is SeatOutcome.Win or SeatOutcome.Blackjack, a.afflictionList.Count > 0);

        Assert.True(Host.Until(() => t.State == State.Idle, 12f));
        // Once the table is Idle again, every seat must be empty: actor -1, no chips and no cards,
        // with the chip and card objects gone too.
        Assert.All(t.Seats, s => Assert.True(s.Actor == -1 && s.Chips == 0 && s.Cards.Count == 0));
        Assert.Equal(0, t.HandSpots[0].childCount + t.BetSpots[0].childCount + t.DealerHand.childCount);
        Assert.Equal("TAKE A SEAT - BET YOUR HEALTH", t.MessageText.text);
    }

    [Fact]
    public void DoubleAtShoe()
    {
        var t = Host.Camp(Fast);
        // Two uses of the bet spot place two chips, 2 × 0.05 = 0.1 Injury; ApplyDeal with
        // PlainSeed then deals at once, without waiting out the betting timer.
        Host.Use("Seat_0_Bet");
        Host.Use("Seat_0_Bet");
        t.ApplyDeal(Host.PlainSeed);
        Assert.True(Host.Until(() => t.IsMyTurn(0), 3f));
        Assert.Equal(0.1f, Host.Injury, 4);
        // Doubling from the shoe doubles the stake from 2 to 4 chips, so Injury goes from 0.1 to
        // 0.2. It draws exactly one card and ends the turn, which is why TurnSeat returns to -1.
        Host.Use("ShoeInteract");
        EngineLoop.Run(0.6f);
        var s = t.Seats[0];
        Assert.True(s.Doubled && s.Done);
        Assert.Equal(4, s.Chips);
        Assert.Equal(3, s.Cards.Count);
        Assert.Equal(0.2f, Host.Injury, 4);
        Assert.Equal(-1, t.TurnSeat);
    }

    [Fact]
    public void TurnTimeoutStands()
    {
        var t = Host.Camp(Fast);
        Host.Use("Seat_0_Bet");
        t.ApplyDeal(Host.PlainSeed);
        Assert.True(Host.Until(() => t.IsMyTurn(0), 3f));
        // With PlainSeed the hand is under 10, so one more card keeps it below 21 and the turn
        // carries on.
        Host.Use("Seat_0_Hand");   // ziehen, dann nichts mehr
        Assert.True(Host.Until(() => t.IsMyTurn(0), 1f));
        Assert.Equal(3, t.Seats[0].Cards.Count);
        // Still the player's turn 4.7 s later, but after 0.5 s more TurnSeconds 5 has run out: the
        // seat stands on its 3 cards and is not dealt another.
        EngineLoop.Run(4.7f);
        Assert.True(t.IsMyTurn(0));
        EngineLoop.Run(0.5f);
        Assert.True(t.Seats[0].Done);
        Assert.Equal(3, t.Seats[0].Cards.Count);
        Assert.True(Host.Until(() => t.State == State.Result, 10f));
        Assert.NotEqual(SeatOutcome.None, t.Seats[0].Outcome);
    }

    [Fact]
    public void Multiplayer()
    {
        var t = Host.Camp();
        Player host = new(1, "Host"), guest = new(2, "Guest");
        // Actor 1 is listed first and so becomes master. Switching LocalPlayer lets one process
        // act as both peers, since each frame delivers only the inbox of the current LocalPlayer.
        PhotonNetwork.CurrentRoom = new Room("r", host, guest);
        PhotonNetwork.LocalPlayer = guest;
        // As a client, using the spot only sends a request to the master; no chip is placed until
        // the master answers.
        Host.Use("Seat_1_Bet");   // Client: nur Anfrage
        Assert.Equal(0, t.Seats[1].Chips);
        Assert.Equal(0, t.BetSpots[1].childCount);

        PhotonNetwork.LocalPlayer = host;
        // A frame as host delivers the guest's request, and the master seats actor 2 under the
        // guest's name with one chip.
        EngineLoop.Frame(0.02f);
        Assert.Equal((2, "Guest", 1), (t.Seats[1].Actor, t.Seats[1].Name, t.Seats[1].Chips));

        var got = new List<EventData>();
        Action<EventData> grab = got.Add;
        PhotonNetwork.NetworkingClient.EventReceived += grab;
        PhotonNetwork.LocalPlayer = guest;
        EngineLoop.Frame(0.02f);
        PhotonNetwork.NetworkingClient.EventReceived -= grab;
        // The master's broadcast holds four items: the table id, seat 1, actor 2 and the name. It
        // is captured from the guest's inbox.
        Assert.Contains(got, e => e.Sender == 1 && e.CustomData is object[] d && d.Length == 4
            && d[0] is int id && id == t.Id && d[1] is 1 && d[2] is 2 && (string)d[3] == "Guest");

        // Aufbau: der Client hat keine Tische, der Master schickt sie
        var layout = TablePlacer.All.Select(x => new TablePlacer.Placement(x.Id, x.transform.position, x.transform.rotation)).ToList();
        // The tables are cleared so that the guest rebuilds them only from the layout: each table
        // is sent as its id and seven floats, position then rotation, to actor 2 alone.
        TablePlacer.ClearAll();
        PhotonNetwork.LocalPlayer = host;
        BlackjackNet.SendLayout("Level_1", layout, 2);
        PhotonNetwork.LocalPlayer = guest;
        EngineLoop.Frame(0.02f);
        // The rebuilt tables must keep the master's ids in the same order and the exact position
        // and rotation.
        Assert.Equal(layout.Select(p => p.Id), TablePlacer.All.Select(x => x.Id));
        Assert.Equal((layout[0].Point, layout[0].Rotation), (Host.Table.transform.position, Host.Table.transform.rotation));
    }

    [Fact]
    public void LanguageFollowsGameOnSceneLoad()
    {
        Host.Start("Airport");
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.German;
        // A change of game language only takes effect when a scene loads, so the text stays
        // English until then.
        Assert.Equal("FREE PLAY - TAKE A SEAT", Host.Table.MessageText.text);
        SceneManager.LoadScene("Airport");
        EngineLoop.Run(0.1f);
        Assert.Equal("FREISPIEL - PLATZ NEHMEN", Host.Table.MessageText.text);
        Assert.Equal("Chip setzen (Freispiel)", Host.Spot("Seat_0_Bet").GetInteractionText());
        // A key with no translation comes back unchanged.
        Assert.Equal("no.such.key", PeakBlackjack.Localization.Loc.T("no.such.key"));
    }

    [Fact]
    public void InteractionRangeNearTable()
    {
        Host.Start("Airport");
        var cam = MainCamera.instance.transform;
        // The camera is placed 1.6 up and 1.1 forward in the table's local space, i.e. close to
        // the table; the interaction range must then be at least 3.4, and 2 once the camera moves
        // away.
        cam.position = Host.Table.transform.TransformPoint(new Vector3(0f, 1.6f, 1.1f));
        EngineLoop.Frame(0.02f);
        Assert.True(Interaction.instance.distance >= 3.4f);
        cam.position = new Vector3(0f, 0f, 0f);
        EngineLoop.Frame(0.02f);
        Assert.Equal(2f, Interaction.instance.distance);
    }

    [Fact]
    public void TableInGameLook()
    {
        Host.Start("Airport");
        var mats = Host.Table.transform.Find("Body").GetComponent<Renderer>().sharedMaterials;
        Assert.Equal(new[] { "PeakBlackjack_Body", "PeakBlackjack_Trim" }, mats.Select(m => m.name));
        Assert.All(mats, m => Assert.Equal("W/Peak_Standard", m.shader.name));

        // The built materials are cached for the whole process; destroying them makes the next
        // start build them again, this time with PeakShader off, which gives the _URP names.
        foreach (var m in mats) UnityEngine.Object.Destroy(m);   // Cache je Prozess: neu bauen lassen
        Host.Start("Airport", "[Visuals]\nPeakShader = false\n");
        mats = Host.Table.transform.Find("Body").GetComponent<Renderer>().sharedMaterials;
        Assert.Equal(new[] { "PeakBlackjack_Body_URP", "PeakBlackjack_Trim_URP" }, mats.Select(m => m.name));
        foreach (var m in mats) UnityEngine.Object.Destroy(m);
    }

    [Fact]
    public void DealerSpot()
    {
        Host.Start("Airport");
        var t = Host.Table;
        var dealer = Host.Spot("DealerSpot");
        Assert.False(dealer.IsInteractible(Host.Me));
        Host.Use("Seat_0_Bet");
        t.ApplyDeal(Host.PlainSeed);
        Assert.True(Host.Until(() => t.IsMyTurn(0), 3f));
        Assert.True(dealer.IsInteractible(Host.Me));
        Assert.Equal("Dealer shows " + BlackjackRules.ValueText(t.DealerCards.Take(1).ToList()), dealer.GetInteractionText());
        Host.Use("Seat_0_Bet");   // stehen: der Dealer deckt auf
        Assert.True(Host.Until(() => t.HoleRevealed, 2f));
        Assert.Equal("Dealer: " + BlackjackRules.ValueText(t.DealerCards), dealer.GetInteractionText());
    }

    [Fact]
    public void TableSound()
    {
        Host.Start("Airport");
        var t = Host.Table;
        // Both sources play through the game's SFX group, so the game's SFX volume setting applies
        // to them.
        Assert.Same(Host.Sfx, t.Audio.outputAudioMixerGroup);
        Assert.Same(Host.Sfx, t.AmbientAudio.outputAudioMixerGroup);
        Assert.Same(BlackjackAudio.Attract, t.AmbientAudio.clip);
        Assert.True(t.AmbientAudio.isPlaying);
        EngineLoop.Run(0.3f);
        // While the table is idle, the attract loop plays at volume 0.1; once a chip is placed, it
        // fades to 0 within 0.3 s.
        Assert.Equal(0.1f, t.AmbientAudio.volume, 4);
        Host.Use("Seat_0_Bet");
        EngineLoop.Run(0.3f);
        Assert.Equal(0f, t.AmbientAudio.volume);
    }

    [Fact]
    public void LightsAndEffectsByOutcome()
    {
        Host.Start("Airport");
        var t = Host.Table;
        var fx = new[] { t.FxCoins, t.FxConfetti, t.FxRays, t.FxSparkle };
        Host.Use("Seat_0_Bet");
        // The seed gives the seat a blackjack and the dealer none, so every win effect must be
        // playing and every light must switch to the bright material.
        t.ApplyDeal(Host.SeedWhere((seat, dealer) => BlackjackRules.IsBlackjack(seat) && !BlackjackRules.IsBlackjack(dealer)));
        Assert.True(Host.Until(() => t.State == State.Result, 10f));
        Assert.Equal(SeatOutcome.Blackjack, t.Seats[0].Outcome);
        Assert.All(fx, f => Assert.True(f.isPlaying, f.name));
        Assert.True(Host.Until(() => t.Lights.All(l => l.sharedMaterial == t.LightBright), 1f));

        Assert.True(Host.Until(() => t.State == State.Idle, 12f));
        Host.Use("Seat_0_Bet");
        // The dealer has blackjack and the seat does not; the marquee's curse colour is recognised
        // by blue above 0.6 and green below 0.5.
        t.ApplyDeal(Host.SeedWhere((seat, dealer) => !BlackjackRules.IsBlackjack(seat) && BlackjackRules.IsBlackjack(dealer)));
        Assert.True(Host.Until(() => t.MarqueeLight.color.b > 0.6f && t.MarqueeLight.color.g < 0.5f, 6f));   // Fluchfarbe
        Assert.Equal(SeatOutcome.DealerBlackjack, t.Seats[0].Outcome);
    }

    [Fact]
    public void DeveloperCalls()
    {
        Host.Start("Title");
        // A table made by hand in a scene with no campfire still gets an id of 10000 or more, is
        // listed in TablePlacer.All and in the Registry, and accepts bets.
        var t = TablePlacer.CreateAdHoc(new Vector3(5f, 0f, 5f), Quaternion.identity, false);
        Assert.True(t.Id >= 10000);
        Assert.Same(t, Assert.Single(TablePlacer.All));
        Assert.Same(t, BlackjackTable.Registry[t.Id]);
        Host.Use("Seat_0_Bet");
        Assert.Equal(1, t.Seats[0].Chips);
        // The yaw is written between 0 and 360, so -90 comes out as 270, and each coordinate has
        // two decimals.
        Assert.Equal("new AirportSpot(-3.00f, 0.55f, 81.67f, 270f),", TablePlacer.SpotLine(new Vector3(-3f, 0.55f, 81.67f), -90f));
        // Remove takes the table out of both TablePlacer.All and the Registry.
        TablePlacer.Remove(t);
        Assert.Empty(TablePlacer.All);
        Assert.False(BlackjackTable.Registry.ContainsKey(t.Id));
    }
}
