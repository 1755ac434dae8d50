/*
 * Drives the in-game action dialog. printActions tints the action entries with the local player's
 * color, enables the specials button from the game info, shows the current special card and then
 * opens the canvas. Playing an action goes through sendAction, and playing the card goes through
 * useSpecialCard. Both hide the dialog, lock what was used and pass the choice on to GameManager.
 * State is shared with CanvasManager, whose reset clears specialCard and specialCardUsed and calls
 * resetActions. It is also shared with GameManager, whose playerVisualized and isInfluencer decide
 * whether an action may be sent and whether its button gets locked.
 */
using UnityEngine;
using UnityEngine.UI;

public class ActionManager : MonoBehaviour {
    
    /// <summary>
    /// Singleton set by the first instance to start; that object is kept across scene loads.
    /// </summary>
    public static ActionManager instance;
    public Canvas ActionCanvas = null;
    public Button btnSpecials = null;
    public GameObject specialCardObj = null;
    /// <summary>
    /// Id of the current special card, read from the last gameInfo entry; 0 means no card.
    /// </summary>
    public int specialCard = 0;
    public bool specialCardUsed = false;

    void Start () {
        if(instance == null){
            DontDestroyOnLoad(gameObject);
            instance = this;
        }
	}

    public void printActions() {
        // playersCharacters[0] is a character id used as an index into colorSTR, so id 3 picks the
        // fourth hex string, which is then converted to a Color.
        Color myColor = CanvasManager.instance.GetColorFromString(CanvasManager.instance.colorSTR[GameManager.instance.playersCharacters[0]]);
        foreach(Transform child in ActionCanvas.transform.Find("AlertGameDialog").transform.Find("Actions")) {
            if(child.name.Equals("Action")) {
                child.GetComponent<Image>().color = myColor;
            }
        }

        // A gameInfo[3] of 0 disables specials. Any other value enables the button and takes the
        // card id from the last gameInfo entry, so a six-entry game info reads index 5.
        if (int.Parse(GameManager.instance.gameInfo[3]) == 0) {
            btnSpecials.interactable = false;
        } else {
            btnSpecials.interactable = true;
            specialCard = int.Parse(GameManager.instance.gameInfo[GameManager.instance.gameInfo.Length - 1]);
            // The card face is refreshed only while a card is dealt and not yet played; once used,
            // it keeps the dimmed look set by sendSpecialCard.
            if(specialCard != 0 && !specialCardUsed){
                specialCardObj.GetComponent<Image>().sprite = Resources.Load<Sprite>("Textures/Specials/special_" + specialCard);    
                specialCardObj.transform.GetChild(0).GetComponent<Text>().text = LocalizedText.instance.GetTextByString("Special" + specialCard);
                // Unlocks the card and restores full opacity, undoing what sendSpecialCard set.
                specialCardObj.GetComponent<Button>().interactable = true;
                specialCardObj.transform.GetChild(0).GetComponent<Text>().color = new Color(specialCardObj.transform.GetChild(0).GetComponent<Text>().color.r, specialCardObj.transform.GetChild(0).GetComponent<Text>().color.g, specialCardObj.transform.GetChild(0).GetComponent<Text>().color.b, 1.0f);
            }            
        }

        ActionCanvas.gameObject.SetActive(true);
    }

