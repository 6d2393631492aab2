/*
 * Lets the local player read and play hands at the table. DealerSpot uses the plain interaction
 * interface only to show the dealer's value when aimed at. HandSpot uses the hold variant: after
 * its short hold, Interact_CastFinished sends a Hit for its seat to BlackjackTable, and otherwise
 * its text shows the seat's hand.
 */
using System;
using PeakBlackjack.Localization;
using Photon.Pun;
using UnityEngine;

namespace PeakBlackjack.Table
{
    /// <summary>
    /// Dealerseite des Tisches: Zeigt beim Anvisieren den sichtbaren
    /// Wert der Dealerkarten.
    /// </summary>
    public class DealerSpot : MonoBehaviour, IInteractible
    {
        public BlackjackTable Table;

        public bool IsInteractible(Character interactor)
        {
            // Targetable by the local character once the dealer has at least one card.
            return interactor != null && interactor.IsLocal && Table != null &&
                   Table.DealerCards.Count > 0;
        }

        public void Interact(Character interactor) { }
        public void HoverEnter() { }
        public void HoverExit() { }
        public Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;

        public string GetInteractionText()
        {
            if (Table == null || Table.DealerCards.Count == 0) return string.Empty;
            // Before HoleRevealed the prompt says what the dealer shows; afterwards it gives the
            // dealer's value. Both take their number from DealerVisibleText.
            return Loc.T(Table.HoleRevealed ? "interact.dealer.value" : "interact.dealer.shows",
                Table.DealerVisibleText());
        }

        public string GetName() => Loc.T("dealer.name");
    }

    /// <summary>
    /// Die Hand eines Stuhls: Ist man am Zug, zieht man hier eine Karte,
    /// sonst zeigt sie den Wert der Hand.
    /// </summary>
    public class HandSpot : MonoBehaviour, IInteractibleConstant
    {
        private const float CastSeconds = 0.25f;
        public BlackjackTable Table;
        public int Seat;
        public GameObject Highlight;

        public bool holdOnFinish => false;

        public bool IsInteractible(Character interactor)
        {
            if (interactor == null || !interactor.IsLocal || Table == null) return false;
            if (interactor.data == null || interactor.data.dead || interactor.data.fullyPassedOut) return false;
            // Also targetable outside the own turn when the seat holds cards, so a player can aim
            // at any dealt hand to read its value.
            return Table.IsMyTurn(Seat) || Table.Seats[Seat].Cards.Count > 0;
        }

        public void Interact(Character interactor) { }

        public void HoverEnter()
        {
            if (Highlight != null) Highlight.SetActive(true);
        }

        public void HoverExit()
        {
            if (Highlight != null) Highlight.SetActive(false);
        }

        public Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;

        public string GetInteractionText()
        {
            if (Table == null) return string.Empty;
            var seat = Table.Seats[Seat];
            // Checked in order: on the own turn the hit prompt shows the current total, an empty
            // hand shows the wait prompt, and any other hand shows its owner's name and value.
            if (Table.IsMyTurn(Seat))
                return Loc.T("interact.hit", BlackjackRules.ValueText(seat.Cards));
            if (seat.Cards.Count <= 0) return Loc.T("interact.wait");
            return Loc.T("interact.hand.value", seat.Name.ToUpperInvariant(),
                BlackjackRules.ValueText(seat.Cards));
        }

        public string GetName()
        {
            var seat = Table != null ? Table.Seats[Seat] : null;
            // Free seats get a generic name, occupied ones the occupant's name in capitals.
            return seat == null || !seat.Occupied
                ? Loc.T("hand.name.free")
                : Loc.T("hand.name", seat.Name.ToUpperInvariant());
        }

        public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
        public float GetInteractTime(Character interactor) => CastSeconds;

        public void Interact_CastFinished(Character interactor)
        {
            // Once the hold completes, forwards a Hit for this seat to Table.LocalAction.
            if (interactor == null || !interactor.IsLocal || Table == null) return;
            Table.LocalAction(Seat, PlayerAction.Hit);
        }

        public void CancelCast(Character interactor) { }
        public void ReleaseInteract(Character interactor) { }
    }
}
