/*
 * Drives the local client's view of a turn-based match. It lays out players around the local seat
 * from gameInfo, shows the situation and posts, highlights whose turn it is, and relays comment,
 * action and special-card choices to NetworkManager. Network events call the coroutines here to
 * update the post, the follower counts and the end screen. playersCharacters holds the local
 * character at index 0, followed by the others in the same order as playersObj, so playersObj[k]
 * matches playersCharacters[k+1]. Most methods rely on that offset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GameManager : MonoBehaviour {
	public static GameManager instance;
	public Canvas situationCanvas;
	public SituationManager situationManager;
	public GameObject btnDisconnect;
    /// <summary>
    /// As read here, index 2 holds the situation, entries 4 to Length-3 hold each seat's character,
    /// and Length-2 holds the local seat number. Example: with Length 10, four seats sit in entries
    /// 4 to 7.
    /// </summary>
    public string[] gameInfo;
    int roomSize, myPlayerCharacterPos;
	public bool myTurn;
	public int myPoints;
    List<int> players;
	public List<int> playersCharacters = new List<int> {};
	public GameObject player;
	public GameObject roomFor2, roomFor3, roomFor4, roomFor5, roomFor6, roomFor7, roomFor8;
	public GameObject[] playersRoomFor2, playersRoomFor3, playersRoomFor4, playersRoomFor5, playersRoomFor6, playersRoomFor7, playersRoomFor8;
	public GameObject[] playersObj;
	public Canvas PostCanvas;
	public GameObject post;
	public GameObject CharacterCanvas;
	public CharacterManager characterManager;
	public Canvas CommentCanvas;
	public Canvas ActionCanvas;
	public GameObject GameOverCanvas;
	/// <summary>
	/// Index into playersObj of the player being viewed, where -1 means none. It is used with +1 to
	/// reach playersCharacters.
	/// </summary>
	public int playerVisualized = -1;
	/// <summary>
	/// One-shot flags that change how sendAction sends the next action. They are cleared after use.
	/// </summary>
	public bool isInfluencer, isSuperCenser;

	void Awake() {
		// Keeps the screen awake for the whole session.
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
        if(instance == null) {
            DontDestroyOnLoad(this.gameObject);
            instance = this;
        }
	}
	/// <summary>
	/// showSituation is started without waiting, so loadPlayers runs at once while the situation
	/// intro plays.
	/// </summary>
	public IEnumerator StartGame() {
		GameOverCanvas.SetActive(false);
		CanvasManager.instance.transitionImg.GetComponent<Canvas>().enabled = true;
		yield return StartCoroutine(CanvasManager.instance.FadeBackground(false));
		CanvasManager.instance.characterCanvas.enabled = false;
		CanvasManager.instance.gameCanvas.enabled = true;
		StartCoroutine(showSituation());
		loadPlayers();
	}
	void loadPlayers() {
		// The seat also gives the local character's offset in gameInfo: seat 2 reads gameInfo[6].
		myPlayerCharacterPos = int.Parse(gameInfo[gameInfo.Length-2]);
        int characterSelected = int.Parse(gameInfo[4+myPlayerCharacterPos]);
		// Only seat 0 gets the disconnect button.
		if(myPlayerCharacterPos == 0) {
			btnDisconnect.SetActive(true);
		}
		player.transform.Find("Image").GetComponent<Image>().sprite = Resources.Load<Sprite>("Textures/Characters/character" + characterSelected);
		playersCharacters.Add(characterSelected);
        // Subtracting the six non-seat entries turns Length 10 into four seats, which activates
        // roomFor4. Sizes outside 2 to 8 activate no room and leave players null.
        roomSize = gameInfo.Length - 6;
        switch(roomSize) {
            case 2 :
                roomFor2.SetActive(true);
                showPlayers(playersRoomFor2);
                break;
            case 3 :
                roomFor3.SetActive(true);
                showPlayers(playersRoomFor3);
                break;
            case 4 :
                roomFor4.SetActive(true);
                showPlayers(playersRoomFor4);
                break;
            case 5 :
                roomFor5.SetActive(true);
                showPlayers(playersRoomFor5);
                break;
            case 6 :
                roomFor6.SetActive(true);
                showPlayers(playersRoomFor6);
                break;
            case 7 :
                roomFor7.SetActive(true);
                showPlayers(playersRoomFor7);
                break;
            case 8 :
                roomFor8.SetActive(true);
                showPlayers(playersRoomFor8);
                break;
        }
	}
    /// <summary>
    /// Fills the room clockwise, starting with the seat after the local one and wrapping at the
    /// end. Example: with four seats and local seat 2, roomFor[0], [1] and [2] show seats 3, 0 and
    /// 1, and their characters are appended to playersCharacters in that order.
    /// </summary>
    void showPlayers(GameObject[] roomFor) {
        playersObj = roomFor;
        players = new List<int>();
        for(int i = 4; i < gameInfo.Length - 2; i++) {
            players.Add(int.Parse(gameInfo[i]));
        }
        int actualPos = 0;
        int seat = myPlayerCharacterPos;
        // Runs Count-1 times because the local seat is drawn separately on player.
        for(int playerPos = 0; playerPos < players.Count-1; playerPos++) {
            seat++;
            if(seat == players.Count) {
                seat = 0;
            }
            int characterSelected = players[seat];
            roomFor[actualPos].transform.Find("Image").GetComponent<Image>().sprite = Resources.Load<Sprite>("Textures/Characters/character" + characterSelected);
			playersCharacters.Add(characterSelected);
            actualPos++;
        }
    }
	/// <summary>
	/// Fades in the situation image, holds it for three seconds and fades out. It then shows the
	/// situation's description in an alert dialog and fades back in.
	/// </summary>
	public IEnumerator showSituation() {
		situationManager.currentSituation = int.Parse(gameInfo[2]);
		situationCanvas.enabled = true;
		yield return StartCoroutine(CanvasManager.instance.FadeBackground(true));
		CanvasManager.instance.transitionImg.GetComponent<Canvas>().enabled = false;
		yield return new WaitForSeconds(3f);
		CanvasManager.instance.transitionImg.GetComponent<Canvas>().enabled = true;
		yield return StartCoroutine(CanvasManager.instance.FadeBackground(false));
		situationCanvas.enabled = false;
		CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetTextByString("SituationDescription" + situationManager.currentSituation), true, true);
		CanvasManager.instance.closeAlertDialogAction = 2;
		yield return StartCoroutine(CanvasManager.instance.FadeBackground(true));
	}
	public void showSituationInGame() {
		// Only the active player can reopen the situation description.
		if(myTurn) {
			CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetTextByString("SituationDescription" + situationManager.currentSituation), true, true);
			CanvasManager.instance.closeAlertDialogAction = 0;
		}
	}
	public IEnumerator showPost(int actualSituation, int postPosition) {
		CanvasManager.instance.CloseLoadingImg();
		// Sprites and texts are loaded by situation and post number. Starting at zero scale lets
		// ZoomOut grow the post into view.
		post.transform.localScale = new Vector3(0, 0, 0);
		post.transform.GetChild(0).GetComponent<Image>().sprite = Resources.Load<Sprite>("Textures/Posts/images/situation" + actualSituation + "_post" + postPosition);
		post.transform.GetChild(1).GetComponent<Image>().sprite = Resources.Load<Sprite>("Textures/Posts/users/user" + postPosition);
		post.transform.GetChild(2).GetComponent<Text>().text = LocalizedText.instance.GetTextByString("Situation" + actualSituation + "Post" + postPosition + "User");
		post.transform.GetChild(3).GetComponent<TextMeshProUGUI>().text = LocalizedText.instance.GetTextByString("Situation" + actualSituation + "Post" + postPosition);
		PostCanvas.enabled = true;
		yield return StartCoroutine(CanvasManager.instance.ZoomOut(post, 0, 1, 1.5f, false));
	}
    /// <summary>
    /// followersSTR is '|'-separated and indexed by seat, not by display position. The same
    /// clockwise walk as showPlayers maps seats to playersObj. pos counts display positions (0 for
    /// the local player, k for playersObj[k-1]), and posWinner collects every position tied at the
    /// highest count. Example: "10|30|30" with local seat 0 gives posWinner [1, 2].
    /// </summary>
    public void updateFollowers(string followersSTR, bool final) {
        string[] followers = followersSTR.Split('|');
		List<int> posWinner = new List<int> {};
		// Initial leader threshold. The local count replaces it unless that count is below -100.
		int winner = -100;
		int pos = 0;
		int seat = myPlayerCharacterPos;
		player.transform.GetChild(5).GetComponent<Text>().text = followers[seat] + "\nFollowers";
		int thisFollowers = int.Parse(followers[seat]);
		if(thisFollowers == winner) {
			posWinner.Add(pos);
		} else if(thisFollowers > winner) {
			posWinner = new List<int> {};
			posWinner.Add(pos);
			winner = thisFollowers;
		}
		if(players != null) {
			while(pos < players.Count-1) {
				seat++;
				if(seat == players.Count) {
					seat = 0;
				}
				int characterSelected = players[seat];
				playersObj[pos].transform.GetChild(3).GetComponent<Text>().text = followers[seat] + " Followers";
				pos++;
				thisFollowers = int.Parse(followers[seat]);
				if(thisFollowers == winner) {
					posWinner.Add(pos);
				} else if(thisFollowers > winner) {
					posWinner = new List<int> {};
					posWinner.Add(pos);
					winner = thisFollowers;
				}
			}
		}
		// Leaders are highlighted only on the final call, which endGame makes.
		if(final) {
			foreach(int posW in posWinner) {
				if(posW == 0) {
					player.transform.Find("Radiance").GetComponent<Image>().enabled = true;
				} else {
					playersObj[posW-1].transform.Find("Radiance").GetComponent<Image>().enabled = true;
				}
			}
		}
    }
    /// <summary>
    /// With setCommentIcon 1, marks who just commented and shows the comment text for five seconds.
    /// Any other value starts a new round: it clears all marks, draws new comment options and
    /// resets actions.
    /// </summary>
    public IEnumerator setCommentIconPlayer(int nextPlayerCharacter, int setCommentIcon, string comment) {
		if(setCommentIcon == 1) {
			// The commenter is the entry before the next player in playersCharacters, wrapping
			// from index 0 to the last entry.
			int commenterPos = (playersCharacters.IndexOf(nextPlayerCharacter) - 1);
			if(commenterPos < 0) {
				commenterPos = (playersCharacters.Count - 1);
			}
			if(commenterPos == 0) {
				player.transform.Find("CommentImg").GetComponent<Image>().enabled = true;
			} else {
				playersObj[commenterPos-1].transform.Find("CommentImg").GetComponent<Image>().enabled = true;
			}
			post.transform.GetChild(4).gameObject.SetActive(true);
			post.transform.GetChild(4).GetChild(0).GetComponent<TextMeshProUGUI>().text = LocalizedText.instance.GetTextByString(comment);
			yield return new WaitForSeconds(5);
			post.transform.GetChild(4).gameObject.SetActive(false);
		} else {
			player.transform.Find("CommentImg").GetComponent<Image>().enabled = false;
			if(playersObj != null) {
				foreach(GameObject child in playersObj) {
					child.transform.Find("CommentImg").GetComponent<Image>().enabled = false;
				}
			}
			if(CommentManager.instance != null) {
				CommentManager.instance.drawComments();
			}
			if(ActionManager.instance != null) {
				ActionManager.instance.resetActions();
			}
		}
	}
    /// <summary>
    /// Waits, clears every highlight, then highlights the next player. If that player is local,
    /// mode 0 opens the comment step and any other mode opens the action step, where other players
    /// become clickable.
    /// </summary>
    public IEnumerator changeTurn(int nextPlayerCharacter, int mode, float secondsToWait) {
        yield return new WaitForSeconds(secondsToWait);
        player.transform.Find("Radiance").GetComponent<Image>().enabled = false;
        if(playersObj != null) {
            cleanRadiancePlayers();
        }
        // An index of 0 is the local player, and above 0 is an opponent at playersObj[index-1]. A
        // character not found gives -1, which matches neither branch and leaves every highlight
        // off.
        if(playersCharacters.IndexOf(nextPlayerCharacter) == 0) {
            myTurn = true;
			player.transform.Find("Radiance").GetComponent<Image>().enabled = true;
			if(mode == 0) {
				CanvasManager.instance.closeAlertDialogAction = 0;
				CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.TutorialStep3), false, true);
				player.transform.Find("BtnComment").GetComponent<Button>().interactable = true;
				player.transform.Find("BtnAction").GetComponent<Button>().interactable = false;
			} else {
				CanvasManager.instance.closeAlertDialogAction = 0;
				CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.TutorialStep4), false, true);
				player.transform.Find("BtnComment").GetComponent<Button>().interactable = false;
				player.transform.Find("BtnAction").GetComponent<Button>().interactable = true;
				if(playersObj != null) {
					activePlayersComments();
				}
			}
        } else if(playersCharacters.IndexOf(nextPlayerCharacter) > 0) {
            myTurn = false;
            playersObj[(playersCharacters.IndexOf(nextPlayerCharacter) - 1)].transform.Find("Radiance").GetComponent<Image>().enabled = true;
        }
    }
    public void cleanRadiancePlayers() {
        foreach(GameObject playerObj in playersObj) {
            playerObj.transform.Find("Radiance").GetComponent<Image>().enabled = false;
        }
    }
	void activePlayersComments() {
		foreach(GameObject playerObj in playersObj) {
			// The half-transparent portrait set by playerDisconnected marks a player who cannot be
			// picked.
			if(playerObj.transform.Find("Image").GetComponent<Image>().color != new Color(1, 1, 1, 0.5f)) {
				playerObj.GetComponent<Button>().enabled = true;
			}
		}
	}
	public void showCharacterDescription() {
		if(myTurn) {
			CharacterCanvas.SetActive(true);
			characterManager.characterSelected = CharacterManager.instance.characterSelected;
			characterManager.showCharacterDescription();
		}
	}
	public void sendComment(string comment) {
		player.transform.Find("BtnComment").GetComponent<Button>().interactable = false;
		NetworkManager.instance.EmitComment(comment);
		myTurn = false;
	}
	/// <summary>
	/// pos is a playersObj index, and playersCharacters[pos + 1] is that player's character.
	/// </summary>
	public void requestPlayerComment(int pos) {
		if(myTurn) {
			playerVisualized = pos;
			cleanRadiancePlayers();
			playersObj[pos].transform.Find("Radiance").GetComponent<Image>().enabled = true;
			NetworkManager.instance.RequestComment(playersCharacters[playerVisualized+1]);
		}
	}
	public void showPlayerComment(string comment) {
		post.transform.GetChild(4).gameObject.SetActive(true);
		post.transform.GetChild(4).GetChild(0).GetComponent<TextMeshProUGUI>().text = LocalizedText.instance.GetTextByString(comment);
	}
	/// <summary>
	/// Needs playerVisualized set by requestPlayerComment. As influencer, the action is sent with 1
	/// in the third argument and myTurn and the action button stay unchanged. Otherwise the button
	/// is disabled and the turn ends, with the super-censer flag sent in the fourth argument.
	/// </summary>
	public void sendAction(int action) {
		if(isInfluencer) {
			NetworkManager.instance.EmitAction(playersCharacters[playerVisualized+1], action, 1, 0);
			playerVisualized = -1;
			isInfluencer = false;
		} else {
			player.transform.Find("BtnAction").GetComponent<Button>().interactable = false;
			if(isSuperCenser) {
				isSuperCenser = false;
				NetworkManager.instance.EmitAction(playersCharacters[playerVisualized+1], action, 0, 1);
			} else {
				NetworkManager.instance.EmitAction(playersCharacters[playerVisualized+1], action, 0, 0);
			}
			myTurn = false;
			playerVisualized = -1;
		}
	}
	/// <summary>
	/// Highlights the acting player and shows their comment with the action icon, then animates the
	/// icon. Afterwards it returns the icon to zero scale and full opacity so the next call starts
	/// from the same state.
	/// </summary>
	public IEnumerator showActionPlayer(int playerCharacter, string comment, int action) {
		if(playersCharacters.IndexOf(playerCharacter) == 0) {
			player.transform.Find("Radiance").GetComponent<Image>().enabled = true;
		} else {
			playersObj[playersCharacters.IndexOf(playerCharacter)-1].transform.Find("Radiance").GetComponent<Image>().enabled = true;
		}
		post.transform.GetChild(4).gameObject.SetActive(true);
		post.transform.GetChild(4).GetChild(0).GetComponent<TextMeshProUGUI>().text = LocalizedText.instance.GetTextByString(comment);
		post.transform.GetChild(4).GetChild(1).GetComponent<Image>().sprite = Resources.Load<Sprite>("Textures/Actions/action_" + action);
		yield return StartCoroutine(CanvasManager.instance.ZoomOut(post.transform.GetChild(4).GetChild(1).gameObject, 0, 3, 1.5f, true));
		post.transform.GetChild(4).gameObject.SetActive(false);
		post.transform.GetChild(4).GetChild(1).transform.localScale = new Vector3(0, 0, 0);
		Color alpha = post.transform.GetChild(4).GetChild(1).GetComponent<Image>().color;
		post.transform.GetChild(4).GetChild(1).GetComponent<Image>().color = new Color(alpha.r, alpha.g, alpha.b, 1);
	}
	/// <summary>
	/// Targets the player chosen through requestPlayerComment.
	/// </summary>
	public void sendSpecialCard(int specialCard) {
		NetworkManager.instance.EmitSpecialCard(playersCharacters[playerVisualized+1], specialCard);
	}
	/// <summary>
	/// Uses the same show, animate and reset pattern as showActionPlayer, here for the special card
	/// icon.
	/// </summary>
	public IEnumerator showSpecialCardUsed(int specialCard) {
		post.transform.GetChild(5).gameObject.SetActive(true);
		post.transform.GetChild(5).GetComponent<Image>().sprite = Resources.Load<Sprite>("Textures/Specials/special_" + specialCard + "_icon");
		yield return StartCoroutine(CanvasManager.instance.ZoomOut(post.transform.GetChild(5).gameObject, 0, 3, 1.5f, true));
		post.transform.GetChild(5).gameObject.SetActive(false);
		post.transform.GetChild(5).transform.localScale = new Vector3(0, 0, 0);
		post.transform.GetChild(5).GetComponent<Image>().color = new Color(1, 1, 1, 1);
	}
	public void confirmCloseApplication() {
		CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.ConfirmCloseApplication), false, false);
		CanvasManager.instance.closeAlertDialogAction = 4;
	}
	public void confirmEndGame() {
		CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.ConfirmEndGame), false, false);
		CanvasManager.instance.closeAlertDialogAction = 3;
	}
	public void emitEndGame() {
		// Disabled before emitting so the button cannot be pressed again.
		btnDisconnect.transform.GetComponent<Button>().interactable = false;
		NetworkManager.instance.EmitEndGame();
	}
	/// <summary>
	/// WaitForSeconds(0) still yields, so both branches resume on a later frame. Turn state and
	/// open canvases are then cleared before the game-over screen and the final follower tally.
	/// </summary>
	public IEnumerator endGame(bool waitToEnd, string followersSTR) {
		if(waitToEnd) {
			yield return new WaitForSeconds(3f);
		} else {
			yield return new WaitForSeconds(0);
		}
		post.transform.localScale = new Vector3(0, 0, 0);
		player.transform.Find("Radiance").GetComponent<Image>().enabled = false;
		if(playersObj != null) {
			cleanRadiancePlayers();
		}
		myTurn = false;
		player.transform.Find("BtnComment").GetComponent<Button>().interactable = false;
		player.transform.Find("BtnAction").GetComponent<Button>().interactable = false;
		if(CommentManager.instance != null) {
			CommentManager.instance.hideCommentCanvas();
		}
		if(ActionManager.instance != null) {
			ActionManager.instance.hideActionCanvas();
		}
		GameOverCanvas.SetActive(true);
		updateFollowers(followersSTR, true);
	}
	/// <summary>
	/// playerPos is a seat index, not a character; an unknown character gives -1 and
	/// indexes playersObj[-2].
	/// </summary>
	public void playerDisconnected(int playerCharacter) {
		int playerPos = playersCharacters.IndexOf(playerCharacter);
		if(playerPos == 0) {
			// This half alpha is the value activePlayersComments checks to skip the player.
			player.transform.Find("Image").GetComponent<Image>().color = new Color(1, 1, 1, 0.5f);
		} else {
			playersObj[playerPos-1].transform.Find("Image").GetComponent<Image>().color = new Color(1, 1, 1, 0.5f);
		}
	}
}
