/*
 * Shows the sprite whose array index matches the manager's current language enum value.
 */
using UnityEngine;
using UnityEngine.UI;

public class LocalizedImage : MonoBehaviour
{

    public Sprite[] images;

    public void OnLanguagechange()
    {
        GetComponent<Image>().sprite = images[(int)LocalizedManager.instance.currentLanguage];
    }
}
