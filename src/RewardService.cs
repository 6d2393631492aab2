using BepInEx.Configuration;
using Peak.Afflictions;
using PeakBlackjack.Config;
using PeakBlackjack.Table;
using UnityEngine;

namespace PeakBlackjack
{
    /// <summary>
    /// Belohnung in <b>PEAK-Nativwerten</b>.
    ///
    /// Einsaetze erhoehen den Injury-Balken (CharacterAfflictions.AddStatus),
    /// Gewinne senken ihn wieder und geben zusaetzliche PEAK-Effekte.
    /// </summary>
    public static class RewardService
    {
        /// <summary>Stufe, in der Injury angewendet und geheilt wird (2,5 %).</summary>
        private const float Step = 0.025f;
        /// <summary>
        /// Absorbs float error before flooring, so that 0.05 / 0.025 coming out as 1.9999 still
        /// counts as 2 steps.
        /// </summary>
        private const float Epsilon = 0.0001f;

        /// <summary>
        /// Noch nicht beim Charakter angekommener Bruchteil. Der Balken wird nur
        /// in 2,5-%-Stufen veraendert; der Rest bleibt hier offen und wird beim
        /// naechsten Einsatz oder Gewinn verrechnet.
        /// </summary>
        private static float _pending;

        /// <summary>
        /// Besitzer des Restbetrags. Wechselt der lokale Charakter, verfaellt
        /// der alte Rest.
        /// </summary>
        private static Character _ledgerOwner;

        /// <summary>
        /// The configured percent is clamped to 1..10, and a missing config entry counts as 1. For
        /// example, a setting of 25 gives 0.10 per chip.
        /// </summary>
        public static float ChipFraction => Mathf.Clamp(Plugin.ChipPercent != null ? Plugin.ChipPercent.Value : 1, 1, 10) / 100f;

        /// <summary>
        /// Whole percent per chip, used for display texts.
        /// </summary>
        public static int ChipPercent => Mathf.RoundToInt(ChipFraction * 100f);

        /// <summary>
        /// Darf noch gesetzt werden? Die Summe aller Statuswerte, der noch nicht
        /// angewendete Rest und der neue Einsatz muessen unter 93 % bleiben.
        /// Ohne Charakter wird abgelehnt; ist der Zustand nicht lesbar, wird
        /// nichts blockiert.
        /// </summary>
        public static bool CanAfford(int chips = 1)
        {
            var character = Character.localCharacter;
            if (character == null || character.refs == null || character.refs.afflictions == null)
                return false;
            try
            {
                // Example: a statusSum of 0.80, a pending 0.01 and 5 chips at 0.02 give 0.91, so
                // the bet is allowed. One more chip reaches 0.93, which is refused.
                return character.refs.afflictions.statusSum + Pending + ChipFraction * chips < 0.93f;
            }
            catch { return true; }
        }

        /// <summary>Zieht den Verlust fuer N Chips als Injury ein.</summary>
        public static bool Pay(int chips)
        {
            var character = Character.localCharacter;
            // Zero or negative chip counts are refused and nothing is booked.
            if (character == null || chips <= 0) return false;
            return ChargeInjury(character, ChipFraction * chips, chips);
        }

        /// <summary>Verlust, der schon abgerechnet, aber am Balken noch nicht
        /// angelangt ist (2,5-Prozent-Stufen).</summary>
        public static float Pending => _pending > 0f ? _pending : 0f;

        private static void SyncLedger(Character character)
        {
            if (_ledgerOwner == character) return;
            _ledgerOwner = character;
            // The first call for a new character also lands here, so a remainder from another
            // character is dropped.
            _pending = 0f;
        }

        /// <summary>Verlust: Injury steigt. Lehnt PEAK den Status ab, verfaellt der
        /// Rest und der Einsatz gilt als nicht bezahlt.</summary>
        private static bool ChargeInjury(Character character, float amount, int chips)
        {
            SyncLedger(character);
            _pending += amount;
            // Example: a pending 0.01 plus a stake of 0.03 gives 0.04, which is 1 step. 0.025 is
            // applied and 0.015 stays pending.
            int bars = Mathf.FloorToInt(_pending / Step + Epsilon);
            if (bars <= 0)
            {
                BlackjackLog.Info($"[Reward] {chips} Chip(s) gesetzt: {_pending * 100f:F1} % angeschrieben (Leiste kennt nur 2,5-%-Stufen).");
                return true;
            }
            float toApply = bars * Step;
            bool applied = character.refs.afflictions.AddStatus(
                CharacterAfflictions.STATUSTYPE.Injury, toApply, false, true, true, false, true);
            // A rejected status drops the entire remainder, including earlier stakes, not just
            // this one.
            _pending = applied ? _pending - toApply : 0f;
            BlackjackLog.Info($"[Reward] {chips} Chip(s) gesetzt: Injury +{toApply:F3} ({(applied ? "angewendet" : "vom Spiel abgelehnt")}), Rest {_pending * 100f:F1} %.");
            return applied;
        }

