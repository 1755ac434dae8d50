using System;
using System.Collections.Generic;
using System.Linq;
using ServerModule;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests : IDisposable
{
    Device device = new Device();
    List<Peer> peers = new List<Peer>();

    public void Dispose()
    {
        // Peers close before the device that hosts their room.
        peers.ForEach(p => p.Dispose());
        device.Dispose();
    }

    /// <summary>A room of that size on situation 2, with only peers in it, at its first post.</summary>
    void PeersAtFirstPost(int players)
    {
        device.CreateRoom(players, join: false);
        for (int i = 0; i < players; i++) peers.Add(new Peer(device, "p" + i));
        // The first round of ready starts the game and the second brings the first post, so the
        // order matters.
        peers.ForEach(p => p.Send("CLIENT_READY," + p.id + ",square"));
        peers.ForEach(p => p.Expect("START_GAME"));
        peers.ForEach(p => p.Send("CLIENT_READY," + p.id + ",square"));
        peers.ForEach(p => p.Expect("SHOW_POST"));
    }

    [Fact]
    public void ACommentScoresTenALikeLessTenADislikeAndKeepsItsScoreOnceReportedTwice()
    {
        Client client = new Client();
        client.reactionsComment[0].AddRange(new[] { 0, 0, 3, 1 });
        client.reactionsComment[1].Add(0);
        client.reportComment[1].AddRange(new[] { 4, 4 });
        // Comment 1 is reported twice, so its preset -10 stays despite its like.
        client.followers[1] = -10;

        client.calculateFollowers(new List<Client> { client });

        Assert.Equal(10, client.followers[0]);
        Assert.Equal(-10, client.followers[1]);
    }

    [Fact]
    public void TheRoundAddsSharesReportsASpecialCardOnceAndTheMostFollowersBonus()
    {
        PeersAtFirstPost(3);
        Peer p0 = peers[0], p1 = peers[1], p2 = peers[2];
        foreach (Peer p in peers) p.Send("EMIT_COMMENT," + p.id + ",square,CommentA1");
        // The special card is played on the player's own character before anyone reacts.
        p0.Send("EMIT_SPECIALCARD,p0," + p0.character + ",2");
        p0.Expect("SPECIALCARD");
        p0.Send("EMIT_ACTION,p0," + p1.character + ",0,0,0");
        p1.Send("EMIT_ACTION,p1," + p0.character + ",0,0,0");
        p2.Send("EMIT_ACTION,p2," + p0.character + ",1,0,0");
        p0.Send("EMIT_ACTION,p0," + p2.character + ",3,0,0");
        p1.Send("EMIT_ACTION,p1," + p2.character + ",2,0,1");
        p2.Send("EMIT_ACTION,p2," + p1.character + ",0,0,0");
        peers.ForEach(p => p.Send("CLIENT_READY," + p.id + ",square"));

        // p0: 20 (TOPIC) + 5 (most) + 10 (own); p1: 5 (report) + 20 (own); p2: 10 (share of p0) - 10 (own)
        Assert.Equal("35|25|0|", p0.Expect("SHOW_POST")[4]);
    }

    [Fact]
    public void AfterATurnWithTwoReactionsTheNextPostStartsWithSeatZero()
    {
        PeersAtFirstPost(2);
        Peer p0 = peers[0], p1 = peers[1];
        foreach (Peer p in peers) p.Send("EMIT_COMMENT," + p.id + ",square,CommentA1");
        p0.Send("EMIT_ACTION,p0," + p1.character + ",0,0,0");
        p1.Send("EMIT_ACTION,p1," + p0.character + ",0,1,0");
        p1.Send("EMIT_ACTION,p1," + p0.character + ",0,0,0");
        p0.Send("EMIT_ACTION,p0," + p1.character + ",0,0,0");
        peers.ForEach(p => p.Send("CLIENT_READY," + p.id + ",square"));
        p0.Expect("SHOW_POST");

        p0.Send("EMIT_COMMENT,p0,square,CommentA2");

        // Three comments in all, two of them from p0, show that seat zero opened the second post.
        device.Until(() => Server.instance.connectedClients.Values.Sum(c => c.comments.Count) == 3);
        Assert.Equal(2, Server.instance.connectedClients["p0"].comments.Count);
    }

    [Fact]
    public void CharactersAreDrawnFromTheSituationsLists()
    {
        device.CreateRoom(2, join: false);
        for (int i = 0; i < 2; i++) peers.Add(new Peer(device, "p" + i));
        Assert.All(peers, p => Assert.Contains(p.character, new[] { 1, 4, 5, 7 }));
        // Peers are cleared once closed so that the final Dispose does not close them again.
        Dispose();
        peers.Clear();
        device = new Device();

        device.CreateRoom(8, join: false);
        for (int i = 0; i < 8; i++) peers.Add(new Peer(device, "p" + i));

        // With 8 players all eight characters are drawn, each only once.
        Assert.Equal(Enumerable.Range(1, 8), peers.Select(p => p.character).OrderBy(c => c));
    }

    [Fact]
    public void TheTurnSkipsPlayersWhoLeft()
    {
        PeersAtFirstPost(3);
        peers[1].Send("disconnect,p1,false");
        peers[0].Expect("USER_DISCONNECTED");
        peers[0].Forget();

        peers[0].Send("EMIT_COMMENT,p0,square,CommentA1");

        // p1 has left, so the turn after p0 goes to p2.
        Assert.Equal(peers[2].character.ToString(), peers[0].Expect("CHANGE_TURN")[2]);
    }

    [Fact]
    public void TheSituationNumberWrapsFromTenToOneAndBack()
    {
        device.OpenLobby();
        device.Do("click BtnStartServer", "click BtnPrevious");
        Assert.Equal("10", device.Text("SituationCanvas/situationNumber"));
        Assert.Equal(Device.Word(LocalizedText.word.Situation10), device.Text("SituationCanvas/situationName"));

        device.Do("click BtnNext");
        Assert.Equal("1", device.Text("SituationCanvas/situationNumber"));
    }

    [Fact]
    public void ColourStringsAreReadAsHexWithAnOptionalAlpha()
    {
        Color colour = CanvasManager.instance.GetColorFromString("97C7EA");
        // Each pair of hex digits is divided by 255, e.g. 0x97 gives 0.593. Without a fourth pair,
        // alpha is 1.
        Assert.Equal(new Color(0x97 / 255f, 0xC7 / 255f, 0xEA / 255f, 1), colour);
        Assert.Equal(0xF0 / 255f, CanvasManager.instance.GetColorFromString("97C7EAF0").a);
        // Fewer than six digits throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => CanvasManager.instance.GetColorFromString("97C7"));
    }

    [Fact]
    public void EachSpecialCardNeedsATargetOnlyWhenItsTextActsOnAnotherPlayersComment()
    {
        GameManager.instance.playersCharacters = new List<int> { 3, 5 };
        ActionManager.instance.specialCard = 4;
        ActionManager.instance.useSpecialCard();
        Assert.Equal(Device.Word(LocalizedText.word.SelectCharacter), device.Alert());

        device.Do("click btnOK");
        ActionManager.instance.specialCard = 2;
        ActionManager.instance.useSpecialCard();
        Assert.Null(device.Alert());
        Assert.False(ActionManager.instance.specialCardObj.GetComponent<Button>().interactable);

        ActionManager.instance.specialCard = 5;
        ActionManager.instance.useSpecialCard();
        Assert.True(GameManager.instance.isSuperCenser);

        // Back in the lobby, the next game's card can be played again.
        CanvasManager.instance.OpenScreen(0);
        GameManager.instance.playersCharacters = new List<int> { 3, 5 };
        GameManager.instance.gameInfo = new[] { "SHOW_POST", "1", "2", "1", "7" };
        ActionManager.instance.printActions();
        Assert.True(ActionManager.instance.specialCardObj.GetComponent<Button>().interactable);
    }
}
