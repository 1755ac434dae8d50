/*
 * Plays the character-selection reveal. OnCanvasEnable starts a coroutine that flips through the
 * eight character sprites every 0.15 s for several full rounds, then stops on the id in
 * characterSelected. It then pulses the picture, waits three seconds and hands the id to a second
 * CharacterManager on another canvas. That one shows the tutorial dialog and the chosen
 * character's picture, localized name, description and colored name strip. StartGame opens the
 * game screen through CanvasManager, stops this object's coroutines and resets the spin counters
 * for the next selection.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class CharacterManager : MonoBehaviour {

    public static CharacterManager instance;
    /// <summary>
    /// 1-based position in characters of the next sprite to show; wraps from 9 back to 1.
    /// </summary>
    int index = 1;
    public Sprite[] characters;
    public Image imgCharacter;
    public Text waitText;
    public GameObject CharacterCanvas2;
    public CharacterManager characterManager2;
    public Image imgCharacterDescription;
    public Image nameBackground;
    public Text characterName;
    public Text characterDescription;
    public int characterSelected = 0;
    /// <summary>
    /// Full cycles through all eight sprites that must finish before the spin may stop; counted in
    /// currentRound.
    /// </summary>
    public int minRounds = 3;
    public int currentRound = 0;

    void Awake () {
        if(instance == null){
            DontDestroyOnLoad(gameObject);
            instance = this;
        }
	}

    public void OnCanvasEnable(){
        StartCoroutine (ChangeCharacter ());
    }

    IEnumerator ChangeCharacter(){
        // Keeps cycling until more than minRounds rounds are done, a character has been set and
        // index reaches it. E.g. with minRounds 3 and characterSelected 5: four full rounds, then
        // sprites 1 to 4, and the loop exits with index 5. While characterSelected stays 0 it
        // keeps cycling.
        while(currentRound <= minRounds || characterSelected == 0 || characterSelected != index) {
            yield return new WaitForSeconds(0.15f);
            imgCharacter.sprite = characters[index - 1];
            index++;

            if(index == 9){
                index = 1;
                currentRound++;
            }
        }

        yield return new WaitForSeconds(0.15f);
        // index now equals characterSelected, so this last frame shows the chosen character.
        imgCharacter.sprite = characters[index - 1];
        StartCoroutine(WaitPlayers());
    }

    IEnumerator WaitPlayers(){
        waitText.enabled = true;
        // The pulse coroutine never ends by itself; StopAllCoroutines in StartGame is what stops
        // it.
        StartCoroutine(Scale(imgCharacter.gameObject, 1.10f, 0.30f, 0.15f));
        yield return new WaitForSeconds(3.0f);
        
        CharacterCanvas2.SetActive(true);
        // Copies the value from the singleton, so the second manager describes the character
        // chosen on the first.
        characterManager2.characterSelected = instance.characterSelected;
        characterManager2.showCharacterDescription();
    }
    
    public void StartGame(){    
        CanvasManager.instance.OpenScreen(1);
        // Stops the spin, wait and pulse coroutines. Resetting the counters makes the next
        // OnCanvasEnable spin from the start.
        this.StopAllCoroutines();
        index = 1;
        currentRound = 0;
        waitText.enabled = false;
    }

    /// <summary>
    /// Loops forever: grows go by growFactor per second until its x scale reaches maxSize, waits
    /// waitTime, shrinks it back to 1 and waits again.
    /// </summary>
    public IEnumerator Scale(GameObject go, float maxSize, float growFactor, float waitTime) {
     float timer = 0f;

     while(true) {
      while(maxSize > go.transform.localScale.x) {
       timer += Time.deltaTime;
       go.transform.localScale += new Vector3(1F, 1F, 1F) * Time.deltaTime * growFactor;
       yield return null;
      }
      yield return new WaitForSeconds(waitTime);
      timer = 0f;

      while(1f < go.transform.localScale.x) {
       timer += Time.deltaTime;
       go.transform.localScale -= new Vector3(1F, 1F, 1F) * Time.deltaTime * growFactor;
       yield return null;
      }
      timer = 0f;
      yield return new WaitForSeconds(waitTime);
     }
    }

    public void showCharacterDescription() {
        CanvasManager.instance.closeAlertDialogAction = 0;
        CanvasManager.instance.ShowAlertDialog(LocalizedText.instance.GetText(LocalizedText.word.TutorialStep2), false, true);
        // characterSelected is 1-based, so id 1 uses characters[0]. The switch below picks the
        // matching name and description words, then OnTextChange refreshes both texts.
        imgCharacterDescription.sprite = characters[characterSelected - 1];
        switch(characterSelected) {
            case 1:
                characterName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character1Name;
                characterDescription.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character1Description;
                break;
            case 2:
                characterName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character2Name;
                characterDescription.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character2Description;
                break;
            case 3:
                characterName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character3Name;
                characterDescription.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character3Description;
                break;
            case 4:
                characterName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character4Name;
                characterDescription.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character4Description;
                break;
            case 5:
                characterName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character5Name;
                characterDescription.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character5Description;
                break;
            case 6:
                characterName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character6Name;
                characterDescription.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character6Description;
                break;
            case 7:
                characterName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character7Name;
                characterDescription.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character7Description;
                break;
            case 8:
                characterName.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character8Name;
                characterDescription.GetComponent<LocalizedText>().selectedWord = LocalizedText.word.Character8Description;
                break;
        }
        characterName.GetComponent<LocalizedText>().OnTextChange();
        characterDescription.GetComponent<LocalizedText>().OnTextChange();

        // Appending F0 makes an eight-digit string, so GetColorFromString reads an alpha of
        // 240/255, about 0.94.
        Color myColor = CanvasManager.instance.GetColorFromString(CanvasManager.instance.colorSTR[characterSelected]+ "F0");
        nameBackground.color = myColor;
    }

    public void closeCharacterDescription() {
        // GameObject.Find only finds active objects. The client-ready signal is sent only while
        // the game canvas is not yet enabled.
        if(!GameObject.Find("GameCanvas").GetComponent<Canvas>().enabled){
            NetworkManager.instance.EmitClientReady();
        }    
    }
}
