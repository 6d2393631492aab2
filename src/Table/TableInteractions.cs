/*
 * Lets the local player use chairs and the shoe through the game's hold-to-interact interface.
 * While the player aims, the game asks IsInteractible and GetInteractionText and toggles hover
 * feedback. After GetInteractTime seconds of holding, it calls Interact_CastFinished, which hands
 * the move to BlackjackTable; Interact itself does nothing. A chair places bets while betting is
 * open and stands during the player's turn, and the shoe doubles the stake of the current turn.
 */
using System;
using Peak.Afflictions;
using PeakBlackjack.Localization;
using Photon.Pun;
using UnityEngine;

namespace PeakBlackjack.Table
{
    /// <summary>
    /// Spielstuehle fuer PEAKs natives Interaktionssystem.
    /// In der Setzphase legt man hier Chips auf den Stuhl, am eigenen Zug
    /// bleibt man hier stehen.
    /// </summary>
    public class SeatSpot : MonoBehaviour, IInteractibleConstant
    {
        /// <summary>
        /// Hold time in seconds, returned by GetInteractTime, before Interact_CastFinished runs.
        /// </summary>
        private const float CastSeconds = 0.25f;
        public BlackjackTable Table;
        public int Seat;
        public GameObject Highlight;

        public bool holdOnFinish => false;

        /// <summary>
        /// Shared gate for targeting and for finishing the hold: only a local, living, not fully
        /// passed-out character with a table assigned may use the chair.
        /// </summary>
        private bool Alive(Character interactor)
        {
            return interactor != null && interactor.IsLocal &&
                   Table != null && interactor.data != null &&
                   !interactor.data.dead && !interactor.data.fullyPassedOut;
        }

        public bool IsInteractible(Character interactor)
        {
            if (!Alive(interactor)) return false;
            // One chair serves two phases: betting while bets are open, and standing only when
            // this seat's turn belongs to the local player.
            return Table.BetsOpen || Table.IsMyTurn(Seat);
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
            // During play the text shows the hand value to stand on, or a wait prompt on someone
            // else's turn; in any other state it describes betting.
            if (Table.State == BlackjackTable.TableState.Playing)
            {
                return Table.IsMyTurn(Seat)
                    ? Loc.T("interact.stand", BlackjackRules.ValueText(seat.Cards))
                    : Loc.T("interact.wait");
            }
            // failReason is a localization key; only the taken case gets the occupant's name as an
            // argument.
            if (!Table.CanLocalBet(Seat, out var failReason))
            {
                return failReason == "interact.bet.taken"
                    ? Loc.T(failReason, seat.Name.ToUpperInvariant())
                    : Loc.T(failReason);
            }
            var percent = RewardService.ChipPercent;
            // The airport check comes after CanLocalBet, so refusals are still shown there, and
            // the free text replaces any chip cost.
            if (Table.IsAirport) return Loc.T("interact.bet.free");
            // Example: at 5 % per chip with 3 chips already placed, the text gets 5 and the total
            // of 15.
            return seat.Chips <= 0
                ? Loc.T("interact.bet", percent)
                : Loc.T("interact.bet.more", percent, seat.Chips * percent);
        }

        public string GetName()
        {
            var seat = Table != null ? Table.Seats[Seat] : null;
            // An unoccupied chair is named by its number counting from 1; an occupied one reuses
            // the taken text with the occupant's name.
            return seat == null || !seat.Occupied
                ? Loc.T("seat.name", Seat + 1)
                : Loc.T("interact.bet.taken", seat.Name.ToUpperInvariant());
        }

        public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
        public float GetInteractTime(Character interactor) => CastSeconds;

        public void Interact_CastFinished(Character interactor)
        {
            // Checked again because the character can die or pass out during the hold; the table
            // state at release then decides between standing and betting.
            if (!Alive(interactor)) return;
            if (Table.State == BlackjackTable.TableState.Playing)
            {
                Table.LocalAction(Seat, PlayerAction.Stand);
                return;
            }
            Table.LocalBet(Seat);
        }

        public void CancelCast(Character interactor) { }
        public void ReleaseInteract(Character interactor) { }
    }

    /// <summary>
    /// Am Schuh wird verdoppelt: Ist man am Zug und hat genau zwei Karten,
    /// verdoppelt die Interaktion hier den Einsatz des eigenen Stuhls.
    /// </summary>
    public class ShoeInteract : MonoBehaviour, IInteractibleConstant
    {
        private const float CastSeconds = 0.4f;
        public BlackjackTable Table;
        public Renderer[] HoverRenderers;

        private MaterialPropertyBlock _block;
        private bool _hovered;

        public bool holdOnFinish => false;

        /// <summary>
        /// Doubling needs a turn (a negative TurnSeat means none), owned by the local player,
        /// holding exactly two cards. Outside the airport the character must also afford the seat's
        /// current chips once more.
        /// </summary>
        private bool CanDouble()
        {
            if (Table == null) return false;
            int seat = Table.TurnSeat;
            if (seat < 0 || !Table.IsMyTurn(seat)) return false;
            var item = Table.Seats[seat];
            if (item.Cards.Count != 2) return false;
            return Table.IsAirport || RewardService.CanAfford(item.Chips);
        }

        public bool IsInteractible(Character interactor)
        {
            if (interactor == null || !interactor.IsLocal) return false;
            if (interactor.data == null || interactor.data.dead || interactor.data.fullyPassedOut) return false;
            return CanDouble();
        }

        public void Interact(Character interactor) { }
        public void HoverEnter() => SetHover(true);
        public void HoverExit() => SetHover(false);

        private void SetHover(bool on)
        {
            // A call with the current state does nothing; without renderers the flag is left
            // unchanged.
            if (_hovered == on || HoverRenderers == null) return;
            _hovered = on;
            // One block is created lazily and reused; it overrides _EmissionColor per renderer
            // without changing the shared material, and black on exit clears the glow.
            _block ??= new MaterialPropertyBlock();
            _block.SetColor("_EmissionColor", on
                ? new Color(0.4f, 0.3f, 0.1f)
                : Color.black);
            foreach (var renderer in HoverRenderers)
            {
                if (renderer != null) renderer.SetPropertyBlock(_block);
            }
        }

        public Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;

        public string GetInteractionText()
        {
            if (Table == null || !CanDouble()) return Loc.T("interact.wait");
            // Example: with 2 chips on the seat at 5 % per chip, the prompt shows 10 as the added
            // cost.
            return Table.IsAirport
                ? Loc.T("interact.double.free")
                : Loc.T("interact.double", Table.Seats[Table.TurnSeat].Chips * RewardService.ChipPercent);
        }

        public string GetName() => Loc.T("shoe.name");

        public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
        public float GetInteractTime(Character interactor) => CastSeconds;

        public void Interact_CastFinished(Character interactor)
        {
            // CanDouble is checked again at release, since the turn, the cards or the room left
            // for Injury may have changed during the hold.
            if (interactor == null || !interactor.IsLocal || Table == null || !CanDouble()) return;
            Table.LocalAction(Table.TurnSeat, PlayerAction.Double);
        }

        public void CancelCast(Character interactor) { }
        public void ReleaseInteract(Character interactor) { }
    }
}