    public void showDescriptionSpecialCard() {
        // Looks up the localized key Special{id}Description, e.g. Special4Description for card 4,
        // and shows it as a one-button info dialog whose close runs no follow-up.
        CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetTextByString("Special" + specialCard + "Description"), false, true);
        CanvasManager.instance.closeAlertDialogAction = 0;
    }

    public void sendAction(int action) {
        // A negative playerVisualized means no target player is chosen, so the action is refused
        // with a prompt instead.
        if(GameManager.instance.playerVisualized >= 0) {
            hideActionCanvas();
            // Unless card 1 made the player an influencer, the chosen action's button and its
            // inner button are locked. They stay locked until resetActions re-enables them.
            if(!GameManager.instance.isInfluencer){
                ActionCanvas.transform.GetChild(0).transform.GetChild(4).transform.GetChild(action).GetComponent<Button>().interactable = false;
                ActionCanvas.transform.GetChild(0).transform.GetChild(4).transform.GetChild(action).transform.GetChild(0).GetComponent<Button>().interactable = false;
            }
            GameManager.instance.sendAction(action);
        } else {
            showPlayerNoSelected();
        }
    }

    void showPlayerNoSelected(){
        CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.SelectCharacter), false, true);
        CanvasManager.instance.closeAlertDialogAction = 0;
    }

    public void useSpecialCard() {
        // Marked used before the switch, so the card counts as spent even when cards 4 or 6 are
        // cancelled for lacking a target, and for ids outside 1..7.
        specialCardUsed = true;
        switch (specialCard) {
            case 1:
                // Card 1 sets isInfluencer before sending, which from then on stops sendAction
                // from locking used action buttons.
                GameManager.instance.isInfluencer = true;
                sendSpecialCard();
                break;
            case 4:
            case 6:
                // Cards 4 and 6 need a selected target player; 1, 2, 3, 5 and 7 do not.
                if(GameManager.instance.playerVisualized >= 0) {
                    sendSpecialCard();
                } else {
                    showPlayerNoSelected();
                }
                break;
            case 2:
            case 3:
                sendSpecialCard();
                break;
            case 5:
                // Card 5 likewise sets a GameManager flag, isSuperCenser, before the card is sent.
                GameManager.instance.isSuperCenser = true;
                sendSpecialCard();
                break;
            case 7:
                sendSpecialCard();
                break;
        }
    }

    void sendSpecialCard() {
        // Closing the dialog first already hides the Special buttons and switches back to the
        // Actions tab.
        hideActionCanvas();

        foreach(Transform child in ActionCanvas.transform.Find("AlertGameDialog").transform.Find("Specials")) {
            if(child.name.Equals("Special")) {
                if(child.transform.Find("Button").gameObject.activeSelf)
                    child.transform.Find("Button").gameObject.SetActive(false);
            }
        }
        // Dims and locks the card so it cannot be played twice in one game; resetGame clears
        // specialCardUsed, so printActions unlocks the next game's card.
        specialCardObj.GetComponent<Button>().interactable = false;
        specialCardObj.transform.Find("Text").GetComponent<Text>().color = new Color(specialCardObj.transform.Find("Text").GetComponent<Text>().color.r, specialCardObj.transform.Find("Text").GetComponent<Text>().color.g, specialCardObj.transform.Find("Text").GetComponent<Text>().color.b, 0.5f);

        GameManager.instance.sendSpecialCard(specialCard);
    }

    public void hideActionCanvas() {
        // Hides the canvas and then each per-entry Button child under the Action and Special
        // entries. Finally it resets the tabs, so the next opening starts on Actions with Specials
        // hidden.
        ActionCanvas.gameObject.SetActive(false);
        foreach(Transform child in ActionCanvas.transform.Find("AlertGameDialog").transform.Find("Actions")) {
            if(child.name.Equals("Action")) {
                if(child.transform.Find("Button").gameObject.activeSelf)
                    child.transform.Find("Button").gameObject.SetActive(false);
            }
        }
        foreach(Transform child in ActionCanvas.transform.Find("AlertGameDialog").transform.Find("Specials")) {
            if(child.name.Equals("Special")) {
                if(child.transform.Find("Button").gameObject.activeSelf)
                    child.transform.Find("Button").gameObject.SetActive(false);
            }
        }
        ActionCanvas.transform.Find("AlertGameDialog").transform.Find("Actions").gameObject.SetActive(true);
        ActionCanvas.transform.Find("AlertGameDialog").transform.Find("Specials").gameObject.SetActive(false);
    }

    public void resetActions() {
        // Re-enables every Action entry and its first child button, undoing the locks set in
        // sendAction.
        foreach(Transform child in ActionCanvas.transform.Find("AlertGameDialog").transform.Find("Actions")) {
            if(child.name.Equals("Action")) {
                child.transform.GetComponent<Button>().interactable = true;
                child.transform.GetChild(0).transform.GetComponent<Button>().interactable = true;
            }
        }
    }
}
