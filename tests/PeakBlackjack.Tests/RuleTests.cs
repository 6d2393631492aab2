// Regeln und Zweige: Blackjack-Regeln, Einsatz-Ablehnungen, Abrechnung, Log-Stufen.
using Peak.Afflictions;
using PeakBlackjack;
using PeakBlackjack.Table;
using static PeakBlackjack.Table.BlackjackRules;
using static PeakBlackjack.Table.SeatOutcome;

/// <summary>
/// Checks the blackjack rule helpers, seat betting refusals, chip-to-status bookkeeping in
/// RewardService, settlement outcomes and log filtering against the Host test harness. Hands are
/// built with H from rank numbers, and the assertions pin exact totals, outcomes, refusal keys and
/// status amounts. Some tests start with Host.Start and the betting test starts with Host.Camp;
/// both pass config text that overrides single Balance or Logging settings.
/// </summary>
public class RuleTests
{
    // Karte = Rang in Farbe 0 (0 = Ass, 9..12 = Zehnerwert); 13 + r ist derselbe Rang in Farbe 1.
    static byte[] H(params int[] ranks) => ranks.Select(r => (byte)r).ToArray();
    const CharacterAfflictions.STATUSTYPE Curse = CharacterAfflictions.STATUSTYPE.Curse;

    [Fact]
    public void HandValuesOutcomesAndPayouts()
    {
        Host.Start("Title");
        // Rank r from 1 to 8 counts r + 1, so H(0, 5) is ace plus six, giving a soft 17; adding a
        // ten-valued card forces the ace down to 1.
        Assert.Equal(17, HandValue(H(0, 5), out bool soft));
        Assert.True(soft);
        Assert.Equal(17, HandValue(H(0, 5, 9), out soft));
        Assert.False(soft);
        Assert.Equal(12, HandValue(H(0, 13)));   // zwei Asse
        Assert.Equal(10, Value(25));              // Koenig in Farbe 1
        Assert.True(IsBlackjack(H(0, 12)));
        Assert.False(IsBlackjack(H(0, 4, 4)));    // 21 aus drei Karten
        Assert.True(IsBust(H(9, 10, 1)));

        // The player's 22 loses as Bust even though the dealer also busts with 23.
        Assert.Equal(Bust, Outcome(H(9, 10, 1), H(9, 10, 2)));   // eigener Bust verliert auch bei Dealer-Bust
        Assert.Equal(Push, Outcome(H(0, 9), H(0, 12)));
        Assert.Equal(DealerBlackjack, Outcome(H(9, 9), H(0, 12)));
        Assert.Equal(Blackjack, Outcome(H(0, 11), H(9, 9)));
        // Dealer draws to 26 and busts, so the player's 12 wins.
        Assert.Equal(Win, Outcome(H(9, 1), H(9, 5, 9)));
        Assert.Equal(Win, Outcome(H(9, 8), H(9, 7)));
        // Ace, six, six, seven would be 27 with the ace high, so it counts as 17 and loses to 20.
        Assert.Equal(Lose, Outcome(H(0, 4, 4, 5), H(9, 9)));
        // A three-card 21 is not a blackjack, so it ties the dealer's three-card 21.
        Assert.Equal(Push, Outcome(H(0, 4, 4), H(12, 6, 3)));

        // Expected totals are twice the stake for a win, the stake back on a push, nothing on any
        // loss, and 2.5 times the stake with halves rounded up for blackjack (1 gives 3, 3 gives
        // 8).
        Assert.Equal(new[] { 4, 3, 5, 8, 3, 0, 0, 0 }, new[] { Payout(Win, 2), Payout(Blackjack, 1), Payout(Blackjack, 2),
            Payout(Blackjack, 3), Payout(Push, 3), Payout(Lose, 3), Payout(Bust, 3), Payout(DealerBlackjack, 3) });

        Assert.Equal("7/17", ValueText(H(0, 5)));
        Assert.Equal("21", ValueText(H(0, 4, 4)));
        Assert.Equal("BLACKJACK", ValueText(H(0, 12)));
        Assert.Equal("BUST", ValueText(H(9, 10, 1)));
    }

    [Fact]
    public void BetRefusals()
    {
        var t = Host.Camp("[Balance]\nMaxChipsPerRound = 2\n");
        // A curse of 0.925 alone blocks the local bet with the life key; subtracting 1 removes it
        // again.
        Host.Me.refs.afflictions.AddStatus(Curse, 0.925f);
        Assert.False(t.CanLocalBet(0, out var why));
        Assert.Equal("interact.bet.life", why);
        Host.Me.refs.afflictions.SubtractStatus(Curse, 1f);

        Host.Use("Seat_0_Bet");
        // Two chips on seat 0 reach the MaxChipsPerRound cap of 2.
        Host.Use("Seat_0_Bet");
        Assert.False(t.CanLocalBet(0, out why));
        Assert.Equal("interact.bet.limit", why);
        // While the local player holds chips on seat 0, another seat is refused with the seats
        // key.
        Assert.False(t.CanLocalBet(1, out why));
        Assert.Equal("interact.bet.seats", why);
        t.ApplyBet(2, 7, "Bob");   // Einsatz eines anderen Spielers kommt an
        Assert.False(t.CanLocalBet(2, out why));
        // The seat's interaction text shows the other player's name in capitals.
        Assert.Equal("BOB's seat", Host.Spot("Seat_2_Bet").GetInteractionText());
        // Once a deal is applied, betting is closed for every seat.
        t.ApplyDeal(1);
        Assert.False(t.CanLocalBet(3, out why));
        Assert.Equal("interact.bet.closed", why);
    }

