/*
 * Runs one blackjack table that is mirrored on every machine: the Master methods check a request
 * on the host and broadcast it, and the matching Apply methods change the shared state the same
 * way on every client, the host included. The first bet moves the table from Idle to Betting and
 * starts a countdown. When it expires, the host sends a deal seed, and DealRoutine builds the shoe
 * from it and deals two rounds. It then either settles at once on a dealer natural or hands out
 * turns seat by seat. Player actions pass through a queue and run one coroutine at a time while
 * _busy is set; FinishRoutine then settles the local player's seat, shows results and resets to
 * Idle. Update drives countdowns, the host's automatic deal and timeout stand, lights, audio
 * routing and the proximity report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PeakBlackjack.Localization;
using PeakBlackjack.Net;
using TMPro;
using UnityEngine;

namespace PeakBlackjack.Table
{
    /// <summary>
    /// Ein Blackjack-Tisch - Zustandsautomat, Spiellogik, Casino-Effekte.
    /// Der Tisch-Controller liegt auf allen Maschinen; die Host-Methoden (MasterXxx) gelten nur
    /// fuer den Master, die Apply-Methoden laufen auf jedem Client.
    /// </summary>
    public class BlackjackTable : MonoBehaviour
    {
        /// <summary>
        /// Round phases in order; Result always ends back at Idle after FinishRoutine clears the
        /// table.
        /// </summary>
        public enum TableState { Idle, Betting, Dealing, Playing, DealerTurn, Result }

        /// <summary>
        /// Per-seat round state; one actor owns a seat for a whole round, and Clear wipes both the
        /// data and the spawned chip and card objects.
        /// </summary>
        public sealed class Seat
        {
            /// <summary>
            /// -1 marks a free seat; Occupied also needs at least one chip, so an actor with zero
            /// chips does not count as seated.
            /// </summary>
            public int Actor = -1;
            public string Name = "";
            public int Chips;
            /// <summary>
            /// Card bytes are passed to BlackjackRules for value, rank and suit, so this list is
            /// what decides the hand and its outcome.
            /// </summary>
            public readonly List<byte> Cards = new List<byte>();
            public readonly List<GameObject> ChipObjects = new List<GameObject>();
            public readonly List<GameObject> CardObjects = new List<GameObject>();
            public bool Doubled;
            /// <summary>
            /// Set when the hand can take no more actions: natural, reaching 21 or more on a hit,
            /// double or stand. NextTurn skips seats with Done set.
            /// </summary>
            public bool Done;
            public SeatOutcome Outcome;

            public bool Occupied => Actor >= 0 && Chips > 0;

            public void Clear()
            {
                Actor = -1; Name = ""; Chips = 0;
                Doubled = false; Done = false;
                Cards.Clear(); Outcome = SeatOutcome.None;
                // Destroy is the static UnityEngine.Object method, so the nested class can remove
                // objects without being a component itself.
                foreach (var c in ChipObjects) if (c != null) Destroy(c);
                foreach (var c in CardObjects) if (c != null) Destroy(c);
                ChipObjects.Clear(); CardObjects.Clear();
            }
        }

        /// <summary>
        /// Seconds the results stay on screen before the table resets to Idle.
        /// </summary>
        private const float ResultSeconds = 8f;
        /// <summary>
        /// Lower bound for the betting window; every accepted chip leaves at least this much time
        /// before the deal.
        /// </summary>
        private const float MinSecondsAfterBet = 5f;
        /// <summary>
        /// Target volume of the attract melody while Idle, further scaled by
        /// BlackjackAudio.AttractVolume in Update.
        /// </summary>
        private const float AmbientVolume = 0.1f;
        private const float OneShotVolume = 0.5f;
        /// <summary>
        /// Duration in seconds of the card flight from the shoe to its place in the hand.
        /// </summary>
        private const float CardFlight = 0.35f;

        /// <summary>
        /// Offset between consecutive cards in a hand; card index 2 lands at (0.044, 0.002, 0.024)
        /// in hand space, so cards fan out and stack slightly upward.
        /// </summary>
        private static readonly Vector3 CardStep = new Vector3(0.022f, 0.001f, 0.012f);
        private static readonly Color CurseLight = new Color(0.6f, 0.15f, 0.9f);

        /// <summary>Tisch-Id -> Tisch (Host empfaengt Aktionen der Clients).</summary>
        public static readonly Dictionary<int, BlackjackTable> Registry = new Dictionary<int, BlackjackTable>();

        [Header("Konfiguration")]
        public int Id;
        /// <summary>Flughafen-Tisch: Spiel ohne Einsatz.</summary>
        public bool IsAirport;
        public GameObject ChipPrefab;
        public GameObject CardPrefab;
        public Material ChipMaterial;
        [Header("Geometrie (aus den Meshes abgelesen)")]
        public Transform[] BetSpots = new Transform[BlackjackRules.Seats];
        public Transform[] HandSpots = new Transform[BlackjackRules.Seats];
        public Transform DealerHand;
        public Transform ShoeAnchor;

        [Header("Licht")]
        public Renderer[] Lights;
        public Material LightOff;
        public Material LightOn;
        public Material LightBright;

        [Header("Anzeige (TextMesh Pro, MSDF)")]
        public TMP_Text TitleText;
        public TMP_Text MessageText;

        [Header("Ton-Effekte")]
        public AudioSource Audio;
        /// <summary>Lockmelodie (Attract-Musik).</summary>
        public AudioSource AmbientAudio;

        [Header("Visuelle Effekte")]
        public Light MarqueeLight;
        public ParticleSystem FxCoins;
        public ParticleSystem FxLose;
        public ParticleSystem FxDeal;
        public ParticleSystem FxConfetti;
        public ParticleSystem FxRays;
        public ParticleSystem FxSparkle;
        private float _marqueeLightBase = 1.2f;
        private Color _marqueeLightColor = Color.white;

        /// <summary>
        /// Array length comes from BlackjackRules.Seats; the constructor fills every slot, so Seat
        /// entries are never null.
        /// </summary>
        public readonly Seat[] Seats = new Seat[BlackjackRules.Seats];
        public readonly List<byte> DealerCards = new List<byte>();
        private readonly List<GameObject> _dealerCardObjects = new List<GameObject>();
        /// <summary>
        /// Kept separately so RevealHole can animate the face-down dealer card later; reset to null
        /// whenever the dealer hand is cleared.
        /// </summary>
        private GameObject _holeCard;
        public TableState State { get; private set; } = TableState.Idle;
        public bool HoleRevealed { get; private set; }
        /// <summary>
        /// Current shoe and read position; Draw refills it when empty, and DealRoutine replaces it
        /// with a fresh shoe from the round seed.
        /// </summary>
        private byte[] _deck;
        private int _deckPos;
        /// <summary>
        /// Time.time when betting closes; each client counts down against this locally, but only
        /// the host acts on expiry.
        /// </summary>
        private float _betsCloseAt;
        private float _turnEndsAt;
        /// <summary>
        /// Last whole second written to the message; set to -1 to force the next Update to redraw
        /// the countdown text.
        /// </summary>
        private int _lastShownSeconds = -1;

        private readonly Dictionary<int, Material> _chipMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// Caches one material per card byte so identical cards share one atlas tile material
        /// instead of copying it on every spawn.
        /// </summary>
        private readonly Dictionary<byte, Material> _cardMaterials = new Dictionary<byte, Material>();

        /// <summary>Einsaetze moeglich (Idle oder Betting).</summary>
        public bool BetsOpen => State == TableState.Idle || State == TableState.Betting;
        /// <summary>Mindestens ein Sitz ist besetzt.</summary>
        public bool AnySeatOccupied
        {
            get
            {
                // A seat counts only while its actor holds chips, matching Seat.Occupied.
                foreach (var s in Seats) if (s.Occupied) return true;
                return false;
            }
        }

        public BlackjackTable()
        {
            // Seats are created in the constructor so the readonly array is filled before
            // Initialize or any network call touches it.
            for (int i = 0; i < Seats.Length; i++) Seats[i] = new Seat();
        }

        /// <summary>
        /// Index of the seat whose turn it is, or -1 before the first turn and during dealer and
        /// result phases; NextTurn searches from TurnSeat + 1.
        /// </summary>
        public int TurnSeat { get; private set; } = -1;
        /// <summary>
        /// True while a deal, action or dealer animation runs; it blocks new actions, the timeout
        /// stand and PumpActions until the coroutine clears it.
        /// </summary>
        private bool _busy;
        private float _lightClock;
        /// <summary>
        /// Light and marquee pattern: 0 for the normal chase, 1 for the win pulse, 2 for the
        /// dealer-natural flicker.
        /// </summary>
        private int _lightMode;
        /// <summary>
        /// Actions received from the network wait here until the running animation ends, so they
        /// are applied in arrival order and never overlap.
        /// </summary>
        private readonly Queue<(int seat, PlayerAction action)> _pending = new Queue<(int, PlayerAction)>();

        // ------------------------------------------------------------------
        // Leben
        // ------------------------------------------------------------------

        public void Initialize()
        {
            // The registry maps the network table id to this instance; a later table with the same
            // id replaces the entry.
            Registry[Id] = this;
            RefreshTexts();
            // Must be unsubscribed in OnDestroy, which this class does, so the static event does
            // not keep calling a destroyed table.
            Loc.LanguageChanged += RefreshTexts;
            if (MarqueeLight != null)
            {
                // The inspector values become the base for UpdateLights, which scales and tints
                // them per light mode.
                _marqueeLightBase = MarqueeLight.intensity;
                _marqueeLightColor = MarqueeLight.color;
            }
            // Lockmelodie am Tisch selbst spielen.
            if (AmbientAudio != null)
            {
                try
                {
                    AmbientAudio.clip = BlackjackAudio.Attract;
                    // A random start offset within the clip, so tables that start together do not
                    // play the attract melody in sync.
                    AmbientAudio.time = UnityEngine.Random.Range(0f, 5.9f);
                    AmbientAudio.Play();
                }
                catch (Exception e) { BlackjackLog.Debug("[Audio] Lockmelodie: " + e.Message); }
            }
        }

        private void OnDestroy()
        {
            InteractionRange.Forget(Id);
            Loc.LanguageChanged -= RefreshTexts;
            // Removes the entry only if it still points to this table, so destroying a duplicate
            // does not unregister the live one.
            if (Registry.TryGetValue(Id, out var t) && t == this) Registry.Remove(Id);
        }

        public void RefreshTexts()
        {
            if (TitleText != null) TitleText.text = Loc.T("table.name");
            // Only the Idle message is language-bound here; other phases rewrite their message
            // themselves on the next state change or countdown tick.
            if (State == TableState.Idle && MessageText != null) MessageText.text = IdleText();
        }

        private string IdleText() => Loc.T(IsAirport ? "screen.idle.airport" : "screen.idle");

        /// <summary>Der Dealer-Wert fuer die Anzeige: vor dem Aufdecken nur die Upcard.</summary>
        public string DealerVisibleText()
        {
            // Before the deal the dealer hand shows a dash; while the hole card is hidden, only
            // the first card (the upcard) is valued.
            if (DealerCards.Count == 0) return "-";
            if (HoleRevealed || DealerCards.Count == 1) return BlackjackRules.ValueText(DealerCards);
            return BlackjackRules.ValueText(new List<byte> { DealerCards[0] });
        }

        private void SetMessage(string text)
        {
            if (MessageText != null) MessageText.text = text;
        }

        /// <summary>Der eigene Sitz an diesem Tisch (-1 = keiner).</summary>
        public int SeatOf(int actor)
        {
            // The Chips > 0 check means a seat left with an actor but no chips is not treated as
            // that actor's seat.
            for (int i = 0; i < Seats.Length; i++)
                if (Seats[i].Actor == actor && Seats[i].Chips > 0) return i;
            return -1;
        }

        /// <summary>Sitz des lokalen Spielers (-1 = keiner).</summary>
        public int LocalSeat => SeatOf(BlackjackNet.LocalActor);

        /// <summary>Buttons freigeschaltet?</summary>
        public bool IsMyTurn(int seat) =>
            State == TableState.Playing && !_busy && TurnSeat == seat &&
            Seats[seat].Actor == BlackjackNet.LocalActor;

        /// <summary>Ist ein Einsatz von mir auf diesem Platz legal? (Status + Grund fuer den Text)</summary>
        public bool CanLocalBet(int seat, out string reasonKey)
        {
            // Checks run in order, and the first failing rule decides the localization key shown
            // to the player.
            reasonKey = null;
            if (!BetsOpen) { reasonKey = "interact.bet.closed"; return false; }
            int actor = BlackjackNet.LocalActor;
            var s = Seats[seat];
            if (s.Occupied && s.Actor != actor) { reasonKey = "interact.bet.taken"; return false; }
            // Ein Spieler sitzt an genau einem Platz.
            int mine = LocalSeat;
            // A player already holding a different seat cannot bet here, so each actor occupies at
            // most one seat per round.
            if (mine >= 0 && mine != seat) { reasonKey = "interact.bet.seats"; return false; }
            // Chip-Limit pro Runde.
            int cap = Plugin.MaxChipsPerRound != null ? Plugin.MaxChipsPerRound.Value : 20;
            if (s.Actor == actor && s.Chips >= cap) { reasonKey = "interact.bet.limit"; return false; }
            // Airport tables skip the cost check because betting there is free.
            if (!IsAirport && !RewardService.CanAfford(1)) { reasonKey = "interact.bet.life"; return false; }
            return true;
        }

        /// <summary>Der lokale Einsatz-Button. Der Host entscheidet, nicht der Client.</summary>
        public void LocalBet(int seat)
        {
            // Checks locally first so a request that would be rejected is never sent; the host
            // re-checks in MasterBet.
            if (!CanLocalBet(seat, out _)) return;
            // The host applies the bet directly; other clients only ask, and the bet takes effect
            // when the host's broadcast reaches ApplyBet.
            if (BlackjackNet.IsAuthority)
                MasterBet(seat, BlackjackNet.LocalActor, BlackjackNet.LocalName);
            else
                BlackjackNet.SendBetRequest(Id, seat, BlackjackNet.LocalName);
        }

        /// <summary>Host: einen Einsatz annehmen und an alle senden.</summary>
        public void MasterBet(int seat, int actor, string name)
        {
            // Repeats the client rules on the host; affordability is not checked here, since
            // payment happens in ApplyBet on the betting player's own machine.
            if (!BetsOpen || seat < 0 || seat >= Seats.Length) return;
            var s = Seats[seat];
            if (s.Occupied && s.Actor != actor) return;
            int mine = SeatOf(actor);
            if (mine >= 0 && mine != seat) return;
            int cap = Plugin.MaxChipsPerRound != null ? Plugin.MaxChipsPerRound.Value : 20;
            if (s.Actor == actor && s.Chips >= cap) return;
            // The broadcast goes out first, then the host applies the bet locally, so every
            // machine runs the same ApplyBet.
            BlackjackNet.SendBet(Id, seat, actor, name);
            ApplyBet(seat, actor, name);
        }

        /// <summary>Einsatz anwenden (laeuft auf jedem Client). Eigenes Leben wird bezahlt.</summary>
        public void ApplyBet(int seat, int actor, string name)
        {
            // Re-checked on each client because the broadcast may arrive after the state has moved
            // on, for example once dealing has started.
            if (!BetsOpen || seat < 0 || seat >= Seats.Length) return;
            var s = Seats[seat];
            if (s.Occupied && s.Actor != actor) return;          // Platz schon an andere vergeben

            // Only the machine of the betting actor pays, and only at non-airport tables; if
            // payment fails, the chip is still placed so all clients keep the same state.
            if (actor == BlackjackNet.LocalActor && !IsAirport && !RewardService.Pay(1))
                BlackjackLog.Info("[Bet] Chip nicht bezahlt - Chip liegt trotzdem (Ablehnung kam zu spaet).");

            s.Actor = actor;
            // A null name falls back to "SCOUT" so the results line and turn text always have
            // something to print.
            s.Name = name ?? "SCOUT";
            s.Chips++;
            SpawnChip(s, seat);

            Play(BlackjackAudio.Chip, 0.8f);

            // Der erste Chip eroeffnet den Einsatz-Countdown.
            if (State == TableState.Idle)
            {
                // The first chip on an Idle table starts betting; with BettingSeconds at 15, bets
                // close 15 seconds later, and any value under 5 is raised to 5.
                State = TableState.Betting;
                float betting = Plugin.BettingSeconds != null ? Plugin.BettingSeconds.Value : 15f;
                _betsCloseAt = Time.time + Mathf.Max(MinSecondsAfterBet, betting);
                _lastShownSeconds = -1;
            }
            else if (_betsCloseAt - Time.time < MinSecondsAfterBet)
            {
                // A chip arriving with, say, 3 seconds left pushes the close to 5 seconds from
                // now; with more than 5 left, the deadline stays.
                _betsCloseAt = Time.time + MinSecondsAfterBet;   // spaete Einwuerfe kriegen noch Zeit zum Setzen
            }
            BlackjackLog.Debug($"[Bet] {s.Name} (Actor {actor}) hat {s.Chips} Chip(s) auf Platz {seat}.");
        }

        private void SpawnChip(Seat s, int seat)
        {
            // Without a prefab or bet spot no chip is shown, but the bet was already counted in
            // the seat.
            if (ChipPrefab == null || BetSpots[seat] == null) return;
            try
            {
                // The chip's index in its stack sets its height and twist, so it must be read
                // before the new chip is added to ChipObjects.
                int index = s.ChipObjects.Count;
                var go = Instantiate(ChipPrefab, BetSpots[seat]);
                go.name = $"Chip_{s.Actor}";
                // Chips stapeln, jeder Chip leicht gedreht.
                go.transform.localPosition = new Vector3(0f, index * 0.0046f, 0f);
                // The twist is index*23 + actor*41 degrees; for the fourth chip (index 3) of actor
                // 2 that is 69 + 82 = 151 degrees, at a height of 3*0.0046 = 0.0138.
                go.transform.localRotation = Quaternion.Euler(0f, index * 23f + s.Actor * 41f, 0f);
                // The chip takes the table's layer, so it renders and raycasts like the table it
                // sits on.
                SetLayerRecursive(go.transform, gameObject.layer);
                var mat = ChipMaterialFor(s.Actor);
                var rs = go.GetComponentsInChildren<Renderer>();
                foreach (var r in rs)
                {
                    // M_Chip-Materialien bekommen die Spielerfarbe.
                    if (r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("M_Chip", StringComparison.Ordinal))
                        r.sharedMaterial = mat;
                    var col = r.GetComponent<Collider>();
                    if (col != null) Destroy(col);   // kein Hover-Ereignis am dekorativen Chip
                }
                s.ChipObjects.Add(go);
            }
            catch (Exception e) { BlackjackLog.Warning("[Bet] Chip konnte nicht gesetzt werden: " + e.Message); }
        }

        /// <summary>Chip pro Spieler: gleiche Scheibe, eigene Farbe.</summary>
        private Material ChipMaterialFor(int actor)
        {
            // One material per actor is created once and reused, so all of a player's chips share
            // the colour from BlackjackRules.ChipColor.
            if (_chipMaterials.TryGetValue(actor, out var m) && m != null) return m;
            // Copies the inspector material when set; otherwise it builds a new material from the
            // URP Lit shader, so _BaseColor below exists in both cases.
            m = ChipMaterial != null ? new Material(ChipMaterial) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.SetColor("_BaseColor", BlackjackRules.ChipColor(actor));
            _chipMaterials[actor] = m;
            return m;
        }

        private static void SetLayerRecursive(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) SetLayerRecursive(t.GetChild(i), layer);
        }

        // ------------------------------------------------------------------
        // Austeilung und Ablauf (Host fuehrt, alle spielen mit)
        // ------------------------------------------------------------------

        /// <summary>Host: die Einsatzphase beenden und austeilen.</summary>
        public void MasterDeal()
        {
            // Only a table in Betting with at least one seated player can be dealt.
            if (State != TableState.Betting || !AnySeatOccupied) return;
            // Mixes tick count, table id and real time into a seed; multiplication binds tighter
            // than XOR, so only the tick count is multiplied by 397.
            int seed = System.Environment.TickCount * 397 ^ Id ^ (int)(Time.realtimeSinceStartup * 1000f);
            // The seed is broadcast, and the host then deals with the same seed, so every machine
            // runs DealRoutine from one value.
            BlackjackNet.SendDeal(Id, seed);
            ApplyDeal(seed);
        }

        public void ApplyDeal(int seed)
        {
            // Accepts only Idle or Betting, so a repeated or late deal message during a running
            // round is logged and dropped.
            if (!BetsOpen || !AnySeatOccupied) { BlackjackLog.Debug($"[Deal] Tisch {Id}: Austeilen in {State} ignoriert."); return; }
            StartCoroutine(DealRoutine(seed));
        }

        private byte Draw()
        {
            // When the shoe runs out mid-round, a fresh one is built from a seed that depends only
            // on the table id, so every client refills it the same way.
            if (_deck == null || _deckPos >= _deck.Length)
            {
                _deck = BlackjackRules.Shoe(Id * 31 + 7);
                _deckPos = 0;
            }
            return _deck[_deckPos++];
        }

        private IEnumerator DealRoutine(int seed)
        {
            // Entering Dealing closes betting at once, because BetsOpen is false from here on.
            State = TableState.Dealing;
            // _busy stays set through the whole deal, so no action can start until the last card
            // has landed.
            _busy = true;
            // Resets the light mode here because a previous round's win or curse mode may still be
            // set.
            _lightMode = 0;
            _deck = BlackjackRules.Shoe(seed);
            _deckPos = 0;
            DealerCards.Clear();
            foreach (var c in _dealerCardObjects) if (c != null) Destroy(c);
            _dealerCardObjects.Clear();
            _holeCard = null;
            HoleRevealed = false;
            SetMessage(Loc.T("screen.dealing"));
            BlackjackLog.Info($"[Deal] Tisch {Id}: Seed {seed}, {OccupiedCount()} Plaetze.");

            // Zwei Runden: je eine Karte pro besetztem Platz, dann eine fuer den Dealer -
            // die erste offen, die zweite verdeckt.
            for (int round = 0; round < 2; round++)
            {
                // Seats are dealt in index order, one card each, before the dealer gets a card;
                // two rounds give every hand two cards.
                for (int i = 0; i < Seats.Length; i++)
                {
                    if (!Seats[i].Occupied) continue;
                    yield return DealToSeat(i, faceUp: true);
                }
                byte card = Draw();
                DealerCards.Add(card);
                // The dealer's first card is dealt face up and the second face down; only the
                // face-down card is kept in _holeCard.
                bool faceUp = round == 0;
                GameObject g = SpawnCard(DealerHand, _dealerCardObjects.Count, card, faceUp);
                if (!faceUp) _holeCard = g;
                _dealerCardObjects.Add(g);
                yield return new WaitForSeconds(0.45f);
            }

            // Naturals: ein Blackjack aus den ersten zwei Karten ist fertig.
            foreach (var s in Seats)
                if (s.Occupied && BlackjackRules.IsBlackjack(s.Cards)) s.Done = true;

            // A dealer natural skips all player turns: the hole card is revealed and the round
            // settles immediately.
            if (BlackjackRules.IsBlackjack(DealerCards))
            {
                yield return RevealHole();              // Dealer hat Blackjack -> kein Spielerzug
                // _busy must be cleared before FinishRoutine, since the next round's actions and
                // timers check it.
                _busy = false;
                yield return FinishRoutine();
                yield break;
            }

            State = TableState.Playing;
            _busy = false;
            // TurnSeat is set to -1 so NextTurn's search starts at seat 0; if every hand is
            // finished, NextTurn goes straight to the dealer.
            TurnSeat = -1;
            NextTurn();
        }

        private int OccupiedCount()
        {
            int n = 0;
            foreach (var s in Seats) if (s.Occupied) n++;
            return n;
        }

        /// <summary>
        /// Deals one card to a seat, spawns it and waits 0.45 seconds so each card's flight is seen
        /// before the next one.
        /// </summary>
        private IEnumerator DealToSeat(int seat, bool faceUp)
        {
            var s = Seats[seat];
            byte card = Draw();
            s.Cards.Add(card);
            GameObject g = SpawnCard(HandSpots[seat], s.CardObjects.Count, card, faceUp);
            s.CardObjects.Add(g);
            yield return new WaitForSeconds(0.45f);
        }

        private void NextTurn()
        {
            // Scans only seats after the current one, so turns move in seat order and a finished
            // seat is never visited twice.
            for (int i = TurnSeat + 1; i < Seats.Length; i++)
            {
                if (Seats[i].Occupied && !Seats[i].Done)
                {
                    TurnSeat = i;
                    float turn = Plugin.TurnSeconds != null ? Plugin.TurnSeconds.Value : 20f;
                    // Each new turn gets its own deadline (20 seconds by default) and forces the
                    // countdown text to redraw.
                    _turnEndsAt = Time.time + turn;
                    _lastShownSeconds = -1;
                    return;
                }
            }
            // With no open hand left, the dealer plays; TurnSeat is -1 from here until the next
            // deal.
            TurnSeat = -1;
            StartCoroutine(DealerRoutine());
        }

        // ------------------------------------------------------------------
        // Aktionen (nur am eigenen Zug)
        // ------------------------------------------------------------------

        public void LocalAction(int seat, PlayerAction action)
        {
            if (!IsMyTurn(seat)) return;
            // Double is offered only on the first two cards; MasterAction and ActionRoutine check
            // this again.
            if (action == PlayerAction.Double && Seats[seat].Cards.Count != 2) return;
            if (BlackjackNet.IsAuthority) MasterAction(seat, BlackjackNet.LocalActor, action);
            else BlackjackNet.SendActionRequest(Id, seat, action);
        }

        /// <summary>Host: Aktion pruefen, anwenden, verteilen.</summary>
        public void MasterAction(int seat, int actor, PlayerAction action)
        {
            // The host accepts an action only in Playing, outside an animation, and only for the
            // seat whose turn it is.
            if (State != TableState.Playing || _busy || seat != TurnSeat) return;
            if (seat < 0 || seat >= Seats.Length) return;
            var s = Seats[seat];
            // Actor -2 is the value the host's own timeout in Update passes, which lets the
            // automatic stand skip the owner check.
            if (actor != -2 && s.Actor != actor) return;           // nicht der eigene Zug (Automatik traegt -2)
            if (action == PlayerAction.Double && s.Cards.Count != 2) return;
            BlackjackNet.SendAction(Id, seat, action);
            ApplyAction(seat, action);
        }

        public void ApplyAction(int seat, PlayerAction action)
        {
            // Actions that arrive after the table has left Playing are dropped, not queued.
            if (State != TableState.Playing) return;
            _pending.Enqueue((seat, action));
            // Queued first, then pumped, so an action that arrives during an animation runs as
            // soon as _busy is cleared.
            PumpActions();
        }

        private void PumpActions()
        {
            // Starts at most one action at a time; ActionRoutine calls this again when it ends, to
            // drain the rest of the queue.
            if (_busy || State != TableState.Playing || _pending.Count == 0) return;
            var (seat, action) = _pending.Dequeue();
            // An action for a seat whose turn has passed is dropped, and the next queued action is
            // tried straight away.
            if (seat != TurnSeat)
            {
                BlackjackLog.Debug($"[Action] {action} fuer Platz {seat} ignoriert (am Zug: {TurnSeat}).");
                PumpActions();
                return;
            }
            StartCoroutine(ActionRoutine(seat, action));
        }

        private IEnumerator ActionRoutine(int seat, PlayerAction action)
        {
            _busy = true;
            var s = Seats[seat];
            BlackjackLog.Info($"[Action] {s.Name}: {action} (Hand {BlackjackRules.ValueText(s.Cards)}).");

            switch (action)
            {
                case PlayerAction.Hit:
                    yield return DealToSeat(seat, faceUp: true);
                    // A hand of 21 or more after a hit is closed, so the player cannot hit past 21
                    // or after reaching it.
                    if (BlackjackRules.HandValue(s.Cards) >= 21) s.Done = true;   // ab 21 ist die Hand fertig
                    break;
                case PlayerAction.Double:
                    // Doubling puts up the current stake again: with 3 chips, 3 more chips are
                    // paid and spawned for a total of 6, then exactly one card is dealt.
                    if (s.Cards.Count == 2)
                    {
                        int stake = s.Chips;
                        // Only the owner's machine pays, and a failed payment is logged while the
                        // double still counts, keeping all clients in step.
                        if (s.Actor == BlackjackNet.LocalActor && !IsAirport && !RewardService.Pay(stake))
                            BlackjackLog.Info("[Action] Verdoppeln nicht bezahlt - gilt trotzdem.");
                        for (int i = 0; i < stake; i++) SpawnChip(s, seat);
                        s.Chips += stake;
                        s.Doubled = true;
                        Play(BlackjackAudio.Chip, 0.8f);
                        yield return DealToSeat(seat, faceUp: true);
                    }
                    // Doubling always ends the hand, and so does Stand or any other action through
                    // the default branch.
                    s.Done = true;
                    break;
                default:
                    s.Done = true;
                    break;
            }
            // The bust effect plays on every client, placed at the busted seat's hand spot.
            if (BlackjackRules.IsBust(s.Cards))
            {
                Play(BlackjackAudio.Lose, 0.6f);
                if (FxLose != null && HandSpots[seat] != null)
                {
                    FxLose.transform.position = HandSpots[seat].position;
                    PlayFx(FxLose);
                }
            }
            // _busy is cleared before NextTurn, because NextTurn may start DealerRoutine, which
            // sets it again.
            _busy = false;
            if (s.Done) NextTurn();
            else
            {
                float turn = Plugin.TurnSeconds != null ? Plugin.TurnSeconds.Value : 20f;
                // While the hand stays open, the turn timer restarts after the card animation, so
                // the animation does not eat into the player's time.
                _turnEndsAt = Time.time + turn;   // Zeitzaehler nach Kartenanimation
            }
            // Runs any action that was queued during this animation.
            PumpActions();
        }

        // ------------------------------------------------------------------
        // Dealer & Abrechnung
        // ------------------------------------------------------------------

        /// <summary>Die verdeckte Dealer-Karte aufdecken.</summary>
        private IEnumerator RevealHole()
        {
            // Set before the animation so DealerVisibleText shows the full dealer value right
            // away.
            HoleRevealed = true;
            // Eigene Aufdecken-Animation: die verdeckte Dealer-Karte flippt von 180° auf 0°.
            if (_holeCard != null)
            {
                Play(BlackjackAudio.Flip, 0.8f);
                float t = 0f;
                Quaternion from = _holeCard.transform.localRotation;
                // Flips over 0.3 seconds and lifts the card in an arc; at f = 0.5 it sits 0.041
                // above the table, then it lands at 0.001.
                while (t < 0.3f)
                {
                    t += Time.deltaTime;
                    float f = Mathf.Clamp01(t / 0.3f);
                    _holeCard.transform.localRotation = Quaternion.Slerp(from, Quaternion.identity, f);
                    _holeCard.transform.localPosition = new Vector3(_holeCard.transform.localPosition.x,
                        0.001f + Mathf.Sin(f * Mathf.PI) * 0.04f, _holeCard.transform.localPosition.z);
                    yield return null;
                }
                // Forces the final pose, because the last frame can stop just short of f = 1.
                _holeCard.transform.localRotation = Quaternion.identity;
                _holeCard.transform.localPosition = new Vector3(_holeCard.transform.localPosition.x, 0.001f, _holeCard.transform.localPosition.z);
            }
            yield return new WaitForSeconds(0.3f);
        }

        private IEnumerator DealerRoutine()
        {
            // Entering DealerTurn ends the Playing phase, so late actions are no longer queued.
            State = TableState.DealerTurn;
            _busy = true;
            SetMessage(Loc.T("screen.dealer"));

            // Verdeckte Karte erst aufdecken...
            yield return RevealHole();
            // ...dann nur ziehen, wenn noch eine Hand im Spiel ist.
            bool anyoneAlive = false;
            // The dealer draws only if some hand is neither busted nor a natural; if none is, the
            // dealer hand as revealed settles the round.
            foreach (var s in Seats)
                if (s.Occupied && !BlackjackRules.IsBust(s.Cards) && !BlackjackRules.IsBlackjack(s.Cards))
                    anyoneAlive = true;
            SetMessage(Loc.T("screen.dealer.value", BlackjackRules.ValueText(DealerCards)));
            // The dealer draws until reaching at least 17, using the value from
            // BlackjackRules.HandValue.
            while (anyoneAlive && BlackjackRules.HandValue(DealerCards) < 17)
            {
                yield return new WaitForSeconds(0.5f);
                byte card = Draw();
                DealerCards.Add(card);
                // Each new dealer card is dealt face up and placed next in the dealer row, indexed
                // by the number of card objects already there.
                _dealerCardObjects.Add(SpawnCard(DealerHand, _dealerCardObjects.Count, card, true));
                yield return new WaitForSeconds(0.55f);
                SetMessage(Loc.T(BlackjackRules.IsBust(DealerCards) ? "screen.dealer.bust" : "screen.dealer.value",
                    BlackjackRules.ValueText(DealerCards)));
            }
            yield return new WaitForSeconds(0.6f);
            _busy = false;
            yield return FinishRoutine();
        }

        private IEnumerator FinishRoutine()
        {
            // The Result state stops the countdown logic in Update until the table returns to
            // Idle.
            State = TableState.Result;
            TurnSeat = -1;
            bool dealerNatural = BlackjackRules.IsBlackjack(DealerCards);

            RoundOutcome local = RoundOutcome.NotPlaying;
            int localPercent = 0;
            foreach (var s in Seats)
            {
                if (!s.Occupied) continue;
                // Outcomes are computed on every client for every seat so the results line can be
                // built, but only the local player's seat is settled through RewardService.
                s.Outcome = BlackjackRules.Outcome(s.Cards, DealerCards);
                if (s.Actor == BlackjackNet.LocalActor)
                {
                    // A failed settlement is logged and leaves the local result as NotPlaying with
                    // 0 percent; the round still resets normally.
                    try { local = RewardService.Settle(s.Outcome, s.Chips, s.Doubled, IsAirport, out localPercent); }
                    catch (Exception e) { BlackjackLog.Error($"[Result] Abrechnung fehlgeschlagen: {e}"); }
                }
            }
            BlackjackLog.Info($"[Result] Tisch {Id}: Dealer {BlackjackRules.ValueText(DealerCards)}, " +
                              $"lokal {local} ({localPercent:+0;-0;0}%).");

            // A dealer natural gets its own message, sound and flicker for 3 seconds before the
            // normal results line; otherwise the results show at once.
            if (dealerNatural)
            {
                SetMessage(Loc.T("screen.dealer.blackjack"));
                Play(BlackjackAudio.Curse, 1f);
                _lightMode = 2;
            }
            else
            {
                SetMessage(ResultsLine());
                PlayOutcome(local);
            }
            yield return new WaitForSeconds(dealerNatural ? 3f : 0f);
            if (dealerNatural) SetMessage(ResultsLine());
            yield return new WaitForSeconds(ResultSeconds);

            // Clearing every seat also destroys its chips and cards; queued actions are dropped so
            // nothing carries into the next round.
            foreach (var s in Seats) s.Clear();
            DealerCards.Clear();
            foreach (var c in _dealerCardObjects) if (c != null) Destroy(c);
            _dealerCardObjects.Clear();
            _holeCard = null;
            _pending.Clear();
            _lightMode = 0;
            // Back in Idle the table takes bets again and the ambient melody fades back in through
            // Update.
            State = TableState.Idle;
            SetMessage(IdleText());
        }

        private string ResultsLine()
        {
            var sb = new System.Text.StringBuilder();
            // Amounts are in chips times ChipPercent, so the text shows the percentage value
            // rather than a raw chip count.
            int percent = RewardService.ChipPercent;
            foreach (var s in Seats)
            {
                if (!s.Occupied) continue;
                if (sb.Length > 0) sb.Append("  ");
                string name = s.Name.ToUpperInvariant();
                switch (s.Outcome)
                {
                    case SeatOutcome.Blackjack:
                        // Gain is payout minus the stake, times the percent; a lost hand instead
                        // shows the whole stake times the percent.
                        int gain = (BlackjackRules.Payout(s.Outcome, s.Chips) - s.Chips) * percent;
                        sb.Append(Loc.T("result.blackjack", name, gain));
                        break;
                    case SeatOutcome.Win:
                        int g = (BlackjackRules.Payout(s.Outcome, s.Chips) - s.Chips) * percent;
                        sb.Append(Loc.T("result.win", name, g));
                        break;
                    case SeatOutcome.Push: sb.Append(Loc.T("result.push", name)); break;
                    case SeatOutcome.Bust: sb.Append(Loc.T("result.bust", name)); break;
                    default: sb.Append(Loc.T("result.lose", name, s.Chips * percent)); break;
                }
            }
            // When no seat is occupied, the no-winners text is shown.
            return sb.Length > 0 ? sb.ToString() : Loc.T("screen.nowinners");
        }

        /// <summary>
        /// The effects follow only the local player's result, so each machine celebrates or mourns
        /// its own hand.
        /// </summary>
        private void PlayOutcome(RoundOutcome outcome)
        {
            switch (outcome)
            {
                case RoundOutcome.Blackjack:
                    Play(BlackjackAudio.Jackpot, 1f);
                    PlayFx(FxCoins);
                    PlayFx(FxConfetti);
                    PlayFx(FxRays);
                    PlaySparkle(
                        new Color(1f, 0.95f, 0.6f),
                        new Color(1f, 0.7f, 0.2f));
                    // Light mode 1 makes all lights blink and the marquee pulse until
                    // FinishRoutine sets it back to 0.
                    _lightMode = 1;
                    break;
                case RoundOutcome.Win:
                    Play(BlackjackAudio.Win, 1f);
                    Play(BlackjackAudio.Coin, 0.8f);
                    PlayFx(FxCoins);
                    _lightMode = 1;
                    break;
                case RoundOutcome.Push:
                    Play(BlackjackAudio.Coin, 0.6f);
                    break;
                case RoundOutcome.Lose:
                    Play(BlackjackAudio.Lose, 0.8f);
                    break;
                default:
                    // NotPlaying and any other outcome get only a quiet coin sound.
                    Play(BlackjackAudio.Coin, 0.4f);
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Effekte
        // ------------------------------------------------------------------

        /// <summary>Karte in die Hand legen und vom Kartenschlitten (ShoeAnchor) einfliegen lassen.</summary>
        private GameObject SpawnCard(Transform hand, int index, byte card, bool faceUp)
        {
            // Returns null without a prefab or hand, so callers that keep the object must allow
            // for a null entry.
            if (CardPrefab == null || hand == null) return null;
            try
            {
                var go = Instantiate(CardPrefab, hand);
                go.name = $"Card_{card}";
                SetLayerRecursive(go.transform, gameObject.layer);
                var mr = go.GetComponentInChildren<MeshRenderer>();
                if (mr != null)
                {
                    var mats = mr.sharedMaterials;
                    // Only the first material slot is swapped for the card's atlas tile; any other
                    // slots keep the prefab's materials.
                    if (mats.Length > 0) mats[0] = CardMaterialFor(card, mats[0]);
                    mr.sharedMaterials = mats;
                    // Kein Hover-Ereignis an der dekorativen Karte.
                    var col = mr.GetComponent<Collider>();
                    if (col != null) Destroy(col);
                }
                Vector3 pos = CardStep * index;
                // Face-down cards are turned 180 degrees around Z; RevealHole later turns the hole
                // card back to identity.
                Quaternion rot = faceUp ? Quaternion.identity : Quaternion.Euler(0f, 0f, 180f);
                // The final pose is set at once as well, so the card sits correctly even if the
                // flight coroutine stops early.
                go.transform.localPosition = pos;
                go.transform.localRotation = rot;
                StartCoroutine(FlyCard(go.transform, hand, pos, rot));
                Play(BlackjackAudio.Card, 0.9f);
                if (FxDeal != null)
                {
                    // The deal effect fires at the card's final spot, converted from hand space to
                    // world space.
                    FxDeal.transform.position = hand.TransformPoint(pos);
                    PlayFx(FxDeal);
                }
                return go;
            }
            catch (Exception e) { BlackjackLog.Warning("[Card] Karte konnte nicht gelegt werden: " + e.Message); return null; }
        }

        /// <summary>Flug vom Schlitten-Punkt in die Zielpose (CardFlight). Position in Hand-Lokalraum.</summary>
        private IEnumerator FlyCard(Transform card, Transform hand, Vector3 target, Quaternion targetRot)
        {
            // The flight starts at the shoe, converted into the hand's local space; without a shoe
            // it drops from 0.3 above the target instead.
            Vector3 start = ShoeAnchor != null ? hand.InverseTransformPoint(ShoeAnchor.position) : target + Vector3.up * 0.3f;
            float t = 0f;
            // The loop ends early if the card is destroyed mid-flight, for example when the table
            // is cleared.
            while (t < CardFlight && card != null)
            {
                t += Time.deltaTime;
                float f = Mathf.SmoothStep(0f, 1f, t / CardFlight);
                // SmoothStep eases both ends, and the sine adds an arc peaking 0.12 above the
                // straight path halfway along.
                card.localPosition = Vector3.Lerp(start, target, f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 0.12f;
                // Every card turns from face down to its target rotation during the flight, so
                // face-down cards keep their orientation.
                card.localRotation = Quaternion.Slerp(Quaternion.Euler(0f, 0f, 180f), targetRot, f);
                yield return null;
            }
            if (card == null) yield break;
            card.localPosition = target;
            card.localRotation = targetRot;
        }

        /// <summary>Materialkopie mit Atlas-Kachel der Karte.</summary>
        private Material CardMaterialFor(byte card, Material proto)
        {
            if (_cardMaterials.TryGetValue(card, out var m) && m != null) return m;
            m = new Material(proto);
            // The atlas is read as 13 columns by 4 rows; each tile is 1/13 wide and 1/4 high.
            m.mainTextureScale = new Vector2(1f / 13f, 1f / 4f);                  // tile 0.0769/0.25
            // Rank picks the column and suit the row; rank 4 with suit 2 gives the offset (4/13,
            // 2/4) = (0.3077, 0.5).
            m.mainTextureOffset = new Vector2(BlackjackRules.Rank(card) / 13f, BlackjackRules.Suit(card) / 4f);
            _cardMaterials[card] = m;
            return m;
        }

        private void Update()
        {
            // Countdown fuer alle - jeder Client zaehlt den Host-Termin
            if (State == TableState.Betting)
            {
                // CeilToInt rounds up, so 4.2 seconds left shows as 5, and the text changes only
                // when the whole second changes.
                float left = Mathf.Max(0f, _betsCloseAt - Time.time);
                int sec = Mathf.CeilToInt(left);
                if (sec != _lastShownSeconds)
                {
                    _lastShownSeconds = sec;
                    SetMessage(Loc.T("screen.betting", sec));
                }
                // Only the host deals on expiry; clients keep showing 0 until the host's deal
                // message arrives.
                if (left <= 0f && BlackjackNet.IsAuthority) MasterDeal();
            }
            else if (State == TableState.Playing && TurnSeat >= 0)
            {
                float left = Mathf.Max(0f, _turnEndsAt - Time.time);
                int sec = Mathf.CeilToInt(left);
                if (sec != _lastShownSeconds)
                {
                    _lastShownSeconds = sec;
                    SetMessage(Loc.T("screen.turn", Seats[TurnSeat].Name.ToUpperInvariant(), sec));
                }
                // Zeit abgelaufen -> Stand
                if (left <= 0f && !_busy && BlackjackNet.IsAuthority) MasterAction(TurnSeat, -2, PlayerAction.Stand);
            }

            UpdateLights();

            // Audio-Quellen einmal der SFX-Mixer-Gruppe zuweisen, sobald die Gruppe steht.
            if (!_audioRouted && BlackjackAudio.SfxGroup != null)
            {
                BlackjackAudio.Route(Audio);
                BlackjackAudio.Route(AmbientAudio);
                _audioRouted = true;
            }

            var cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
            if (cam != null)
            {
                // Reichweite der Kamera zum Tisch melden.
                var spot = transform.TransformPoint(new Vector3(0f, 0.8f, 0f));
                // Reports whether the camera is within 4.5 units of a point 0.8 above the table
                // origin; squared distances avoid a square root.
                InteractionRange.Report(Id, (cam.position - spot).sqrMagnitude < 4.5f * 4.5f);
            }

            // Ambient nur im Idle einblenden - sonst liegt es unter den Karten-/Dealer-Sprechern
            if (AmbientAudio != null)
            {
                float ambientTarget = State == TableState.Idle ? AmbientVolume * BlackjackAudio.AttractVolume : 0f;
                // Fades at 0.5 volume per second toward 0.1 times the attract volume while Idle,
                // and toward silence in every other state.
                AmbientAudio.volume = Mathf.MoveTowards(AmbientAudio.volume, ambientTarget, Time.deltaTime * 0.5f);
            }
        }

        /// <summary>
        /// Set once the audio sources are in the mixer group, so Route is not called every frame.
        /// </summary>
        private bool _audioRouted;

        private void UpdateLights()
        {
            // Without light renderers nothing is animated here, the marquee light included.
            if (Lights == null || Lights.Length == 0) return;
            _lightClock += Time.deltaTime;

            if (MarqueeLight != null)
            {
                float intensity;
                switch (_lightMode)
                {
                    // Win pulse swings between 1.6 and 2.4 times the base intensity; the default
                    // mode breathes gently between 0.92 and 1.08.
                    case 1: intensity = 1.6f + 0.8f * Mathf.Abs(Mathf.Sin(_lightClock * 12f)); break;          // Gewinn-Pulsieren
                    // The curse flicker follows Perlin noise, around 0.6 to 1.1 times the base,
                    // and the colour leans toward purple.
                    case 2: intensity = 0.6f + 0.5f * Mathf.PerlinNoise(_lightClock * 9f, 0.3f); break;         // Flackern
                    default: intensity = 1f + 0.08f * Mathf.Sin(_lightClock * 3f); break;
                }
                MarqueeLight.intensity = _marqueeLightBase * intensity;
                MarqueeLight.color = _lightMode switch
                {
                    1 => Color.Lerp(_marqueeLightColor, Color.white, 0.5f + 0.5f * Mathf.Sin(_lightClock * 12f)),
                    2 => Color.Lerp(_marqueeLightColor, CurseLight, 0.6f + 0.4f * Mathf.PerlinNoise(_lightClock * 7f, 0.7f)),
                    _ => _marqueeLightColor,
                };
            }

            switch (_lightMode)
            {
                case 1:   // alle Lichter blinken
                    // The flash toggles on whole eighths of a second, so all lights blink between
                    // bright and off four times a second.
                    bool flash = (Mathf.FloorToInt(_lightClock * 8f) % 2) == 0;
                    foreach (var l in Lights) l.sharedMaterial = flash ? LightBright : LightOff;
                    break;
                case 2:   // hektisches Wackeln
                    int step = Mathf.FloorToInt(_lightClock * 14f);
                    for (int i = 0; i < Lights.Length; i++)
                    {
                        // A pseudo-random pattern per step: at step 0, lights 0 and 3 are on (0
                        // and 51 mod 7 = 2) while lights 1 and 2 are off (3 and 6).
                        bool on = ((step * 31 + i * 17) % 7) < 3;
                        Lights[i].sharedMaterial = on ? LightOn : LightOff;
                    }
                    break;
                default:  // Lauflichter
                    // The chase runs at 18 steps per second while dealing or during the dealer's
                    // turn, 5 when Idle and 9 otherwise.
                    float speed = State == TableState.Dealing || State == TableState.DealerTurn ? 18f :
                                  (State == TableState.Idle ? 5f : 9f);
                    int offset = Mathf.FloorToInt(_lightClock * speed);
                    for (int i = 0; i < Lights.Length; i++)
                        Lights[i].sharedMaterial = ((i + offset) % 3 == 0) ? LightOn : LightOff;
                    break;
            }
        }

        private void Play(AudioClip clip, float volume = 1f)
        {
            if (Audio == null || clip == null) return;
            // The final volume is the call's volume times 0.5 times the global setting; a volume
            // of 0.8 plays at 0.4 of BlackjackAudio.Volume.
            Audio.PlayOneShot(clip, volume * OneShotVolume * BlackjackAudio.Volume);
        }

        private void PlayFx(ParticleSystem fx)
        {
            if (fx == null) return;
            // Play(true) also starts child particle systems, and errors are only logged at debug
            // level, so effects never break the game flow.
            try { fx.Play(true); }
            catch (Exception e) { BlackjackLog.Debug($"[Fx] {fx.name}: {e.Message}"); }
        }

        private void PlaySparkle(Color a, Color b)
        {
            if (FxSparkle == null) return;
            try
            {
                var main = FxSparkle.main;
                // With two colours, each particle gets a random start colour between a and b.
                main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            }
            catch (Exception e) { BlackjackLog.Debug("[Fx] Sparkle-Farbe: " + e.Message); }
            PlayFx(FxSparkle);
        }
    }
}
