/*
 * Picks each UI text by key from an English or a German table and fills in its placeholders. One
 * cached language flag is shared by all lookups. Initialize sets it from the game's setting, and
 * Refresh re-reads the setting and raises LanguageChanged only when the flag actually flips. Until
 * Initialize or Refresh runs, the flag is false and T answers in English.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PeakBlackjack.Localization;

/// <summary>
/// Texte des Mods auf Englisch und Deutsch. Die Sprache folgt der Spieleinstellung
/// (LocalizedText.CURRENT_LANGUAGE): Deutsch bei German, sonst Englisch.
/// Fehlt ein Text, gilt der englische, sonst der Schluessel selbst.
/// </summary>
public static class Loc
{
    private static bool _german;

    /// <summary>
    /// This event is raised only from Refresh, after the flag has been updated, so handlers that
    /// call T already get the new language. Initialize never raises it.
    /// </summary>
    public static event Action LanguageChanged;

    public static void Initialize()
    {
        _german = GameIsGerman();
    }

    /// <summary>
    /// When nothing changed, this only reads the setting once and returns without touching the flag
    /// or raising the event.
    /// </summary>
    public static void Refresh()
    {
        bool german = GameIsGerman();
        if (german == _german) return;
        _german = german;
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Lookup tries the active table, then English, then the key itself, so an unknown key still
    /// shows up as its own name. Example: in German, T("screen.betting", 5) finds "EINSAETZE NOCH
    /// {0} S" and returns "EINSAETZE NOCH 5 S".
    /// </summary>
    public static string T(string key, params object[] args)
    {
        if (key == null) return string.Empty;
        if (!(_german ? German : English).TryGetValue(key, out var text) && !English.TryGetValue(key, out text))
            text = key;
        // With no arguments the text comes back unformatted, so its braces stay literal. With
        // arguments, string.Format uses the invariant culture, so 2.5 prints as 2.5 and never as
        // 2,5. It throws FormatException if the text names a placeholder index beyond the
        // arguments given, such as screen.turn with only one argument.
        return args != null && args.Length > 0
            ? string.Format(CultureInfo.InvariantCulture, text, args)
            : text;
    }

    /// <summary>
    /// Any language other than German, including values this code does not know, yields English.
    /// </summary>
    private static bool GameIsGerman() =>
        LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.German;

    /// <summary>
    /// Both tables hold the same keys with the same placeholder indexes per key, because T passes
    /// one argument list whatever the language. A key added to one table needs matching {0} and {1}
    /// in the other.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        ["table.name"] = "BLACKJACK",
        ["screen.idle"] = "TAKE A SEAT - BET YOUR HEALTH",
        ["screen.idle.airport"] = "FREE PLAY - TAKE A SEAT",
        ["screen.betting"] = "BETS CLOSE IN {0}S",
        ["screen.dealing"] = "DEALING...",
        ["screen.turn"] = "{0}'S TURN - {1}S",
        ["screen.dealer"] = "DEALER'S TURN",
        ["screen.dealer.value"] = "DEALER: {0}",
        ["screen.dealer.bust"] = "DEALER: {0}!",
        ["screen.dealer.blackjack"] = "DEALER BLACKJACK - THE BANK CURSES YOU!",
        ["screen.nowinners"] = "NO WINNERS",
        ["result.blackjack"] = "{0} BLACKJACK +{1}%",
        ["result.win"] = "{0} WINS +{1}%",
        ["result.push"] = "{0} PUSH",
        ["result.bust"] = "{0} BUST",
        ["result.lose"] = "{0} LOSES -{1}%",
        ["value.blackjack"] = "BLACKJACK",
        ["value.bust"] = "BUST",
        ["interact.bet"] = "Bet a chip (-{0}% health)",
        ["interact.bet.more"] = "Bet another chip (-{0}%, bet {1}%)",
        ["interact.bet.free"] = "Bet a chip (free play)",
        ["interact.bet.closed"] = "Bets are closed",
        ["interact.bet.taken"] = "{0}'s seat",
        ["interact.bet.seats"] = "You already sit at another seat",
        ["interact.bet.limit"] = "Chip limit reached",
        ["interact.bet.life"] = "Too hurt to bet",
        ["interact.stand"] = "Stand ({0})",
        ["interact.hit"] = "Hit ({0})",
        ["interact.wait"] = "Wait...",
        ["interact.hand.value"] = "{0}: {1}",
        ["interact.double"] = "Double down (-{0}% health)",
        ["interact.double.free"] = "Double down (free play)",
        ["interact.dealer.value"] = "Dealer: {0}",
        ["interact.dealer.shows"] = "Dealer shows {0}",
        ["seat.name"] = "Seat {0}",
        ["hand.name"] = "{0}'s hand",
        ["hand.name.free"] = "Free seat",
        ["shoe.name"] = "Card shoe",
        ["dealer.name"] = "Dealer",
    };

    private static readonly Dictionary<string, string> German = new()
    {
        ["table.name"] = "BLACKJACK",
        ["screen.idle"] = "PLATZ NEHMEN - GESUNDHEIT SETZEN",
        ["screen.idle.airport"] = "FREISPIEL - PLATZ NEHMEN",
        ["screen.betting"] = "EINSAETZE NOCH {0} S",
        ["screen.dealing"] = "ES WIRD GEGEBEN...",
        ["screen.turn"] = "{0} IST DRAN - {1} S",
        ["screen.dealer"] = "DER DEALER IST DRAN",
        ["screen.dealer.value"] = "DEALER: {0}",
        ["screen.dealer.bust"] = "DEALER: {0}!",
        ["screen.dealer.blackjack"] = "DEALER-BLACKJACK - DIE BANK VERFLUCHT EUCH!",
        ["screen.nowinners"] = "KEINE GEWINNER",
        ["result.blackjack"] = "{0} BLACKJACK +{1}%",
        ["result.win"] = "{0} GEWINNT +{1}%",
        ["result.push"] = "{0} GLEICHSTAND",
        ["result.bust"] = "{0} UEBERKAUFT",
        ["result.lose"] = "{0} VERLIERT -{1}%",
        ["value.blackjack"] = "BLACKJACK",
        ["value.bust"] = "UEBERKAUFT",
        ["interact.bet"] = "Chip setzen (-{0}% Gesundheit)",
        ["interact.bet.more"] = "Noch einen Chip setzen (-{0}%, Einsatz {1}%)",
        ["interact.bet.free"] = "Chip setzen (Freispiel)",
        ["interact.bet.closed"] = "Keine Einsaetze mehr",
        ["interact.bet.taken"] = "Platz von {0}",
        ["interact.bet.seats"] = "Du sitzt schon an einem anderen Platz",
        ["interact.bet.limit"] = "Chip-Limit erreicht",
        ["interact.bet.life"] = "Zu verletzt fuer einen Einsatz",
        ["interact.stand"] = "Stehen ({0})",
        ["interact.hit"] = "Karte ziehen ({0})",
        ["interact.wait"] = "Warten...",
        ["interact.hand.value"] = "{0}: {1}",
        ["interact.double"] = "Verdoppeln (-{0}% Gesundheit)",
        ["interact.double.free"] = "Verdoppeln (Freispiel)",
        ["interact.dealer.value"] = "Dealer: {0}",
        ["interact.dealer.shows"] = "Dealer zeigt {0}",
        ["seat.name"] = "Platz {0}",
        ["hand.name"] = "Hand von {0}",
        ["hand.name.free"] = "Freier Platz",
        ["shoe.name"] = "Kartenschuh",
        ["dealer.name"] = "Dealer",
    };
}