    [Fact]
    public void PendingStepsAndHealing()
    {
        Host.Start("Title", "[Balance]\nChipPercent = 1\n");
        var a = Host.Me.refs.afflictions;
        RewardService.Pay(1);
        Assert.Equal(0f, Host.Injury);            // 1 % bleibt offen
        RewardService.Pay(2);
        // Status is applied in steps of 0.025, so 3 % makes one step and leaves 0.5 % pending.
        Assert.Equal(0.025f, Host.Injury, 4);     // 3 % -> eine Stufe, 0,5 % offen
        RewardService.Pay(1);
        Assert.Equal(0.015f, RewardService.Pending, 4);

        RewardService.Settle(Blackjack, 1, false, false, out int pct);   // +3 % verrechnet zuerst den offenen Rest
        Assert.Equal(2, pct);                     // netto: 3 % zurueck, 1 % Einsatz
        Assert.Equal(0.025f, Host.Injury, 4);
        // This win is expected to heal the one applied step completely.
        RewardService.Settle(Win, 1, false, false, out _);
        Assert.Equal(0f, Host.Injury, 4);
        RewardService.Settle(Win, 1, true, false, out _);   // verdoppelt
        Assert.Equal(new[] { typeof(Affliction_HealAll), typeof(Affliction_InfiniteStamina), typeof(Affliction_InfiniteStamina),
            typeof(Affliction_AddBonusStamina) }, a.afflictionList.Select(x => x.GetType()));
        RewardService.Settle(Win, 5, false, false, out _);
        // A credit larger than the injury is dropped; the following Pay(2) shows pending starting
        // fresh at 0.02.
        Assert.Equal(0f, Host.Injury);            // nie unter null, kein Guthaben
        RewardService.Pay(2);
        Assert.Equal(0.02f, RewardService.Pending, 4);
    }

    [Fact]
    public void AffordAndRefusedStatus()
    {
        Host.Start("Title", "[Balance]\nChipPercent = 1\n");
        var a = Host.Me.refs.afflictions;
        a.AddStatus(Curse, 0.9f);
        // At curse 0.9, two chips at 1 % each fit, four do not.
        Assert.True(RewardService.CanAfford(2));
        Assert.False(RewardService.CanAfford(4));
        RewardService.Pay(2);                      // 2 % offen zaehlen mit
        // Pending chips count toward the limit, so after paying 2 the next 2 no longer fit.
        Assert.False(RewardService.CanAfford(2));

        a.AddStatus(Curse, 1f);                    // voll: das Spiel lehnt ab
        // With the curse full, Pay returns false and records neither pending nor injury.
        Assert.False(RewardService.Pay(1));
        Assert.Equal(0f, RewardService.Pending);
        Assert.Equal(0f, Host.Injury);
    }

    [Fact]
    public void BankCurseAndAirport()
    {
        Host.Start("Title");
        var a = Host.Me.refs.afflictions;
        // With the last argument true, Settle returns outcome and percentage but applies no
        // status.
        Assert.Equal(RoundOutcome.Cursed, RewardService.Settle(DealerBlackjack, 5, false, true, out _));
        Assert.Equal(RoundOutcome.Win, RewardService.Settle(Win, 2, false, true, out int pct));
        Assert.Equal(2, pct);
        Assert.Equal(RoundOutcome.Lose, RewardService.Settle(Lose, 2, false, true, out pct));
        Assert.Equal(-2, pct);                    // Verlust ist negativ
        Assert.Equal(0f, a.statusSum);             // Flughafen: nichts angewendet
        Assert.Empty(a.afflictionList);
        Assert.Equal(RoundOutcome.Push, RewardService.Settle(Push, 2, false, false, out pct));   // Einsatz zurueck, kein Verlust
        Assert.Equal(0, pct);

        RewardService.Settle(DealerBlackjack, 5, false, false, out _);
        Assert.Equal(0.15f, Host.Status(Curse), 4);
        Plugin.BankCurse.Value = false;
        // With BankCurse off, the outcome is still Cursed but the curse stays at 0.15.
        Assert.Equal(RoundOutcome.Cursed, RewardService.Settle(DealerBlackjack, 5, false, false, out _));
        Assert.Equal(0.15f, Host.Status(Curse), 4);
    }

    [Fact]
    public void LogLevelFilters()
    {
        Host.Start("Title", "[Logging]\nLogLevel = Warning\n");
        // Only log output written after this mark is examined.
        int mark = Host.Log.ToString().Length;
        UnityEngine.SceneManagement.SceneManager.LoadScene("Title");   // schreibt eine Info-Zeile
        BlackjackLog.Warning("warn-line");
        BlackjackLog.Error("error-line");
        var log = Host.Log.ToString()[mark..];
        // At Warning level the scene info line is filtered out while warnings and errors still
        // appear.
        Assert.DoesNotContain("Szene 'Title'", log);
        Assert.Contains("warn-line", log);
        Assert.Contains("error-line", log);
    }
}
