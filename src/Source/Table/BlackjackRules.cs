/*
 * Blackjack rules for a shoe of byte-coded cards, where each byte from 0 to 51 holds a rank and a
 * suit. Hand totals feed blackjack and bust checks, the value text and outcome settling, and
 * Payout turns an outcome into chips. ChipColor gives each actor number a palette colour.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakBlackjack.Table
{
    public static class BlackjackRules
    {
        public const int Seats = 5;
        public const int Decks = 6;

        /// <summary>
        /// Rank 0 is the ace, ranks 1 to 8 are two through nine, and ranks 9 to 12 score ten.
        /// </summary>
        public static int Rank(byte card) { return card % 13; }
        public static int Suit(byte card) { return card / 13; }
        public static int Value(byte card)
        {
            int rank = Rank(card);
            if (rank == 0) return 11;
            return rank < 9 ? rank + 1 : 10;
        }

        /// <summary>
        /// Each ace first counts 11 and drops to 1 while the total is over 21. Ace, ace, nine
        /// starts at 31, drops once to 21, and stays soft.
        /// </summary>
        public static int HandValue(IReadOnlyList<byte> cards, out bool soft)
        {
            int total = 0;
            int aces = 0;
            for (int i = 0; i < cards.Count; i++)
            {
                total += Value(cards[i]);
                if (Rank(cards[i]) == 0) aces++;
            }

            while (total > 21 && aces > 0)
            {
                total -= 10;
                aces--;
            }

            // Soft means at least one ace still counts 11.
            soft = aces > 0;
            return total;
        }

        public static int HandValue(IReadOnlyList<byte> cards)
        {
            return HandValue(cards, out _);
        }

        public static bool IsBlackjack(IReadOnlyList<byte> cards)
        {
            return cards.Count == 2 && HandValue(cards) == 21;
        }

        public static bool IsBust(IReadOnlyList<byte> cards)
        {
            return HandValue(cards) > 21;
        }

        public static string ValueText(IReadOnlyList<byte> cards)
        {
            if (cards == null || cards.Count == 0) return "-";
            if (IsBlackjack(cards)) return PeakBlackjack.Localization.Loc.T("value.blackjack");
            int total = HandValue(cards, out bool soft);
            if (total > 21) return PeakBlackjack.Localization.Loc.T("value.bust");
            // A soft total under 21 shows both readings, so ace and six reads "7/17". A soft 21 of
            // three or more cards shows just "21".
            return soft && total < 21 ? (total - 10) + "/" + total : total.ToString();
        }

        public static byte[] Shoe(int seed)
        {
            byte[] cards = new byte[Decks * 52];
            for (int deck = 0; deck < Decks; deck++)
                for (int i = 0; i < 52; i++)
                    cards[deck * 52 + i] = (byte)i;

            System.Random random = new System.Random(seed);
            // Fisher-Yates shuffle of all 312 cards. A given seed always rebuilds the same order,
            // so peers that share the seed draw the same cards.
            for (int i = cards.Length - 1; i > 0; i--)
            {
                int other = random.Next(i + 1);
                (cards[i], cards[other]) = (cards[other], cards[i]);
            }

            return cards;
        }

        public static SeatOutcome Outcome(IReadOnlyList<byte> player, IReadOnlyList<byte> dealer)
        {
            // The player's bust is checked first, so a busted player loses even when the dealer
            // also busts.
            if (IsBust(player)) return SeatOutcome.Bust;

            bool playerBlackjack = IsBlackjack(player);
            // Only a dealer blackjack beats a player's non-blackjack 21. It pushes against a
            // player blackjack.
            if (IsBlackjack(dealer)) return playerBlackjack ? SeatOutcome.Push : SeatOutcome.DealerBlackjack;
            if (playerBlackjack) return SeatOutcome.Blackjack;

            int playerValue = HandValue(player);
            int dealerValue = HandValue(dealer);
            if (dealerValue > 21) return SeatOutcome.Win;
            if (playerValue > dealerValue) return SeatOutcome.Win;
            if (playerValue < dealerValue) return SeatOutcome.Lose;
            return SeatOutcome.Push;
        }

        /// <summary>
        /// Returns the whole amount paid back, stake included. A loss returns 0.
        /// </summary>
        public static int Payout(SeatOutcome outcome, int stake)
        {
            switch (outcome)
            {
                case SeatOutcome.Win:
                    return stake * 2;
                case SeatOutcome.Blackjack:
                    // Blackjack pays 2.5 times the stake, rounding an odd half up, so a stake of 5
                    // returns 10 + 2 + 1 = 13.
                    return stake * 2 + stake / 2 + (stake % 2 == 1 ? 1 : 0);
                case SeatOutcome.Push:
                    return stake;
                default:
                    return 0;
            }
        }

        public static Color ChipColor(int actorNumber)
        {
            Color[] palette =
            {
                new Color(0.85f, 0.12f, 0.12f),
                new Color(0.15f, 0.35f, 0.85f),
                new Color(0.15f, 0.6f, 0.22f),
                new Color(0.1f, 0.1f, 0.12f),
                new Color(0.95f, 0.75f, 0.2f),
                new Color(0.6f, 0.2f, 0.75f),
                new Color(0.95f, 0.5f, 0.15f),
                new Color(0.2f, 0.75f, 0.8f)
            };
            // Negative actor numbers take the first colour. Others wrap over the eight colours, so
            // actors 1 and 9 match.
            int index = actorNumber < 0 ? 0 : actorNumber % palette.Length;
            return palette[index];
        }
    }
}
