/*
 * Holds the sprites for the time-speed buttons (pause, slow, play, fast and fastest, each with
 * inactive, hover and active states) and the textures for the time divider, weather and
 * temperature indicators. It also offers a number-to-text lookup. The shared instance is fetched
 * lazily from the UI manager under a fixed asset key and then cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class StatusUIAssets : UIAssets
{
    public StatusUIAssets(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public Sprite timePauseInactive;
    public Sprite timePauseHover;
    public Sprite timePauseActive;
    public Sprite timeSlowInactive;
    public Sprite timeSlowHover;
    public Sprite timeSlowActive;
    public Sprite timePlayInactive;
    public Sprite timePlayHover;
    public Sprite timePlayActive;
    public Sprite timeFastInactive;
    public Sprite timeFastHover;
    public Sprite timeFastActive;
    public Sprite timeFastestInactive;
    public Sprite timeFastestHover;
    public Sprite timeFastestActive;

    public Texture2D timeDivider;
    public Texture2D weatherCloudy;
    public Texture2D weatherRain;
    public Texture2D weatherSun;
    public Texture2D tempCool;
    public Texture2D tempWarm;
    public Texture2D tempHot;

    private List<string> numberText;

    /// <summary>
    /// Numbers below the list's count are served from the list; any larger number falls back to its
    /// ToString form.
    /// </summary>
    public string NumberText(int number)
    {
        if (number < numberText.Count)
            return numberText[number];
        return number.ToString();
    }

    private static StatusUIAssets instance;
    public static StatusUIAssets Instance
    {
        get
        {
            // The "as" cast yields null if the registered assets are not of this type, and then
            // the lookup is retried on the next access.
            if (instance == null)
                instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.Status") as StatusUIAssets;
            return instance;
        }
    }
}
