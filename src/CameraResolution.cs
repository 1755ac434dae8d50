/*
 * Keeps the camera viewport at a 16:9 aspect by letterboxing or pillarboxing it whenever the
 * screen size changes, checked at Start and every frame. Outside the editor, before each cull the
 * main camera is briefly set to the full screen and cleared to black, so the bars stay black.
 */
using UnityEngine;

public class CameraResolution : MonoBehaviour
{

    // creo variables de coordenadas de pantalla para no cambiar la camara
    // si la relacion de aspecto es la misma
    int ScreenSizeX;
    int ScreenSizeY;
    void RescaleCamera()
    {
        // Skips the work when the size matches the last one handled; both fields start at zero, so
        // the first call rescales.
        if (Screen.width == ScreenSizeX && Screen.height == ScreenSizeY)
        {
            return;
        }

        float targetaspect = 16.0f / 9.0f;
        float windowaspect = (float)Screen.width / (float)Screen.height;
        float scaleheight = windowaspect / targetaspect;
        Camera c = GetComponent<Camera>();
        // Example: a 4:3 window gives 1.333 / 1.778 = 0.75, so the height is 0.75 with y 0.125 and
        // bars above and below; wider windows take the else branch and get side bars.
        if (scaleheight < 1.0f)
        {
            Rect rect = c.rect;
            rect.width = 1.0f;
            rect.height = scaleheight;
            rect.x = 0;
            rect.y = (1.0f - scaleheight) / 2.0f;
            c.rect = rect;
        }
        else
        {
            float scalewidth = 1.0f / scaleheight;
            Rect rect = c.rect;
            rect.width = scalewidth;
            rect.height = 1.0f;
            rect.x = (1.0f - scalewidth) / 2.0f;
            rect.y = 0;
            c.rect = rect;
        }
        ScreenSizeX = Screen.width;
        ScreenSizeY = Screen.height;
    }
    void OnPreCull()
    {
        if (Application.isEditor)
            return;
        Rect wp = Camera.main.rect;
        Rect nr = new Rect(0, 0, 1, 1);
        Camera.main.rect = nr;
        GL.Clear(true, true, Color.black);

        Camera.main.rect = wp;

    }
    private void Start()
    {
        RescaleCamera();
    }

    // Update is called once per frame
    void Update()
    {
        RescaleCamera();
    }
}
