namespace PeakBlackjack.Table
{
    /// <summary>Ergebnis eines Platzes gegen den Dealer.</summary>
    public enum SeatOutcome { None, Win, Blackjack, Push, Lose, Bust, DealerBlackjack }

    /// <summary>Ergebnis der Runde fuer den lokalen Spieler.</summary>
    public enum RoundOutcome { NotPlaying, Win, Blackjack, Push, Lose, Cursed }

    public enum PlayerAction { Hit, Stand, Double }
}