        /// <summary>Heilung: Verrechnet zuerst den Restbetrag und senkt Injury
        /// dann in ganzen Stufen, hoechstens bis auf null.</summary>
        private static void HealInjury(Character character, float amount)
        {
            SyncLedger(character);
            // A positive remainder absorbs healing first. For example, 0.015 pending minus 0.01
            // leaves 0.005 and the bar is untouched.
            _pending -= amount;
            if (_pending >= 0f) return;
            float current = character.refs.afflictions.GetCurrentStatus(
                CharacterAfflictions.STATUSTYPE.Injury);
            // Without current injury the negative credit is dropped, so it can never be banked
            // against later stakes.
            if (current <= 0f) { _pending = 0f; return; }
            // Example: a pending of -0.06 gives 2 steps. 0.05 is healed and -0.01 stays as credit.
            int bars = Mathf.FloorToInt(-_pending / Step + Epsilon);
            if (bars <= 0) return;
            float toHeal = Mathf.Min(bars * Step, current);
            character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, toHeal, false, false);
            // Full steps are credited even when toHeal was capped at the current injury, so
            // healing beyond zero injury is lost.
            _pending += bars * Step;
        }

        /// <summary>
        /// Rechnet eine Runde ab. <paramref name="airport"/> unterdrueckt
        /// PEAK-Nativwerte (Flughafen).
        /// <paramref name="netPercent"/> ist der Nettoverlust/-gewinn in
        /// Prozentpunkten (negativ = Verlust).
        /// </summary>
        public static RoundOutcome Settle(SeatOutcome outcome, int stake, bool doubled,
            bool airport, out int netPercent)
        {
            var character = Character.localCharacter;
            int net = BlackjackRules.Payout(outcome, stake);
            // Example: a net of 5 with a stake of 2 at 0.02 per chip gives 6 percentage points.
            netPercent = Mathf.RoundToInt((net - stake) * ChipFraction * 100f);
            // netPercent is already set, so the airport path only reports the result and changes
            // no status.
            if (airport) return OutcomeOf(outcome);
            if (character == null) return OutcomeOf(outcome);

            if (outcome == SeatOutcome.DealerBlackjack)
            {
                // Dealer-Blackjack verflucht, wachsend mit dem Einsatz.
                if (Plugin.BankCurse.Value)
                {
                    // 0.10 plus 0.01 per chip, limited to 0.10..0.30. Stake 5 gives 0.15, and any
                    // stake of 20 or more gives 0.30.
                    float curse = Mathf.Clamp(0.10f + 0.01f * stake, 0.10f, 0.30f);
                    Apply(() => character.refs.afflictions.AddStatus(
                        CharacterAfflictions.STATUSTYPE.Curse, curse, false, true, true, false, false), $"Bank verflucht: Curse +{curse:F2}");
                }
                // Reported as Cursed even when the curse option is off.
                return RoundOutcome.Cursed;
            }

            // No healing and no bonus effects when net is zero or less.
            if (net <= 0) return RoundOutcome.Lose;

            // Example: a net of 4 at 0.02 per chip heals 0.08.
            float heal = net * ChipFraction;
            Apply(() => HealInjury(character, heal), $"Heilung {heal:F2}");

            // At least 1, so a stake of zero still yields the base effect.
            int bonus = Mathf.Max(1, stake);
            switch (outcome)
            {
                case SeatOutcome.Win:
                    // Doubled wins give bonus stamina of 0.2 plus 0.05 per chip, capped at 0.5
                    // (reached from 6 chips). Plain wins give 60 plus 20 per chip with no cap.
                    if (doubled)
                        Apply(() => character.refs.afflictions.AddAffliction(
                            new Affliction_AddBonusStamina(
                                Mathf.Min(0.5f, 0.2f + 0.05f * bonus), 0.10f)), "Zusatz-Ausdauer");
                    else
                        Apply(() => character.refs.afflictions.AddAffliction(
                            new Affliction_InfiniteStamina(60f + 20f * bonus)), "unendliche Ausdauer");
                    break;
                case SeatOutcome.Blackjack:
                    // Blackjack heals all values by up to half of heal, and its stamina duration
                    // is capped at 180.
                    Apply(() => character.refs.afflictions.AddAffliction(
                        new Affliction_HealAll { maxHealing = heal * 0.5f, totalTime = 0.10f }),
                        "Heilung aller Werte");
                    Apply(() => character.refs.afflictions.AddAffliction(
                        new Affliction_InfiniteStamina(Mathf.Min(180f, 60f + 20f * bonus))),
                        "unendliche Ausdauer");
                    break;
            }
            // Push and any other outcome reach here without extra effects.
            return OutcomeOf(outcome);
        }

        private static RoundOutcome OutcomeOf(SeatOutcome outcome)
        {
            switch (outcome)
            {
                case SeatOutcome.Blackjack: return RoundOutcome.Blackjack;
                case SeatOutcome.Win: return RoundOutcome.Win;
                case SeatOutcome.Push: return RoundOutcome.Push;
                case SeatOutcome.DealerBlackjack: return RoundOutcome.Cursed;
                default: return RoundOutcome.Lose;
            }
        }

        /// <summary>
        /// Each effect is isolated: an exception is logged and the following effects still run.
        /// </summary>
        private static void Apply(System.Action action, string what)
        {
            try
            {
                action();
                BlackjackLog.Info("[Reward] " + what + ".");
            }
            catch (System.Exception ex)
            {
                BlackjackLog.Warning("[Reward] " + what + " fehlgeschlagen: " + ex.Message);
            }
        }
    }
}
