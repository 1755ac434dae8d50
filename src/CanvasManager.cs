/*
 * Owns the top-level menus and the shared alert dialog. OpenScreen switches between numbered
 * screens: -1 for the initial state, 0 for the lobby panel, 1 to start the game, 2 for character
 * selection and 3 for the situation canvas. Screens -1 and 0 also run resetGame, which clears
 * GameManager's player views and the action, comment, network and server state. Other managers
 * show messages through ShowAlertDialog and queue a follow-up in closeAlertDialogAction, which
 * CloseAlertDialog runs once and then clears. Helpers turn hex strings from colorSTR into Colors
 * and animate fades and zooms as coroutines.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class CanvasManager : MonoBehaviour {

    /// <summary>
    /// Singleton; a second copy destroys itself in Start, so only the first one survives scene
    /// loads.
    /// </summary>
    public static CanvasManager instance;
    public Canvas panelLanguage;
    public Canvas panelLobby;
    public Canvas situationCanvas;
    public Canvas characterCanvas;
    public Canvas gameCanvas;
    public Canvas alertgameDialog;
    public Text alertDialogText;
    public GameObject alertDialogScroll;
    public Text alertDialogLongText;
    public GameObject btnOK;
    public GameObject btnAccept;
    public GameObject btnCancel;
    public Text txtSearchServerStatus;
    public GameObject lobbyCamera;
    public int currentMenu;
    public Canvas loadingImg;
    public GameObject transitionImg;
    public AudioClip buttonSound;
    public AudioClip fallSound, victorySound;
    private bool firstOpen = true;
    /// <summary>
    /// showIntro is a one-shot flag consumed by Update; enterGame is cleared when screen 1 opens.
    /// </summary>
    public bool showIntro = false, enterGame = false;
    /// <summary>
    /// Seconds accumulated since this object started updating; Escape only quits once this passes
    /// 1.
    /// </summary>
    public float delay = 0.0f;
    /// <summary>
    /// Follow-up code run by CloseAlertDialog: values 1 to 5 each trigger a step, while 0 and any
    /// other value do nothing.
    /// </summary>
    public int closeAlertDialogAction;

    public enum ENUM_CLOSE_ALERT_DIALOG_ACTION {
        NOTHING = 0
    }

    /// <summary>
    /// Hex colors indexed by character id, so ids 1 to 8 use entries 1 to 8.
    /// </summary>
    public string[] colorSTR = {"000000",
                                "97C7EA",
                                "C87A3C",
                                "D78381",
                                "DCCC6B",
                                "8760A0",
                                "5B67AA",
                                "55AAA7",
                                "709964"
    };

    // Use this for initialization
    void Start () {
		if(instance == null){
            DontDestroyOnLoad(gameObject);
            instance = this;
            // Starts in the -1 state, whose resetGame reaches into GameManager.instance without a
            // check, so GameManager must already be set up when this Start runs.
            OpenScreen(-1);
            closeAlertDialogAction = 0;
            // closeAlertDialogAction is zeroed first, so this close hides the dialog without
            // running a follow-up.
            CloseAlertDialog();
            CloseLoadingImg();
        }else{
            Destroy(gameObject);
        }
	}

    void Update() {
        // Shows the intro as a long description dialog; action 5 makes its close open the first
        // tutorial step.
        if(showIntro) {
            showIntro = false;
            closeAlertDialogAction = 5;
            ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.IntroText), true, true);
        }
        // A verticalNormalizedPosition of 0 is the bottom, so OK unlocks once a long text is
        // scrolled to within 5% of its end.
        if(alertDialogScroll.GetComponent<ScrollRect>().verticalNormalizedPosition <= 0.05f){
            btnOK.GetComponent<Button>().interactable = true;
        }
        // Escape is ignored until more than one second has accumulated in delay.
        delay += Time.deltaTime;
        if(Input.GetKey("escape") && delay > 1.0f){
            Application.Quit();
        }
    }

    public void OpenScreen(int _current){
        switch(_current){
            case -1:
                currentMenu = _current;
                panelLobby.enabled = false;
                gameCanvas.enabled = false;
                resetGame();
            break;
            case 0:
                 // The intro is flagged only on the first lobby opening; Update shows it on the
                 // next frame.
                 if(firstOpen){
                    firstOpen = false;
                    showIntro = true;
                }
                currentMenu = _current;
                panelLanguage.enabled = false;
                panelLobby.enabled = true;
                gameCanvas.enabled = false;
                resetGame();
            break;
            case 1:
                currentMenu = _current;
                // The game start runs as a coroutine started on this component, so it is tied to
                // this object rather than to GameManager.
                StartCoroutine(GameManager.instance.StartGame());
                enterGame = false;
            break;
            case 2:
                currentMenu = _current;
                panelLobby.enabled = false;
                characterCanvas.enabled = true;
                CharacterManager.instance.OnCanvasEnable();
                break;
                case 3:
                currentMenu = _current;
                panelLobby.enabled = false;
                situationCanvas.enabled = true;
                break;
        }
    }

    /// <summary>
    /// Returns the shared game UI to its empty state. Every player view gets a white tint, no
    /// radiance or comment icon and a zero follower text. All room layouts are hidden and the local
    /// player's buttons are locked.
    /// </summary>
    void resetGame() {
        gameCanvas.transform.Find("PostCanvas").GetComponent<Canvas>().enabled = false;
        GameManager.instance.StopAllCoroutines();
        GameManager.instance.btnDisconnect.SetActive(false);
        GameManager.instance.playersCharacters = new System.Collections.Generic.List<int>();

        GameManager.instance.roomFor2.SetActive(false);
        GameManager.instance.roomFor3.SetActive(false);
        GameManager.instance.roomFor4.SetActive(false);
        GameManager.instance.roomFor5.SetActive(false);
        GameManager.instance.roomFor6.SetActive(false);
        GameManager.instance.roomFor7.SetActive(false);
        GameManager.instance.roomFor8.SetActive(false);

        GameManager.instance.player.transform.Find("Image").GetComponent<Image>().color = new Color(1,1,1,1);
        GameManager.instance.player.transform.Find("Radiance").GetComponent<Image>().enabled = false;
        GameManager.instance.player.transform.Find("BtnComment").GetComponent<Button>().interactable = false;
        GameManager.instance.player.transform.Find("BtnAction").GetComponent<Button>().interactable = false;
        GameManager.instance.player.transform.Find("Text").GetComponent<Text>().text = "0\nFollowers";
        GameManager.instance.player.transform.Find("CommentImg").GetComponent<Image>().enabled = false;
        GameManager.instance.CommentCanvas.gameObject.SetActive(false);
        GameManager.instance.GameOverCanvas.SetActive(false);
        GameManager.instance.btnDisconnect.transform.GetComponent<Button>().interactable = true;
        GameManager.instance.btnDisconnect.SetActive(false);

        foreach(GameObject playerHolder in GameManager.instance.playersObj) {
            playerHolder.GetComponent<Button>().enabled = false;
            playerHolder.transform.Find("Image").GetComponent<Image>().color = new Color(1,1,1,1);
            playerHolder.transform.Find("Radiance").GetComponent<Image>().enabled = false;
            playerHolder.transform.Find("Text").GetComponent<Text>().text = "0 Followers";
            playerHolder.transform.Find("CommentImg").GetComponent<Image>().enabled = false;
        
        }

        if(CommentManager.instance != null){
            CommentManager.instance.resetComments();
        }
        // These managers are only touched once their singletons exist. Clearing specialCardUsed
        // here lets printActions unlock the next game's card.
        if(ActionManager.instance != null){
            ActionManager.instance.resetActions();
            ActionManager.instance.btnSpecials.interactable = false;
            ActionManager.instance.specialCard = 0;
            ActionManager.instance.specialCardUsed = false;
        }
        if(NetworkManager.instance){
            NetworkManager.instance.serverID.text = string.Empty;
        }
        // The local server is closed only if one exists and reports that it is running.
        if(ServerModule.Server.instance != null && ServerModule.Server.instance.serverRunning){
            ServerModule.Server.instance.CloseServer();
        }
    }

    /// <summary>
    /// isInfo chooses between a single OK button and an Accept/Cancel pair; isDescription chooses
    /// between the short text and the scrolling long text.
    /// </summary>
    public void ShowAlertDialog(string _message, bool isDescription, bool isInfo){
        if (isInfo) {
            btnAccept.SetActive(false);
            btnCancel.SetActive(false);
            btnOK.SetActive(true);
        } else {
            btnOK.SetActive(false);
            btnAccept.SetActive(true);
            btnCancel.SetActive(true);
        }

        if( ! isDescription) {
            alertDialogScroll.SetActive(false);
            alertDialogText.enabled = true;
            alertDialogText.text = _message;
        }
        else {
            // Long text locks OK and scrolls to the top (normalized y of 1), so the reader must
            // scroll down before Update unlocks OK.
            btnOK.GetComponent<Button>().interactable = false;
            alertDialogText.enabled = false;
            alertDialogLongText.text = _message;
            alertDialogScroll.SetActive(true);
            alertDialogScroll.GetComponent<ScrollRect>().normalizedPosition = new Vector2(0, 1);
        }
        alertgameDialog.enabled = true;
    }

    public void ShowLoadingImg(){
        loadingImg.enabled = true;
    }

    public void CloseLoadingImg(){
        loadingImg.enabled = false;
    }

    public void CloseAlertDialog(){
        alertgameDialog.enabled = false;
        // Runs the queued follow-up and then clears it, so each queued action fires at most once.
        // Case 5 opens a new dialog that later closes with no follow-up, because the reset comes
        // after it.
        switch(closeAlertDialogAction){
            case 1:
                situationCanvas.enabled = false;
                NetworkManager.instance.ConnectToUDPServer();
                break;
            case 2:
                ShowLoadingImg();
                NetworkManager.instance.EmitClientReady();
                break;
            case 3:
                GameManager.instance.emitEndGame();
                break;
            case 4: 
                NetworkManager.instance.CloseApplication();
                break;
            case 5:
                ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.TutorialStep1), false, true);
                break;
        }
        closeAlertDialogAction = 0;
    }

    public void CloseAlertDialogWithoutAction(){
        // Closes without running the queued follow-up and discards it.
        alertgameDialog.enabled = false;
        closeAlertDialogAction = 0;
    }

    public void PlayAudio(AudioClip _audioclip){
        // Needs an AudioSource on this same GameObject.
        GetComponent<AudioSource>().PlayOneShot(_audioclip);
    }

    public IEnumerator FadeBackground(bool fadeAway){
        //fade from opaque to transparent
        if (fadeAway){
            // loop over 1 second backwards
            for (float i = 1; i >= 0; i -= Time.deltaTime)
            {
                // The overlay stays black; only its alpha changes, stepped by each frame's
                // deltaTime.
                transitionImg.GetComponent<Image>().color = new Color(0, 0, 0, i);
                yield return null;
            }
        }else{
            // loop over 1 second
            for (float i = 0; i <= 1; i += Time.deltaTime)
            {
                transitionImg.GetComponent<Image>().color = new Color(0, 0, 0, i);
                yield return null;
            }
        }
    }

    /// <summary>
    /// Grows go's uniform scale from `from` to `to` at `time` units per second. With endWithAlpha,
    /// alpha falls by the same amount once the scale passes half of `to`. E.g. from 0 to 2: middle
    /// is 1, so alpha falls from 1 to about 0 as the scale goes from 1 to 2.
    /// </summary>
    public IEnumerator ZoomOut(GameObject go, int from, int to, float time, bool endWithAlpha){
        float alpha = 1.0f;
        float middle = to/2.0f;
        for (float i = from; i <= to; i += Time.deltaTime * time)
        {
            go.transform.localScale = new Vector3(i,i,i);
            if(endWithAlpha && i >= middle){
                alpha -= (Time.deltaTime * time);
                Color newColor = go.GetComponent<Image>().color;
                go.GetComponent<Image>().color = new Color(newColor.r, newColor.g, newColor.b, alpha);
            }
            yield return null;
        }
    }

    /// <summary>
    /// Reads RRGGBB or RRGGBBAA. Each hex pair becomes a value from 0 to 1, and alpha defaults to 1
    /// when only six digits are given. E.g. FF0080 gives (1, 0, 0.50, 1); a string shorter than six
    /// characters makes Substring throw.
    /// </summary>
    public Color GetColorFromString(string value) {
        var r = HexToNormalizedFloat(value.Substring(0, 2));
        var g = HexToNormalizedFloat(value.Substring(2, 2));
        var b = HexToNormalizedFloat(value.Substring(4, 2));
        var a = 1.0f;

        if (value.Length >= 8) {
            a = HexToNormalizedFloat(value.Substring(6, 2));
        }

        return new Color(r, g, b, a);
    }

    float HexToNormalizedFloat(string hex) {
        // Parses the pair as base 16 and divides by 255, so FF gives 1.0 and 00 gives 0.
        return System.Convert.ToInt32(hex, 16) / 255.0f;
    }

    public void writeLog(string txt){
    }
}
