/*
 * Keeps the current situation number, cycling from 1 to 10, and redraws its background, number and
 * localized name each time it is set. Start makes the first instance the shared one and shows
 * situation 1. nextSituation and previousSituation step through the property, so the wrap-around
 * and redraw always run. showSituationInGame shows the description for the current number.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class SituationManager : MonoBehaviour
{
    public static SituationManager instance;
    public Image situationBackground;
    public Text situationNumber;
    public Text situationName;
    public Text situationDescription;

    /// <summary>
    /// Backing field: writing it directly skips the wrap-around and the redraw, so go through
    /// currentSituation.
    /// </summary>
    public int CurrentSituation;
    public int currentSituation
    {
        get
        {
            return CurrentSituation;
        }
        set
        {
            // Wraps by one step only: 0 becomes 10 and 11 becomes 1, so stepping down from 1 or up
            // from 10 cycles. Other values, such as 12 or -1, are stored as given.
            if (value == 0)
            {
                CurrentSituation = 10;
            }
            else if (value == 11)
            {
                CurrentSituation = 1;
            }
            else
            {
                CurrentSituation = value;
            }

            // The sprite is looked up by name under a Resources folder. For example, situation 3
            // loads Textures/Situations/situation3.
            situationBackground.sprite = Resources.Load<Sprite>("Textures/Situations/situation" + CurrentSituation);
            if (situationNumber != null)
            {
                situationNumber.text = CurrentSituation.ToString();
            }

            this.situationName.enabled = true;


            // Numbers outside 1 to 10 match no case and leave the previous word selected.
            switch (CurrentSituation)
            {
                case 1: this.situationName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Situation1; break;
                case 2: this.situationName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Situation2; break;
                case 3: this.situationName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Situation3; break;
                case 4: this.situationName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Situation4; break;
                case 5: this.situationName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Situation5; break;
                case 6: this.situationName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Situation6; break;
                case 7: this.situationName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Situation7; break;
                case 8: this.situationName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Situation8; break;
                case 9: this.situationName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Situation9; break;
                case 10: this.situationName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Situation10; break;
            }

            this.situationName.GetComponent<LocalizedText>().OnTextChange();
        }
    }
    public void Start()
    {
        if (instance == null)
        {
            instance = this; // assign his game manager
        }
        // Assigned through the property so the first situation is drawn at startup. This runs even
        // when another instance already holds the shared slot.
        currentSituation = 1;
    }

    public void nextSituation()
    {
        currentSituation++;
    }

    public void previousSituation()
    {
        currentSituation--;
    }

    /// <summary>
    /// Open the alert dialog with information about the situation
    /// </summary>
    public void showSituationInGame()
    {
        // The key is built from the number, for example SituationDescription4 for situation 4.
        CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetTextByString("SituationDescription" + currentSituation), true, true);

        CanvasManager.instance.closeAlertDialogAction = (int)CanvasManager.ENUM_CLOSE_ALERT_DIALOG_ACTION.NOTHING;
    }
}
