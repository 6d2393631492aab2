using System.Collections.Generic;
using UnityEngine;

namespace PeakBlackjack.Table
{
    /// <summary>
    /// Erweitert PEAKs Interaktionsreichweite, solange man an einem Tisch
    /// steht, und stellt danach den alten Wert wieder her.
    /// </summary>
    internal static class InteractionRange
    {
        private const float Extended = 3.4f;

        /// <summary>
        /// A set, so repeated near reports for one table count once.
        /// </summary>
        private static readonly HashSet<int> NearTables = new HashSet<int>();
        private static float _original = -1f;
        private static bool _extended;

        /// <summary>Meldet, ob man an einem Tisch steht: Die Reichweite bleibt
        /// erweitert, solange mindestens ein Tisch als nah gemeldet ist.</summary>
        public static void Report(int tableId, bool near)
        {
            if (near) NearTables.Add(tableId);
            else NearTables.Remove(tableId);
            Apply();
        }

        public static void Forget(int tableId)
        {
            if (NearTables.Remove(tableId)) Apply();
        }

        private static void Apply()
        {
            try
            {
                var interaction = Interaction.instance;
                // Without an Interaction instance nothing changes and _extended stays put, so the
                // next report tries again.
                if (interaction == null) return;
                var wanted = NearTables.Count > 0;
                // Acts only on transitions, so the original distance is captured once and never
                // overwritten with the extended value.
                if (wanted == _extended) return;
                if (wanted)
                {
                    _original = interaction.distance;
                    // Max keeps an existing range that is already larger.
                    interaction.distance = Mathf.Max(interaction.distance, Extended);
                }
                else if (_original > 0f)
                {
                    interaction.distance = _original;
                }
                _extended = wanted;
            }
            catch (System.Exception ex)
            {
                BlackjackLog.Debug("[Range] " + ex.Message);
            }
        }
    }
}
