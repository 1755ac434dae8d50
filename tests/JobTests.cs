using System;
using System.IO;
using System.Linq;
using System.Net;
using ServerModule;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using W = LocalizedText.word;

/// <summary>One short test a job, through the scripts as the example host joins them.</summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts on a fresh device and
    /// Dispose closes it afterwards.
    /// </summary>
    Device device = new Device();

    public void Dispose()
    {
        device.Dispose();
    }

    static string RoomNumber()
    {
        return Dns.GetHostEntry(Dns.GetHostName()).AddressList.Last(a => a.ToString().StartsWith("192.168.")).ToString().Split('.')[3];
    }

    [Fact]
    public void PickingALanguageRelabelsAndIsRestoredAtTheNextStart()
    {
        Assert.Equal("Comenzar", device.Text("BtnStart/Text"));

        device.Do("pick DropdownLanguage 1");

        Assert.Equal("Començar", device.Text("BtnStart/Text"));
        Assert.Equal("Textures/Logo/logo2", device.Get<Image>("Logo").sprite.name);
        Assert.Equal("2 Jugadors", CanvasManager.instance.panelLobby.transform.Find("DropdownLobbySize").GetComponent<Dropdown>().options[0].text);
        // Reopening with keepSavedChoices shows the pick was stored, not only applied to the
        // labels already on screen.
        device.Dispose();
        device = new Device(keepSavedChoices: true);
        Assert.Equal("Començar", device.Text("BtnStart/Text"));
        Assert.Equal("Catalán", device.Text("DropdownLanguage/Label"));
    }

    [Fact]
    public void StartOpensTheLobbyWithTheIntroLockedUntilReadThenTheTutorial()
    {
        device.Do("click BtnStart");

        Assert.True(CanvasManager.instance.panelLobby.enabled);
        Assert.Equal(Device.Word(W.IntroText), device.Alert());
        // btnOK refuses taps until the intro has been scrolled. Scroll position 0 is the bottom,
        // and the stub starts at 1, the top.
        Assert.StartsWith("cannot tap", device.Do("click btnOK"));
        device.Do("scroll alertDialogScroll 0", "click btnOK");
        Assert.Equal(Device.Word(W.TutorialStep1), device.Alert());
    }

    [Fact]
    public void CreatingARoomStartsTheServerAndShowsTheRoomNumberThenJoinsIt()
    {
        device.OpenLobby();
        // Size index 1 gives a room of 3, so index = size - 2. BtnPrevious from the first
        // situation wraps round to 10.
        device.Do("pick DropdownLobbySize 1", "click BtnStartServer", "click BtnPrevious", "click BtnCreate");

        Assert.True(Server.instance.serverRunning);
        Assert.Equal(3, Server.instance.roomSize);
        Assert.Equal(10, Server.instance.selectedSituation);
        Assert.StartsWith(Device.Word(W.InfoRoom) + " " + RoomNumber() + ".", device.Alert());
        device.Do("click btnOK");
        // The server works on its own, so the test waits for the join instead of asserting at
        // once.
        device.Until(() => Server.instance.connectedClients.Count == 1);
        device.Until(() => CharacterManager.instance.characterSelected > 0);
        Assert.True(CanvasManager.instance.characterCanvas.enabled);
    }

    [Fact]
    public void JoiningARoomDrawsTheCharacterDescribesItAndSendsReady()
    {
        device.CreateRoom(2);
        int character = CharacterManager.instance.characterSelected;

        device.Until(() => Host.Find("CharacterDescription") != null);
        Assert.Equal("Textures/Characters/character" + character, CharacterManager.instance.imgCharacter.sprite.name);
        Assert.Equal(LocalizedText.instance.GetTextByString("Character" + character + "Name"), device.Text("characterName"));
        Assert.Equal(Device.Word(W.TutorialStep2), device.Alert());
        device.Do("click btnOK", "click BtnClose");
        device.Until(() => Server.instance.connectedClients.Values.Single().ready);
    }

    [Fact]
    public void AnEmptyRoomNumberAndARoomThatNeverAnswersEachGiveTheirAlertThenAJoinLaysEachPlayerOutOnce()
    {
        device.OpenLobby();

        device.Do("click BtnJoin");
        Assert.Equal(Device.Word(W.ServerEmpty), device.Alert());
        device.Do("click btnOK", "type RoomNumber " + RoomNumber(), "click BtnJoin", "wait 1", "click BtnJoin", "wait 1");
        Assert.True(CanvasManager.instance.loadingImg.enabled);
        // The second try closes the socket of the first: one socket holds the player's port.
        Assert.Single(File.ReadAllLines("/proc/net/udp"), line => line.Contains(":" + NetworkManager.instance.clientPort.ToString("X4") + " "));
        // No room was created here, so the join can only time out into the disconnected alert.
        device.Until(() => device.Alert() != null);
        Assert.Equal(Device.Word(W.ServerDisconnected1) + RoomNumber() + Device.Word(W.ServerDisconnected2), device.Alert());

        // StartGame hands back the peer, and disposing it ends that peer when the block closes.
        using (device.StartGame())
        {
            Assert.Equal(2, GameManager.instance.playersCharacters.Count);
        }
    }

    [Fact]
    public void AFullRoomGivesItsAlert()
    {
        // join: false keeps the device out, so the two peers fill the room of 2 and the device's
        // own join is refused as full.
        device.CreateRoom(2, join: false);
        using (new Peer(device, "peer1"))
        using (new Peer(device, "peer2"))
        {
            device.Do("click btnOK");

            device.Until(() => device.Alert() != null);
            Assert.Equal(Device.Word(W.ServerDisconnected1) + RoomNumber() + Device.Word(W.ServerComplete), device.Alert());
        }
    }

    [Fact]
    public void WhenAllAreReadyTheGameStartsWithTheSituationAndTheSeatsOfTheRoomSize()
    {
        device.CreateRoom(2);
        using (Peer peer = new Peer(device, "peer1"))
        {
            device.Until(() => Host.Find("CharacterDescription") != null);
            device.Do("click btnOK", "click BtnClose");
            // The device is already ready after BtnClose, so the peer's ready is the last one
            // needed to start the game.
            peer.Send("CLIENT_READY,peer1,square");

            device.Until(() => GameManager.instance.situationCanvas.enabled);
            Assert.True(CanvasManager.instance.gameCanvas.enabled);
            Assert.Equal("2", GameManager.instance.situationManager.situationNumber.text);
            Assert.True(GameManager.instance.roomFor2.activeSelf);
            Assert.Equal("Textures/Characters/character" + peer.character, device.Get<Image>("roomFor2/Player1/Image").sprite.name);
            Assert.Equal("Textures/Characters/character" + CharacterManager.instance.characterSelected, device.Get<Image>("player/Image").sprite.name);
        }
    }

    [Fact]
    public void APostShowsWithTheFollowersPerSeat()
    {
        using (device.StartGame())
        {
            Transform post = GameManager.instance.post.transform;
            Assert.Equal(LocalizedText.instance.GetTextByString("Situation2Post1"), post.GetChild(3).GetComponent<TextMeshProUGUI>().text);
            Assert.Equal(LocalizedText.instance.GetTextByString("Situation2Post1User"), post.GetChild(2).GetComponent<Text>().text);
            // The own seat puts a newline before "Followers" and other seats a space. Both start
            // at 0.
            Assert.Equal("0\nFollowers", device.Text("player/Text"));
            Assert.Equal("0 Followers", device.Text("roomFor2/Player1/Text"));
        }
    }

    [Fact]
    public void TheCommentPhaseDrawsFourCommentsOneRedrawAndSendsTheCommentToTheRoom()
    {
        using (Peer peer = device.StartGame())
        {
            device.Do("click player/BtnComment");
            string[] drawn = CommentManager.instance.Comments.Select(c => c.text).ToArray();
            Assert.Equal(4, drawn.Distinct().Count());
            device.Do("click ReloadButton");
            // One redraw replaces the first comment, and the button is then disabled for the rest
            // of the phase.
            Assert.NotEqual(drawn[0], CommentManager.instance.Comments[0].text);
            Assert.False(CommentManager.instance.ReloadButton.interactable);

            string chosen = CommentManager.instance.Comments[0].text;
            device.Comment(0);

            string[] turn = peer.Expect("CHANGE_TURN");
            // Field 2 of CHANGE_TURN is the character whose turn comes next, here the peer after
            // the device has commented.
            Assert.Equal(peer.character.ToString(), turn[2]);
            // Field 4 carries the comment's key, not its shown text.
            Assert.Equal(chosen, LocalizedText.instance.GetTextByString(turn[4]));
            Assert.False(device.Get<Button>("player/BtnComment").interactable);
        }
    }

    [Fact]
    public void TheActionPhaseShowsAComment_ScoresTheReactionAndAfterTwoEachTheNextPostComes()
    {
        using (Peer peer = device.StartGame())
        {
            int mine = CharacterManager.instance.characterSelected;
            device.BothComment(peer);
            device.React(0);
            Assert.Equal(LocalizedText.instance.GetTextByString("CommentA1"), GameManager.instance.post.transform.GetChild(4).GetChild(0).GetComponent<TextMeshProUGUI>().text);
            peer.Send("EMIT_ACTION,peer1," + mine + ",1,0,0");
            device.MyTurn("BtnAction");
            device.React(3);
            peer.Send("EMIT_ACTION,peer1," + mine + ",0,0,0");
            peer.Send("CLIENT_READY,peer1,square");

            // Field 3 of SHOW_POST is the post number: 2 once the first post is over.
            Assert.Equal("2", peer.Expect("SHOW_POST")[3]);
            device.Until(() => device.Text("player/Text") == "10\nFollowers");
            Assert.Equal("15 Followers", device.Text("roomFor2/Player1/Text"));
        }
    }

    [Fact]
    public void ASpecialCardReachesTheRoomChangesTheScoreAndIsShown()
    {
        using (Peer peer = device.StartGame())
        {
            device.BothComment(peer);
            // Overwriting the last entry of gameInfo sets this player's special card to 6.
            GameManager.instance.gameInfo[GameManager.instance.gameInfo.Length - 1] = "6";
            device.Do("click roomFor2/Player1", "click player/BtnAction", "click BtnSpecials");
            Assert.Equal(Device.Word(W.Special6), device.Text("Special/Text"));
            device.Do("click Special", "click Special/Button");

            Assert.Equal("6", peer.Expect("SPECIALCARD")[2]);
            Assert.Equal(-20, Server.instance.connectedClients["peer1"].specialsFollowers[0]);
            device.Until(() => GameManager.instance.post.transform.GetChild(5).gameObject.activeSelf);
            Assert.Equal("Textures/Specials/special_6_icon", GameManager.instance.post.transform.GetChild(5).GetComponent<Image>().sprite.name);
        }
    }

    [Fact]
    public void TheLastPostEndsTheGameWithTheFinalFollowersAndTheWinnersHighlighted()
    {
        using (Peer peer = device.StartGame())
        {
            int mine = CharacterManager.instance.characterSelected;
            // Situation 2 ends after three posts, so the third round brings END_GAME.
            for (int post = 1; post <= 3; post++)
            {
                device.MyTurn("BtnComment");
                device.BothComment(peer);
                device.React(0);
                peer.Send("EMIT_ACTION,peer1," + mine + ",0,0,0");
                device.MyTurn("BtnAction");
                device.React(3);
                peer.Send("EMIT_ACTION,peer1," + mine + ",0,0,0");
                peer.Send("CLIENT_READY,peer1,square");
            }

            // Field 3 of END_GAME lists the followers per seat, each one followed by '|'.
            Assert.Equal("75|5|", peer.Expect("END_GAME")[3]);
            device.Until(() => GameManager.instance.GameOverCanvas.activeSelf);
            Assert.Equal("75\nFollowers", device.Text("player/Text"));
            Assert.Equal("5 Followers", device.Text("roomFor2/Player1/Text"));
            Assert.True(device.Get<Image>("player/Radiance").enabled);
            Assert.False(device.Get<Image>("roomFor2/Player1/Radiance").enabled);
        }
    }

    [Fact]
    public void TheDisconnectionCardEndsTheGameForAll()
    {
        using (Peer peer = device.StartGame())
        {
            device.Do("click btnDisconnect");
            Assert.Equal(Device.Word(W.ConfirmEndGame), device.Alert());
            device.Do("click btnAccept");

            Assert.Equal("1", peer.Expect("END_GAME")[2]);
            device.Until(() => GameManager.instance.GameOverCanvas.activeSelf);
        }
    }

    [Fact]
    public void APlayerWhoLeavesIsGreyedForTheOthersAndTheTurnPasses()
    {
        using (Peer peer = device.StartGame())
        {
            device.Comment(0);
            peer.Send("disconnect,peer1,false");

            // A player who leaves is greyed to half alpha.
            device.Until(() => device.Get<Image>("roomFor2/Player1/Image").color.a == 0.5f);
            device.MyTurn("BtnComment");
        }
    }

    [Fact]
    public void TheTurnTimerPutsOutThePlayerWhoseTimeRunsOut()
    {
        using (Peer peer = device.StartGame())
        {
            device.Comment(0);

            peer.Expect("CHANGE_TURN");
            Assert.Equal("SERVER_DISCONNECT_USER", peer.Expect("SERVER_DISCONNECT_USER")[0]);
            // Time.time past 60 shows the cut came from the turn timer, since the peer never
            // answered.
            Assert.True(Time.time > 60);
        }
    }

    [Fact]
    public void TheSituationCharacterAndSpecialCardDescriptionsOpenInTheGame()
    {
        using (Peer peer = device.StartGame())
        {
            device.Do("click BtnSituation");
            Assert.Equal(LocalizedText.instance.GetTextByString("SituationDescription2"), device.Alert());
            device.Do("scroll alertDialogScroll 0", "click btnOK", "click player/Image");
            Assert.Equal(LocalizedText.instance.GetTextByString("Character" + CharacterManager.instance.characterSelected + "Name"), device.Text("characterName"));
            device.Do("click BtnClose");

            device.BothComment(peer);
            device.Do("click player/BtnAction", "click BtnSpecials", "click Special/BtnInfo");
            Assert.Equal(LocalizedText.instance.GetTextByString("Special" + GameManager.instance.gameInfo.Last() + "Description"), device.Alert());
        }
    }

    [Fact]
    public void TheCameraKeepsA16By9Viewport()
    {
        device.Do("screen 800 600");
        // 800x600 is 4:3, so height = (4/3)/(16/9) = 0.75 and y = (1 - 0.75)/2 = 0.125.
        Assert.Equal(0.75f, Camera.main.rect.height, 3);
        Assert.Equal(0.125f, Camera.main.rect.y, 3);

        device.Do("screen 2520 1080");
        // 2520x1080 is 21:9, so width = (16/9)/(2520/1080) = 0.762 and x = (1 - 0.762)/2 = 0.119.
        Assert.Equal(0.762f, Camera.main.rect.width, 3);
        Assert.Equal(0.119f, Camera.main.rect.x, 3);
    }
}
