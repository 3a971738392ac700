/*
 * Tests the event rules without the game: settings validation in Catalog, three-card draws and
 * their odds, per-stage commits in RunState, StageVote tallies, StageSnapshot ordering and
 * EventSettings.Read. Each test builds its own inputs from the Make and Settings helpers, so no
 * state passes between tests. Catalog takes a seeded Random, which keeps the draw checks
 * repeatable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrira.Events;
using Newtonsoft.Json;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// Effect defaults to enemyHp for debuffs and heal for anything else. Danger and DeckCount are
    /// fixed at 1, so weight alone separates the cards in these tests.
    /// </summary>
    static Card Make(string id, string attribute, double weight, string effect = null, int amount = 10, bool permanent = false)
        => new Card { Id = id, Ja = id, En = id, Attribute = attribute, Effect = effect ?? (attribute == "debuff" ? "enemyHp" : "heal"), Amount = amount, Permanent = permanent, Danger = 1, DeckCount = 1, WeightPerCard = weight };

    /// <summary>
    /// BuffPercent is always set to the complement, so the percent pair is valid unless a fault
    /// changes one side.
    /// </summary>
    static EventSettings Settings(double debuffPercent, params Card[] cards)
        => new EventSettings { DebuffPercent = debuffPercent, BuffPercent = 100 - debuffPercent, Events = cards };

    /// <summary>
    /// Two debuffs and two buffs at an even split; b's weight of 3 against a's 1 gives the uneven
    /// debuff odds checked below.
    /// </summary>
    static EventSettings Valid() => Settings(50, Make("a", "debuff", 1), Make("b", "debuff", 3), Make("c", "buff", 1), Make("d", "buff", 1));

    [Fact]
    public void CatalogRefusesInvalidSettings()
    {
        // Each entry breaks one rule. These include percents that do not sum to 100 or are out of
        // range, blank or duplicate ids, a capitalised attribute, out-of-range amounts for an
        // effect, and both debuff weights zero. The last entry makes the two debuff weights sum
        // past double's range.
        var faults = new List<Action<EventSettings>>
        {
            s => s.BuffPercent = 45,
            s => { s.DebuffPercent = 101; s.BuffPercent = -1; },
            s => s.DebuffPercent = double.NaN,
            s => s.Events[0] = null,
            s => s.Events[0].Id = " ",
            s => s.Events[0].Ja = "",
            s => s.Events[0].DeckCount = -1,
            s => s.Events[0].WeightPerCard = -1,
            s => s.Events[0].WeightPerCard = double.PositiveInfinity,
            s => s.Events[0].Danger = 6,
            s => s.Events[0].Attribute = "Debuff",
            s => s.Events[0] = Make("a", "debuff", 1, "apex", 0, permanent: true),
            s => s.Events[0] = Make("a", "debuff", 1, "moveSpeed", -91),
            s => s.Events[0] = Make("a", "debuff", 1, "mapJam", 2),
            s => s.Events[0] = Make("a", "debuff", 1, "hunterAim", 76),
            s => s.Events[0] = Make("a", "debuff", 1, "extraSlots", 4),
            s => s.Events[2] = Make("c", "buff", 1, "heal", 0),
            s => s.Events[2] = Make("c", "buff", 1, "maxHp", 3, permanent: true),
            s => s.Events[2] = Make("c", "buff", 1, "enemyHp", -3, permanent: true),
            s => s.Events[2] = Make("c", "buff", 1, "apex", 0),
            s => s.Events[1].Id = "a",
            s => s.Events[0].DeckCount = s.Events[1].DeckCount = 0,
            s => s.Events[0].WeightPerCard = s.Events[1].WeightPerCard = 1e308,
        };
        foreach (var fault in faults)
        {
            // A fresh copy per fault, so one fault's change never masks or adds to the next.
            var settings = Valid();
            fault(settings);
            Assert.Throws<FormatException>(() => new Catalog(settings, new Random(1)));
        }
        // A card with DeckCount zero is still accepted, but it is left out of GetOdds, which then
        // lists three entries.
        var zeroWeight = Valid();
        zeroWeight.Events[3].DeckCount = 0;
        Assert.Equal(3, new Catalog(zeroWeight, new Random(1)).GetOdds().Length);
    }

    [Fact]
    public void DrawOffersThreeDistinctCardsAndFallsBackWhenAnAttributeRunsOut()
    {
        var catalog = new Catalog(Valid(), new Random(7));
        // Over 200 seeded draws, every offer holds three different cards.
        for (var i = 0; i < 200; i++)
            Assert.Equal(3, catalog.Draw().Distinct().Count());
        // The debuff chance is 100% but there are only two debuffs, so the third slot must come
        // from the buffs.
        var onlyDebuffs = new Catalog(Settings(100, Make("a", "debuff", 1), Make("b", "debuff", 1), Make("c", "buff", 1), Make("d", "buff", 5)), new Random(3));
        for (var i = 0; i < 50; i++)
        {
            var offer = onlyDebuffs.Draw();
            // Ids are sorted before comparing, since the order of a and b within the offer is not
            // fixed.
            Assert.Equal(new[] { "a", "b" }, offer.Take(2).Select(c => c.Id).OrderBy(id => id));
            Assert.Equal("buff", offer[2].Attribute);
        }
    }

    [Fact]
    public void OddsGiveFirstSlotAndInOfferChances()
    {
        // First slot = attribute percent × share of weight: a = 0.5 × 1/4 = 0.125, b = 0.5 × 3/4 =
        // 0.375, and c and d = 0.5 × 1/2 = 0.25 each.
        var odds = new Catalog(Valid(), new Random(1)).GetOdds().ToDictionary(o => o.Card.Id);
        // The InOffer values sum to 3.0, one for each card in the offer.
        var expected = new Dictionary<string, (double, double)> { ["a"] = (0.125, 0.625), ["b"] = (0.375, 0.875), ["c"] = (0.25, 0.75), ["d"] = (0.25, 0.75) };
        foreach (var pair in expected)
        {
            Assert.Equal(pair.Value.Item1, odds[pair.Key].FirstSlot, 9);
            Assert.Equal(pair.Value.Item2, odds[pair.Key].InOffer, 9);
        }
    }

    [Fact]
    public void RunStateCommitsOncePerStageAndSumsModifiers()
    {
        var stack = Make("hp", "buff", 1, "maxHp", 2, permanent: true);
        var single = Make("boost", "buff", 1, "maxHp", 5);
        var definitions = new[] { stack, single };
        var run = new RunState();
        // The first commit in a stage succeeds; a second commit in the same stage returns false.
        Assert.True(run.Commit(stack));
        Assert.False(run.Commit(single));
        // Active stays null because the committed card is permanent and the single-stage card was
        // refused.
        Assert.Null(run.Active);
        run.BeginStage();
        Assert.True(run.Commit(stack));
        run.BeginStage();
        Assert.True(run.Commit(single));
        Assert.Same(single, run.Active);
        // Two permanent stacks of 2 plus the active single of 5 give 9.
        Assert.Equal(2 * 2 + 5, run.MaxHpModifier(definitions));
        run.BeginStage();
        // BeginStage ends the single-stage card, leaving only the permanent 2 × 2.
        Assert.Equal(4, run.MaxHpModifier(definitions));

        // The restored entries cover an unknown id and a zero count. The snapshot below keeps only
        // hp, and the hp total stays at int.MaxValue instead of overflowing to 2 × int.MaxValue.
        run.Restore(new Dictionary<string, int> { ["hp"] = int.MaxValue, ["gone"] = 3, ["boost"] = 0 }, definitions);
        Assert.Equal(int.MaxValue, run.MaxHpModifier(definitions));
        Assert.Equal(new Dictionary<string, int> { ["hp"] = int.MaxValue }, run.Snapshot());
        // One more stack past int.MaxValue throws instead of wrapping.
        Assert.Throws<OverflowException>(() => run.Commit(stack));
    }

    [Fact]
    public void StageVoteCountsConnectedVotesAndHostBreaksOnlyItsOwnTie()
    {
        var all = new[] { 1, 2, 3, 4, 5 };
        // Only voters 1 to 5 are counted. The rejected option 3 in the cast below implies options
        // 0 to 2.
        var vote = new StageVote(all);
        Assert.False(vote.Cast(9, 0));
        Assert.False(vote.Cast(2, 3));
        // Voter 2 votes twice; only the later vote, option 1, counts.
        vote.Cast(2, 0);
        vote.Cast(2, 1);
        vote.Cast(3, 1);
        vote.Cast(4, 2);
        vote.Cast(5, 2);
        vote.Cast(1, 0);
        // Option 0 has voter 1, option 1 has voters 2 and 3, and option 2 has voters 4 and 5.
        Assert.Equal(new[] { 1, 2, 2 }, vote.Totals(all));
        // Voter 5 is absent from the connected list, so option 2 drops to 1.
        Assert.Equal(new[] { 1, 2, 1 }, vote.Totals(new[] { 1, 2, 3, 4 }));
        // Options 1 and 2 tie at 2. Host 1 voted for option 0, so it does not break the tie.
        Assert.Equal(new[] { 1, 2 }, vote.Leaders(1, all));
        vote.Cast(1, 2);
        // Host 1 now backs option 2. Options 1 and 2 tie at 2 among voters 1 to 4, and the host's
        // choice settles the tie.
        Assert.Equal(new[] { 2 }, vote.Leaders(1, new[] { 1, 2, 3, 4 }));
    }

    [Fact]
    public void SnapshotsAreNewerOnlyBySerialOrSameRoundRevision()
    {
        StageSnapshot Snap(int serial, int revision, string round) => new StageSnapshot { Serial = serial, Revision = revision, Round = round };
        var held = Snap(2, 5, "r");
        // Against no held snapshot, a positive serial and a non-empty round are needed.
        Assert.True(Snap(1, 1, "r").IsNewerThan(null));
        Assert.False(Snap(0, 1, "r").IsNewerThan(null));
        Assert.False(Snap(1, 1, "").IsNewerThan(null));
        // A higher serial wins whatever the round.
        Assert.True(Snap(3, 1, "x").IsNewerThan(held));
        Assert.True(Snap(2, 6, "r").IsNewerThan(held));
        Assert.False(Snap(2, 5, "r").IsNewerThan(held));
        // At the same serial, a higher revision counts only within the same round.
        Assert.False(Snap(2, 9, "x").IsNewerThan(held));
        Assert.False(Snap(1, 9, "r").IsNewerThan(held));
        // These cases expect true only when all three arguments are equal and nonzero.
        Assert.True(StageSnapshot.FromHost(4, 4, 4));
        Assert.False(StageSnapshot.FromHost(4, 4, 5));
        Assert.False(StageSnapshot.FromHost(3, 4, 4));
        Assert.False(StageSnapshot.FromHost(0, 0, 0));
    }

    [Fact]
    public void ReadTakesCurrentFormatAndMergesLegacyArrays()
    {
        var defaults = JsonConvert.SerializeObject(Valid());
        // An object in the current format is taken as it stands, even with no events.
        var current = EventSettings.Read("{\"DebuffPercent\":70,\"BuffPercent\":30,\"Events\":[]}", defaults);
        Assert.Equal(70, current.DebuffPercent);
        Assert.Empty(current.Events);

        // A bare array is merged by Id into the defaults, and unknown ids are appended.
        var legacy = EventSettings.Read("[{\"Id\":\"a\",\"DeckCount\":4,\"WeightPerCard\":2.5,\"Danger\":5,\"Amount\":99,\"Attribute\":\"buff\"},{\"Id\":\"new\",\"Ja\":\"n\",\"Effect\":\"maxHp\",\"Danger\":1,\"DeckCount\":1,\"WeightPerCard\":1}]", defaults);
        Assert.Equal(new[] { "a", "b", "c", "d", "new" }, legacy.Events.Select(c => c.Id));
        var kept = legacy.Events[0];
        // From the old entry only DeckCount and WeightPerCard carry over; Danger, Amount and
        // Attribute stay at their defaults.
        Assert.Equal((4, 2.5, 1, 10, "debuff"), (kept.DeckCount, kept.WeightPerCard, kept.Danger, kept.Amount, kept.Attribute));
        var added = legacy.Events[4];
        // The appended entry with no attribute becomes a buff with amount 2.
        Assert.Equal(("buff", 2), (added.Attribute, added.Amount));
        // The merged result must still pass Catalog's validation.
        new Catalog(legacy, new Random(1));

        Assert.Throws<FormatException>(() => EventSettings.Read("[{\"Id\":\"\"}]", defaults));
        Assert.Throws<FormatException>(() => EventSettings.Read("[{\"Id\":\"a\"},{\"Id\":\"a\"}]", defaults));
        // Ids are case-sensitive, so z and Z add two entries beyond the four defaults.
        Assert.Equal(2, EventSettings.Read("[{\"Id\":\"z\"},{\"Id\":\"Z\"}]", defaults).Events.Length - 4);
    }
}
