/*
 * Drives the vote protocol by hand through the Photon stubs. Event 171 carries a JSON
 * StageSnapshot from the master to the others, and event 172 carries a vote of tag, round and card
 * index to the master. Join adds players whose custom properties carry the protocol tag. Deliver
 * feeds events in as if received, and Published reads the last snapshot sent. Tests check the
 * host's counting, tie breaking, protocol gating, a client's handling of snapshots and the
 * suspension after host migration.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Ixrira.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using Stubs;
using UnityEngine;
using Xunit;
using static GameHost;

public class MultiplayerTests
{
    /// <summary>
    /// Every payload starts with this tag, and every player needs it as a custom property for
    /// voting to run.
    /// </summary>
    const string Tag = "ixrira.events.v8";

    static Player Join(int actor, bool tagged = true)
    {
        var player = new Player(actor);
        if (tagged)
            player.CustomProperties[Tag] = true;
        PhotonNetwork.CurrentRoom.Players.Add(player);
        return player;
    }

    const string English = "[UI]\nEnglish = true\n";

    static void HostRoom()
    {
        Load(English);
        SemiFunc.MenuActionHostGame("");
        PhotonNetwork.CreateRoom("room");
    }

    static void Deliver(byte code, int sender, params object[] data)
        => PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, Sender = sender, CustomData = data });

    static StageSnapshot Published()
    {
        // The host sends snapshots to the others only, and the first payload item is the tag.
        var sent = PhotonNetwork.SentEvents.Last(e => e.Code == 171);
        Assert.Equal(ReceiverGroup.Others, sent.Receivers);
        var data = (object[])sent.Content;
        Assert.Equal(Tag, data[0]);
        return JsonConvert.DeserializeObject<StageSnapshot>((string)data[1]);
    }

    static void Level()
    {
        RunManager.instance.ChangeLevel(LevelKind.Level);
        Host.Step();
    }

    [Fact]
    public void HostPublishesTheOfferCountsVotesAndCommitsTheLeader()
    {
        HostRoom();
        Join(2);
        var third = Join(3);
        Host.Step();
        Assert.Equal(true, PhotonNetwork.LocalPlayer.CustomProperties[Tag]);
        Level();
        var offer = Published();
        Assert.Equal((3, 3, 25f), (offer.Cards.Length, offer.Eligible, offer.SecondsRemaining));
        // Actor 2's vote counts. Actor 9 is not in the room and actor 3 names a stale round, so
        // both are ignored, which gives totals of 0, 1, 0.
        Deliver(172, 2, Tag, offer.Round, 1);
        Deliver(172, 9, Tag, offer.Round, 2);
        Deliver(172, 3, Tag, "old round", 2);
        Assert.Equal(new[] { 0, 1, 0 }, Published().Totals);
        Host.Step();
        Assert.Contains("Event vote   1/3", Host.Screen);
        // The third player turns inactive before the 25 seconds run out. Card 1 wins on the one
        // vote, and only actors 1 and 2 are listed for healing.
        third.IsInactive = true;
        Host.Run(25f);
        var result = Published();
        Assert.Equal(offer.Cards[1].Id, result.Selected.Id);
        Assert.Equal(new[] { 1, 2 }, result.HealActors);
        Finish();
        Assert.True(SemiFunc.LevelGenDone());
    }

    [Fact]
    public void HostPicksAmongTiedCardsWithinEightSecondsElseTheFirstLeads()
    {
        HostRoom();
        Join(2);
        Join(3);
        foreach (var pick in new[] { true, false })
        {
            Level();
            var offer = Published();
            // Actor 2 votes for card 2 and actor 3 for card 1, so the tie covers indexes 1 and 2.
            Deliver(172, 2, Tag, offer.Round, 2);
            Deliver(172, 3, Tag, offer.Round, 1);
            Host.Run(25f);
            Assert.Equal(new[] { 1, 2 }, Published().Tied);
            Assert.StartsWith("Host decides the tie", Host.Screen);
            if (pick)
            {
                // Key 1 names a card outside the tie and leaves the selection empty, while key 3
                // picks index 2.
                Host.Press(KeyCode.Alpha1);
                Host.Step();
                Assert.Null(Published().Selected);
                Host.Press(KeyCode.Alpha3);
                Host.Step();
            }
            else
                Host.Run(8f);
            Host.Step();
            Assert.Equal(offer.Cards[pick ? 2 : 1].Id, Published().Selected.Id);
        }
    }

    [Fact]
    public void VoteIsSkippedOrWithdrawnForAPlayerWithoutTheProtocol()
    {
        HostRoom();
        var stranger = Join(2, tagged: false);
        Level();
        Host.Run(3.5f);
        Assert.Contains("Skipped multiplayer events: every active player must have the same protocol.", Log.ToString());
        // An untagged active player blocks the vote: nothing is sent, and the level still finishes
        // generating.
        Assert.Empty(PhotonNetwork.SentEvents);
        Finish();
        Assert.True(SemiFunc.LevelGenDone());

        stranger.CustomProperties[Tag] = true;
        Level();
        Assert.NotNull(Published().Cards);
        // A player without the tag who joins mid-vote withdraws the offer, leaving no selection
        // and zero seconds.
        Join(3, tagged: false);
        Host.Run(26f);
        var withdrawn = Published();
        Assert.Null(withdrawn.Selected);
        Assert.Equal(0f, withdrawn.SecondsRemaining);
        Assert.DoesNotContain("Selected:", Log.ToString());
    }

    [Fact]
    public void ClientShowsTheHostOfferSendsItsVoteAndAppliesTheSelection()
    {
        Load(Developer + English);
        // Game mode 1 with actor 2 as master makes the local player a client.
        GameManager.instance.gameMode = 1;
        PhotonNetwork.CreateRoom("room");
        var host = Join(2);
        PhotonNetwork.SetMasterClient(host);
        Level();
        Finish();
        var cards = JObject.Parse(Packaged)["Events"].ToObject<Card[]>();
        var maxHp = cards.First(card => card.Id == "maxHp");
        var heal = cards.First(card => card.Id == "heal");
        var snapshot = new StageSnapshot { Serial = 1, Revision = 1, Stage = 0, Round = "r1", SecondsRemaining = 20f, Cards = new[] { maxHp, heal, cards[6] }, PermanentCards = new Card[0], Stacks = new Dictionary<string, int>(), Totals = new[] { 0, 1, 0 }, Eligible = 2 };
        void Send(int sender) => Deliver(171, sender, Tag, JsonConvert.SerializeObject(snapshot));
        Send(2);
        Host.Step();
        Assert.StartsWith("Event vote   1/2", Host.Screen);
        Host.Click("Vote [2]   1 votes");
        Host.Step();
        var vote = PhotonNetwork.SentEvents.Last();
        Assert.Equal(((byte)172, ReceiverGroup.MasterClient), (vote.Code, vote.Receivers));
        // The vote goes only to the master and carries the tag, the round and the clicked index 1.
        Assert.Equal(new object[] { Tag, "r1", 1 }, (object[])vote.Content);

        Health.health = 50;
        snapshot.Revision = 2;
        snapshot.Selected = heal;
        snapshot.MaxHpModifier = 6;
        snapshot.PermanentCards = new[] { maxHp };
        snapshot.Stacks = new Dictionary<string, int> { ["maxHp"] = 3 };
        snapshot.HealActors = new[] { 1 };
        Send(2);
        Host.Step();
        Host.Step();
        // A modifier of 6 gives 106 on the native 100, and actor 1 is in HealActors, so health
        // goes from 50 to 75.
        Assert.Equal((106, 75), (Health.maxHealth, Health.health));
        Assert.DoesNotContain("Event vote", Host.Screen);

        snapshot.MaxHpModifier = 50;
        // A snapshot from actor 3, who is not master, is ignored, and so is one with an older
        // revision. The earlier values stay.
        Send(3);
        snapshot.Revision = 1;
        Send(2);
        Host.Step();
        Assert.Equal((106, 75), (Health.maxHealth, Health.health));
        var log = Log.ToString();
        Assert.Contains("SYNC_CHECK {\"kind\":\"offer\",\"round\":\"r1\"", log);
        Assert.Contains("SYNC_CHECK {\"kind\":\"result\",\"round\":\"r1\",\"stage\":0,\"actor\":1,\"master\":\"client\",\"data\":{\"cards\":[\"maxHp\",\"heal\"", log);
        Assert.Contains("SYNC_CHECK {\"kind\":\"health\",\"round\":\"r1\",\"stage\":0,\"actor\":1,\"master\":\"client\",\"data\":{\"nativeMax\":100,\"eventMax\":106,\"delta\":6}}", log);
    }

    [Fact]
    public void HostMigrationSuspendsVotingAndNothingApplies()
    {
        HostRoom();
        var other = Join(2);
        Level();
        var offer = Published();
        // Once the master moves away from the local player, a later result carrying a selection
        // and a modifier must change nothing.
        PhotonNetwork.SetMasterClient(other);
        Host.Step();
        Assert.Contains("Event voting suspended after host migration. Start a new room to resume.", Log.ToString());
        offer.Revision = 5;
        offer.Stacks = new Dictionary<string, int>();
        offer.PermanentCards = new Card[0];
        offer.Selected = offer.Cards[0];
        offer.MaxHpModifier = 10;
        Deliver(171, 2, Tag, JsonConvert.SerializeObject(offer));
        Host.Run(26f);
        Finish();
        Assert.DoesNotContain("Selected:", Log.ToString());
        Assert.DoesNotContain("Host selection received", Log.ToString());
        Assert.Equal(100, Health.maxHealth);
        Assert.DoesNotContain("Event vote", Host.Screen);
    }
}
