/*
 * Holds the chosen language in a single instance kept across scene loads, saves the choice under
 * the "Localize" PlayerPrefs key and restores it at Start. A change, whether it comes from a
 * dropdown or from the saved value, ends in notifyLanguageChange. That method calls the language
 * handler on every LocalizedText and LocalizedImage found in the scene and relabels each listed
 * dropdown in the new language. The dropdown index and the enum share one order, so index 0 is
 * Spanish and 4 is English.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LocalizedManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; any later copy destroys its own GameObject, so the first
    /// one stays in charge.
    /// </summary>
    public static LocalizedManager instance;

    public enum language
    {
        Spanish,
        Catalan,
        Basque,
        Galician,
        English
    }


    public language currentLanguage;
    /// <summary>
    /// Raw dropdown index, saved to PlayerPrefs and pushed back into the language dropdowns when
    /// they are relabelled.
    /// </summary>
    int currentLanguageInt;
    /// <summary>
    /// Dropdowns to relabel; the one named DropdownLobbySize gets player-count labels, and every
    /// other one gets language names.
    /// </summary>
    public List<Dropdown> dropdowns;
    void Awake()
    {
        if (instance == null)
        {
            DontDestroyOnLoad(gameObject);
            instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        GetCurrentLanguage();
    }
    public void OnLanguagechange(Dropdown dropdown)
    {
        currentLanguageInt = dropdown.value;

        // An index outside 0 to 4 leaves currentLanguage as it was, though the index is still
        // saved and broadcast.
        switch (currentLanguageInt)
        {
            case 0:
                currentLanguage = language.Spanish;
                break;
            case 1:
                currentLanguage = language.Catalan;
                break;
            case 2:
                currentLanguage = language.Basque;
                break;
            case 3:
                currentLanguage = language.Galician;
                break;
            case 4:
                currentLanguage = language.English;
                break;


        }
        PlayerPrefs.SetInt("Localize", currentLanguageInt);
        notifyLanguageChange();
    }

    void notifyLanguageChange()
    {
        // FindObjectsOfType returns only active loaded objects, so inactive texts or images are
        // not refreshed here.
        LocalizedText[] texts = FindObjectsOfType(typeof(LocalizedText)) as LocalizedText[];


        foreach (LocalizedText r in texts)
        {
            r.OnLanguageChange();
        }

        LocalizedImage[] images = FindObjectsOfType(typeof(LocalizedImage)) as LocalizedImage[];
        foreach (LocalizedImage r in images)
        {
            r.OnLanguagechange();
        }


        foreach (Dropdown dropdown in dropdowns)
        {
            if (dropdown.name.Equals("DropdownLobbySize"))
            {
                // The lobby-size choice is reset to its first option, two players, and the
                // dropdown needs at least seven options.
                dropdown.value = 0;
                dropdown.options[0].text = LocalizedText.instance.GetText(LocalizedText.word.TwoPlayers);
                dropdown.options[1].text = LocalizedText.instance.GetText(LocalizedText.word.ThreePlayers);
                dropdown.options[2].text = LocalizedText.instance.GetText(LocalizedText.word.FourPlayers);
                dropdown.options[3].text = LocalizedText.instance.GetText(LocalizedText.word.FivePlayers);
                dropdown.options[4].text = LocalizedText.instance.GetText(LocalizedText.word.SixPlayers);
                dropdown.options[5].text = LocalizedText.instance.GetText(LocalizedText.word.SevenPlayers);
                dropdown.options[6].text = LocalizedText.instance.GetText(LocalizedText.word.EightPlayers);
                dropdown.captionText.text = LocalizedText.instance.GetText(LocalizedText.word.TwoPlayers);
            }
            else
            {
                dropdown.value = currentLanguageInt;
                dropdown.options[0].text = LocalizedText.instance.GetText(LocalizedText.word.Spanish);
                dropdown.options[1].text = LocalizedText.instance.GetText(LocalizedText.word.Catalan);
                dropdown.options[2].text = LocalizedText.instance.GetText(LocalizedText.word.Basque);
                dropdown.options[3].text = LocalizedText.instance.GetText(LocalizedText.word.Galician);
                dropdown.options[4].text = LocalizedText.instance.GetText(LocalizedText.word.English);
                // The caption is copied from the option just relabelled, so the visible text
                // changes to the new language.
                dropdown.captionText.text = dropdown.options[dropdown.value].text;
            }
        }

    }

    public void GetCurrentLanguage()
    {
        if (PlayerPrefs.HasKey("Localize"))
        {
            // The saved value is the language menus' choice, so they show the language restored.
            currentLanguageInt = PlayerPrefs.GetInt("Localize");
            switch (PlayerPrefs.GetInt("Localize"))
            {
                case 0:
                    currentLanguage = LocalizedManager.language.Spanish;
                    break;
                case 1:
                    currentLanguage = LocalizedManager.language.Catalan;
                    break;
                case 2:
                    currentLanguage = LocalizedManager.language.Basque;
                    break;
                case 3:
                    currentLanguage = LocalizedManager.language.Galician;
                    break;
            }
        }
        else
        {
            // With no saved choice, the index keeps its default of 0, which matches Spanish.
            currentLanguage = LocalizedManager.language.Spanish;
        }
        notifyLanguageChange();

    }
}
