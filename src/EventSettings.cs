/*
 * Defines event cards and loads their settings from JSON, accepting either a full settings object
 * or a bare card array that is merged into default settings. Catalog checks the settings once and
 * keeps only cards with positive weight. It draws three distinct cards per offer: each slot first
 * rolls debuff versus buff, then makes a weighted pick. It can also compute the exact odds of each
 * card appearing in an offer. RunState counts how often each card was taken and turns those counts
 * into integer stat modifiers; StageVote tallies votes on the three slots, and StageSnapshot
 * decides whether a received stage state comes from the host and is newer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrira.Events
{
    public sealed class Card
    {
        public string Id;
        public string Ja;
        public string En;
        public string DescriptionJa;
        public string DescriptionEn;
        public string Icon;
        public string Effect;
        public string Attribute;
        public bool Permanent;
        public int Danger;
        public int DeckCount;
        public int Amount;
        public double WeightPerCard;
        /// <summary>
        /// Derived as DeckCount × WeightPerCard (3 × 0.5 gives 1.5) and excluded from JSON, so it
        /// can never disagree with its two inputs.
        /// </summary>
        [JsonIgnore]
        public double Weight { get { return DeckCount * WeightPerCard; } }
    }
    public sealed class EventSettings
    {
        /// <summary>
        /// The two defaults sum to 100, which Catalog requires.
        /// </summary>
        public double DebuffPercent = 95;
        public double BuffPercent = 5;
        public Card[] Events;
        /// <summary>
        /// A JSON object is deserialized as is. A top-level array is treated as a list of cards and
        /// merged into the settings parsed from defaultsJson.
        /// </summary>
        public static EventSettings Read(string json, string defaultsJson)
        {
            var root = JToken.Parse(json);
            if (root.Type != JTokenType.Array) return root.ToObject<EventSettings>();
            var result = JsonConvert.DeserializeObject<EventSettings>(defaultsJson);
            var cards = result.Events.ToList();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var previous in root.ToObject<Card[]>())
            {
                // Each array entry needs a non-blank ID that is unique under ordinal comparison,
                // otherwise the whole read fails.
                if (previous == null || string.IsNullOrWhiteSpace(previous.Id) || !ids.Add(previous.Id))
                    throw new FormatException("Invalid or duplicate event ID in legacy configuration.");
                var current = cards.Find(c => c.Id == previous.Id);
                if (current != null)
                {
                    // For a card already in the defaults, only its deck count and per-card weight
                    // are taken from the array; text, effect and amount stay as the defaults give
                    // them.
                    current.DeckCount = previous.DeckCount;
                    current.WeightPerCard = previous.WeightPerCard;
                }
                else
                {
                    // A card not in the defaults gets derived values: "apex" becomes a debuff and
                    // everything else a buff; "maxHp" gets amount 2, "heal" gets 25 and all others
                    // 0.
                    previous.Attribute = previous.Effect == "apex" ? "debuff" : "buff";
                    previous.Amount = previous.Effect == "maxHp" ? 2 : previous.Effect == "heal" ? 25 : 0;
                    if (previous.Effect == "maxHp") { previous.DescriptionJa = "最大HPが1回につき2増える。"; previous.DescriptionEn = "Gain 2 maximum HP per stack."; }
                    cards.Add(previous);
                }
            }
            result.Events = cards.ToArray();
            return result;
        }
    }
    public sealed class EventOdds
    {
        public readonly Card Card;
        public readonly double FirstSlot, InOffer;
        public EventOdds(Card card, double firstSlot, double inOffer)
        { Card = card; FirstSlot = firstSlot; InOffer = inOffer; }
    }
    public sealed class Catalog
    {
        private readonly Card[] cards;
        private readonly Random random;
        private readonly double debuffChance;
        public Catalog(EventSettings settings, Random random)
        {
            // Each percentage is written as a negated range test so that NaN also fails. The 1e-9
            // tolerance allows 95 + 5 to differ slightly from 100 in floating point.
            if (settings == null || !(settings.DebuffPercent >= 0 && settings.DebuffPercent <= 100)
                || !(settings.BuffPercent >= 0 && settings.BuffPercent <= 100)
                || Math.Abs(settings.DebuffPercent + settings.BuffPercent - 100) > 1e-9)
                throw new FormatException("DebuffPercent and BuffPercent must be between 0 and 100 and sum to 100.");
            var events = settings.Events;
            // Every card must have an ID, a Japanese name, non-negative finite weight inputs,
            // Danger from 1 to 5, and an effect/amount combination allowed by SupportedEffect.
            if (events == null || events.Any(c => c == null || string.IsNullOrWhiteSpace(c.Id)
                || string.IsNullOrWhiteSpace(c.Ja) || c.DeckCount < 0 || c.WeightPerCard < 0
                || double.IsNaN(c.Weight) || double.IsInfinity(c.Weight)
                || c.Danger < 1 || c.Danger > 5 || !SupportedEffect(c)))
                throw new FormatException("Invalid event definition.");
            if (events.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != events.Length)
                throw new FormatException("Duplicate event ID.");
            // Zero-weight cards stay valid but are dropped from drawing and odds. At least three
            // must remain, because Draw removes each picked card and fills three slots.
            cards = events.Where(c => c.Weight > 0).ToArray();
            if (cards.Length < 3 || double.IsInfinity(cards.Sum(c => c.Weight)))
                throw new FormatException("At least three positive weights and a finite total are required.");
            this.random = random;
            // Stored as a fraction, so 95 becomes 0.95.
            debuffChance = settings.DebuffPercent / 100;
        }
        /// <summary>
        /// Acts as an allow-list keyed by Attribute and Effect, with sign, range and permanence
        /// limits on Amount. For example, a permanent buff on maxHp may add at most 2, while a
        /// temporary one may add any positive amount. Any attribute other than "debuff" or "buff"
        /// is rejected.
        /// </summary>
        private static bool SupportedEffect(Card card)
        {
            bool playerMaximum = card.Effect == "maxHp" || card.Effect == "maxStamina";
            bool speed = card.Effect == "moveSpeed";
            if (card.Attribute == "debuff")
            {
                bool mapJam = card.Effect == "mapJam";
                bool healScale = card.Effect == "healScale";
                bool enemyStat = card.Effect == "enemyHp" || card.Effect == "enemySpeed" || card.Effect == "enemyVision";
                return (card.Effect == "apex" && !card.Permanent && card.Amount == 0)
                    || (playerMaximum && card.Amount >= -100 && card.Amount < 0)
                    || (speed && card.Amount >= -90 && card.Amount < 0)
                    || (enemyStat && card.Amount > 0)
                    || (healScale && card.Amount >= -100 && card.Amount < 0)
                    || (card.Effect == "enemyAttack" && !card.Permanent && card.Amount > 0 && card.Amount <= 100)
                    || (mapJam && !card.Permanent && card.Amount == 1)
                    || (card.Effect == "hunterAim" && !card.Permanent && card.Amount > 0 && card.Amount <= 75)
                    || (card.Effect == "quota" && !card.Permanent && card.Amount > 0 && card.Amount <= 100)
                    || (card.Effect == "enemyAudio" && !card.Permanent && card.Amount >= -100 && card.Amount < 0)
                    || (card.Effect == "treasureMass" && !card.Permanent && card.Amount > 0 && card.Amount <= 100)
                    || (card.Effect == "treasureValue" && !card.Permanent && card.Amount >= -90 && card.Amount < 0)
                    || (card.Effect == "durability" && !card.Permanent && card.Amount >= -90 && card.Amount < 0)
                    || (card.Effect == "extraSlots" && !card.Permanent && card.Amount > 0 && card.Amount <= 3);
            }
            if (card.Attribute == "buff")
            {
                bool healScale = card.Effect == "healScale";
                return (card.Effect == "heal" && !card.Permanent && card.Amount > 0)
                    || ((playerMaximum || speed) && card.Amount > 0 && (!card.Permanent || card.Amount <= 2))
                    || (healScale && card.Amount > 0 && (!card.Permanent || card.Amount <= 2))
                    || (card.Effect == "enemyHp" && card.Amount >= -90 && card.Amount < 0 && (!card.Permanent || card.Amount >= -2))
                    || ((card.Effect == "enemySpeed" || card.Effect == "enemyVision") && card.Amount >= -90 && card.Amount < 0 && (!card.Permanent || card.Amount >= -2));
            }
            return false;
        }
        /// <summary>
        /// Each slot first rolls its attribute: a debuff with chance debuffChance, otherwise a
        /// buff.
        /// </summary>
        public Card[] Draw()
        {
            var pool = cards.ToList();
            var offer = new Card[3];
            for (int i = 0; i < offer.Length; i++)
            {
                bool debuff = random.NextDouble() < debuffChance;
                var eligible = pool.Where(c => (c.Attribute == "debuff") == debuff).ToArray();
                // If the pool has no card of the rolled attribute, the slot falls back to every
                // remaining card.
                if (eligible.Length == 0) eligible = pool.ToArray();
                // Roulette selection: with weights 1 and 3 and a roll of 0.5, remaining is 2. It
                // passes the first card (2 ≥ 1, leaving 1) and stops on the second, so the second
                // card is picked with chance 3/4.
                double remaining = random.NextDouble() * eligible.Sum(c => c.Weight);
                int selected = 0;
                // The loop never moves past the last index, so floating-point leftovers still pick
                // a card.
                while (selected < eligible.Length - 1 && remaining >= eligible[selected].Weight)
                    remaining -= eligible[selected++].Weight;
                offer[i] = eligible[selected];
                // Removing the picked card keeps the three slots distinct and shrinks the weights
                // used by later slots.
                pool.Remove(offer[i]);
            }
            return offer;
        }
        /// <summary>
        /// Returns the chance that target fills the next slot once first and second (null when
        /// unused) have been removed. It mirrors Draw: the chance of rolling the target's attribute
        /// times the target's share of the remaining weight of that attribute.
        /// </summary>
        private double ConditionalChance(Card target, Card first, Card second)
        {
            double eligible = 0, otherAttribute = 0;
            foreach (var card in cards)
            {
                if (ReferenceEquals(card, first) || ReferenceEquals(card, second)) continue;
                if (card.Attribute == target.Attribute) eligible += card.Weight;
                else otherAttribute += card.Weight;
            }
            double attributeChance = target.Attribute == "debuff" ? debuffChance : 1 - debuffChance;
            // When no card of the other attribute remains, Draw falls back to the whole pool,
            // which then holds only the target's attribute, so the roll no longer matters.
            if (otherAttribute == 0) attributeChance = 1;
            return attributeChance * (target.Weight / eligible);
        }

        /// <summary>
        /// The in-offer chance adds three cases: the card is picked first; it is picked second
        /// after some other card; or it is picked third after an ordered pair of other cards. With
        /// exactly three cards, every card gets 1. The work grows with the fourth power of the card
        /// count.
        /// </summary>
        public EventOdds[] GetOdds()
        {
            return cards.Select(card =>
            {
                double firstSlot = ConditionalChance(card, null, null);
                double inOffer = firstSlot;
                foreach (var first in cards.Where(c => !ReferenceEquals(c, card)))
                {
                    double firstChance = ConditionalChance(first, null, null);
                    inOffer += firstChance * ConditionalChance(card, first, null);
                    foreach (var second in cards.Where(c => !ReferenceEquals(c, card) && !ReferenceEquals(c, first)))
                        inOffer += firstChance * ConditionalChance(second, first, null)
                            * ConditionalChance(card, first, second);
                }
                return new EventOdds(card, firstSlot, inOffer);
            }).ToArray();
        }
        /// <summary>
        /// The P3 format shows percentages with three decimals, formatted for the current culture.
        /// </summary>
        public string[] Probabilities()
        {
            return GetOdds().Select(odds => string.Format("{0} ({1}): first {2:P3}, any card {3:P3}",
                odds.Card.Id, odds.Card.Attribute, odds.FirstSlot, odds.InOffer)).ToArray();
        }
    }
    public sealed class RunState
    {
        /// <summary>
        /// Counts per card ID. Commit increments the count for every card taken, but Modifier reads
        /// counts only for permanent cards.
        /// </summary>
        private readonly Dictionary<string,int> stacks=new Dictionary<string,int>();
        public Card Active { get; private set; }
        public Card Selected { get; private set; }
        public bool Committed { get; private set; }
        /// <summary>
        /// Clears the per-stage choice but keeps the stack counts; Reset clears both.
        /// </summary>
        public void BeginStage() { Active=null; Selected=null; Committed=false; }
        public void Reset() { BeginStage(); stacks.Clear(); }
        public int Count(string id) { int count; return stacks.TryGetValue(id,out count)?count:0; }
        public Dictionary<string,int> Snapshot() { return new Dictionary<string,int>(stacks); }
        public void Restore(IEnumerable<KeyValuePair<string,int>> saved,IEnumerable<Card> definitions)
        {
            Reset();
            var ids=new HashSet<string>(definitions.Select(card=>card.Id),StringComparer.Ordinal);
            // Only positive counts for IDs present in definitions are restored; anything else is
            // dropped.
            foreach(var entry in saved) if(entry.Value>0&&ids.Contains(entry.Key)) stacks[entry.Key]=entry.Value;
        }
        /// <summary>
        /// Succeeds once per stage, until BeginStage or Reset. The checked increment throws
        /// OverflowException rather than wrapping. A non-permanent card becomes Active, so its
        /// Amount applies through Modifier.
        /// </summary>
        public bool Commit(Card card)
        {
            if (Committed) return false;
            stacks[card.Id] = checked(Count(card.Id) + 1);
            if (!card.Permanent) Active = card;
            Selected = card;
            Committed = true;
            return true;
        }
        /// <summary>
        /// Committed stays true, so clearing the active card does not allow a second Commit in the
        /// same stage.
        /// </summary>
        internal bool ClearActive()
        {
            if (Active == null) return false;
            Active = null;
            Selected = null;
            return true;
        }
        internal bool AddPermanent(Card card)
        {
            // Rejects non-permanent cards, and refuses instead of overflowing at int.MaxValue.
            if (!card.Permanent || Count(card.Id) == int.MaxValue) return false;
            stacks[card.Id] = Count(card.Id) + 1;
            return true;
        }
        internal void ClearPermanent(IEnumerable<Card> definitions)
        {
            foreach (var card in definitions.Where(c => c.Permanent)) stacks.Remove(card.Id);
        }
        public int MaxHpModifier(IEnumerable<Card> definitions)
        { return Modifier(definitions, "maxHp"); }
        /// <summary>
        /// Adds Amount × count for each permanent card with this effect, plus the active card's
        /// Amount. With permanent maxHp +2 taken three times and an active maxHp −50, the result is
        /// 6 − 50 = −44. The total is summed as a long and clamped to the int range.
        /// </summary>
        internal int Modifier(IEnumerable<Card> definitions,string effect)
        {
            long total = 0;
            foreach (var card in definitions)
                if (card.Permanent && card.Effect == effect) total += (long)card.Amount * Count(card.Id);
            if (Active != null && Active.Effect == effect) total += Active.Amount;
            return (int)Math.Max(int.MinValue,Math.Min(int.MaxValue,total));
        }
    }
    public sealed class StageVote
    {
        private readonly HashSet<int> eligible;
        private readonly Dictionary<int,int> votes=new Dictionary<int,int>();
        public StageVote(IEnumerable<int> eligibleActors) { eligible=new HashSet<int>(eligibleActors); }
        /// <summary>
        /// Only eligible actors may vote, and only for slots 0 to 2; voting again replaces the
        /// earlier vote.
        /// </summary>
        public bool Cast(int actor,int card) { if(!eligible.Contains(actor)||card<0||card>=3)return false; votes[actor]=card; return true; }
        /// <summary>
        /// Votes from actors not in connected stay stored but are not counted.
        /// </summary>
        public int[] Totals(IEnumerable<int> connected) { var live=new HashSet<int>(connected); var totals=new int[3]; foreach(var vote in votes) if(live.Contains(vote.Key)) totals[vote.Value]++; return totals; }
        /// <summary>
        /// Returns every slot sharing the top total. If the host has a recorded vote on one of the
        /// leading slots, only that slot is returned: totals [2,2,0] with the host on slot 1 give
        /// [1]. With no votes, all three slots tie.
        /// </summary>
        public int[] Leaders(int host,IEnumerable<int> connected) { var totals=Totals(connected); var leaders=Enumerable.Range(0,3).Where(i=>totals[i]==totals.Max()).ToArray(); return votes.TryGetValue(host,out int hostCard)&&leaders.Contains(hostCard)?new[]{hostCard}:leaders; }
        public int EligibleCount { get { return eligible.Count; } }
    }
    public sealed class StageSnapshot
    {
        public int Serial;
        public int Revision;
        public int Stage;
        public string Round;
        public float SecondsRemaining;
        public Card[] Cards;
        public Card[] PermanentCards;
        public int[] Totals;
        public int[] Tied;
        public int[] HealActors;
        public int Eligible;
        public int MaxHpModifier;
        public int MaxStaminaModifier;
        public int MoveSpeedModifier;
        public int HealScaleModifier;
        public int EnemyAttackModifier;
        public int TreasureMassModifier;
        public int EnemyAudioModifier;
        public Dictionary<string,int> Stacks;
        public Card Selected;
        public string Enemy;
        /// <summary>
        /// Accepts only a positive sender ID that matches both the current and the observed host.
        /// </summary>
        public static bool FromHost(int sender,int currentHost,int observedHost)
        { return sender>0 && sender==currentHost && currentHost==observedHost; }
        /// <summary>
        /// Snapshots without a positive serial, a positive revision and a round are never newer. A
        /// higher serial always wins, while a higher revision counts only within the same serial
        /// and round.
        /// </summary>
        public bool IsNewerThan(StageSnapshot previous)
        {
            if (Serial<1 || Revision<1 || string.IsNullOrEmpty(Round)) return false;
            return previous==null || Serial>previous.Serial ||
                (Serial==previous.Serial && Round==previous.Round && Revision>previous.Revision);
        }
    }
}
