/*
 * Builds and keeps current a status panel with game speed buttons, a clock, the calendar date,
 * temperature and weather. Start lays out the widgets once inside the window and keeps the ones
 * that change in fields. Refresh, called from Update on every frame, rereads TimeManager and
 * WeatherManager and rewrites labels, textures and button states. The five speed buttons map to
 * speeds 0 through 4 in the order pause, slow, normal, fast, fastest, and UpdateTimeButton derives
 * each button's highlighted and usable state from that number. Start must run before Refresh,
 * because Refresh dereferences the widget fields that Start creates.
 */
using UnityEngine;
using TMPro;
using System.Globalization;

public class UIStatusWindowContents : UIWindowContents
{
    /// <summary>
    /// Scroll artwork drawn behind the contents; Start sets the window's own color to clear so this
    /// sprite is the visible background.
    /// </summary>
    private UISpriteBehavior backgroundSprite;

    private UIImageBehavior leftScroll;
    private UIImageBehavior rightScroll;
    
    private UIImageBehavior topTimeSplit;
    private UIImageBehavior bottomTimeSplit;
    
    /// <summary>
    /// Speed buttons; Refresh passes them to UpdateTimeButton with speeds 0, 1, 2, 3 and 4 in this
    /// declaration order.
    /// </summary>
    private UIButtonBehavior timePause;
    private UIButtonBehavior timeSlow;
    private UIButtonBehavior timePlay;
    private UIButtonBehavior timeFast;
    private UIButtonBehavior timeFastest;
    
    /// <summary>
    /// The day label shows an ordinal built from the day number, the year label the raw year value,
    /// and the time label hours and minutes.
    /// </summary>
    private UILabelBehavior day;
    private UILabelBehavior year;
    private UILabelBehavior time;

    /// <summary>
    /// Refresh swaps these textures: the thermometer by temperature band, the weather icon by
    /// precipitation.
    /// </summary>
    private UIImageBehavior thermometer;
    private UIImageBehavior weather;

    private UILabelBehavior temperature;

    /// <summary>
    /// Right-hand column: the year within the cycle and the season name, both copied straight from
    /// TimeManager.
    /// </summary>
    private UILabelBehavior cycleYear;
    private UILabelBehavior season;
    
    /// <summary>
    /// Sets one speed button's highlight, usability and tooltip from TimeManager. Pause (0) and
    /// normal (2) only need permission to pause or unpause, while slow, fast and fastest need full
    /// time control. A button is usable only when softPauseStack is 0 and either that permission
    /// holds or its speed is already current, so the active button stays usable even when changes
    /// are otherwise barred. For example, with softPauseStack at 1 every button is unusable
    /// whatever the permissions.
    /// </summary>
    private void UpdateTimeButton(UIButtonBehavior button, int speed)
    {
        var usableWhenPaused = false;
        
        //Only if can pause/play:
        if (speed == 0 || speed == 2)
        {
            usableWhenPaused = Manager<TimeManager>.Instance.CanPauseUnpause();
        }
        else //Everything else requires actual control:
        {
            usableWhenPaused = Manager<TimeManager>.Instance.CanControlTime();
        }
        
        // Highlights only the button whose speed equals currentSpeed; if currentSpeed lies outside
        // 0 to 4, none is highlighted.
        button.SetActivated(Manager<TimeManager>.Instance.currentSpeed == speed);
        button.SetUsable(
            Manager<TimeManager>.Instance.softPauseStack == 0 && 
            (usableWhenPaused || Manager<TimeManager>.Instance.currentSpeed == speed)
        );
        //Forcefully keep tooltips... while in the inventory shutdown submenu menu level, the buttons get
        //"usable" set to false causing them to wrongfully forget their tooltip behavior which we won't
        //notice since the tooltip previously displayed hides as we move the mouse
        button.SetWantsTooltips(button.usable); 
    }
    
    /// <summary>
    /// Builds the layout once: the speed button row, the clock row, then a three-column row of
    /// date, weather and cycle. The label texts given here are only initial content, and Refresh
    /// overwrites them on the first Update.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        
        // Transparent so that the scroll sprite added next is the visible background.
        window.SetColor(Color.clear);
        window.SetChildAlignment(TextAnchor.MiddleCenter);
        window.SetPadding(new RectOffset(8, 8, 22, 12));
        window.SetSpacing(4);
        
        backgroundSprite = (UISpriteBehavior)Manager<UIManager>.Instance.AddSprite(window, Manager<UIManager>.Instance.sharedAssets.scroll)
            .Stretch(new RectOffset(-6, -6, -6, -12));
        
        var topTimerGrid = Manager<UIManager>.Instance.AddHorizontalGroup(window)
            .SetChildAlignment(TextAnchor.MiddleCenter).SetPadding(new RectOffset(0, 0, 0, 2)).SetSpacing(12);

        // Each speed button is bound to its TimeManager hotkey and given inactive, hover and
        // active sprites. The tooltip lambda looks up the bound key name when it runs, so it shows
        // the current key binding rather than the one in force at Start.
        timePause = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(topTimerGrid, null, Manager<TimeManager>.Instance.PauseHotkey)
            .SetButton(StatusUIAssets.Instance.timePauseInactive).SizeButtonToTexture().SetStateSprites(
                StatusUIAssets.Instance.timePauseInactive, StatusUIAssets.Instance.timePauseHover, StatusUIAssets.Instance.timePauseActive)
            .SetTooltipProvider((popup) =>
            {
                TextTooltipWindowContents.InstanceTooltip(popup,
                    Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Time.Pause", true, true) +
                    " " + "Toggle Pause"
                    );
            });

        timeSlow = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(topTimerGrid, null, Manager<TimeManager>.Instance.SlowHotkey)
            .SetButton(StatusUIAssets.Instance.timeSlowInactive).SizeButtonToTexture().SetStateSprites(
                StatusUIAssets.Instance.timeSlowInactive,
                StatusUIAssets.Instance.timeSlowHover,
                StatusUIAssets.Instance.timeSlowActive)
            .SetTooltipProvider((popup) =>
            {
                TextTooltipWindowContents.InstanceTooltip(popup,
                    Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Time.Slow", true, true) +
                    " " + "Slow Speed"
                );
            });
        
        timePlay = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(topTimerGrid, null, Manager<TimeManager>.Instance.NormalHotkey)
            .SetButton(StatusUIAssets.Instance.timePlayInactive).SizeButtonToTexture().SetStateSprites(
                StatusUIAssets.Instance.timePlayInactive, StatusUIAssets.Instance.timePlayHover, StatusUIAssets.Instance.timePlayActive)
            .SetTooltipProvider((popup) =>
            {
                TextTooltipWindowContents.InstanceTooltip(popup,
                    Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Time.Normal", true, true) +
                    " " + "Normal Speed"
                );
            });
        
        timeFast = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(topTimerGrid, null, Manager<TimeManager>.Instance.FastHotkey)
            .SetButton(StatusUIAssets.Instance.timeFastInactive).SizeButtonToTexture().SetStateSprites(
                StatusUIAssets.Instance.timeFastInactive, StatusUIAssets.Instance.timeFastHover, StatusUIAssets.Instance.timeFastActive)
            .SetTooltipProvider((popup) =>
            {
                TextTooltipWindowContents.InstanceTooltip(popup,
                    Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Time.Fast", true, true) +
                    " " + "Fast Speed"
                );
            });
        
        timeFastest = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(topTimerGrid, null, Manager<TimeManager>.Instance.FastestHotkey)
            .SetButton(StatusUIAssets.Instance.timeFastestInactive).SizeButtonToTexture().SetStateSprites(
                StatusUIAssets.Instance.timeFastestInactive, StatusUIAssets.Instance.timeFastestHover, StatusUIAssets.Instance.timeFastestActive)
            .SetTooltipProvider((popup) =>
            {
                TextTooltipWindowContents.InstanceTooltip(popup,
                    Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Time.VeryFast", true, true) +
                    " " + "Fastest Speed"
                );
            });

        // Clock row: the time label sits between two divider images, and FlipX mirrors the right
        // one so the pair frames the text symmetrically.
        var clockLayout = Manager<UIManager>.Instance.AddHorizontalGroup(window)
            .SetChildAlignment(TextAnchor.MiddleCenter);
        
        var timeLeft = Manager<UIManager>.Instance.AddImage(clockLayout, StatusUIAssets.Instance.timeDivider);
        time = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(clockLayout, "09:26")
            .SetFont(ManagerBehavior.Instance.texturina).SetAlignment(TextAlignmentOptions.Center).SetFontSize(18)
            .SetFontColor(Manager<UIManager>.Instance.sharedAssets.defaultColor)
            .SetHeight(20).SetWidth(56);
        var timeRight = Manager<UIManager>.Instance.AddImage(clockLayout, StatusUIAssets.Instance.timeDivider).FlipX();
        
        // Middle row with three columns: the date on the left, the thermometer with the weather
        // icon and temperature in the centre, and the cycle year with the season on the right.
        var middleLayout = Manager<UIManager>.Instance.AddHorizontalGroup(window)
            .SetSpacing(2)
            .SetChildAlignment(TextAnchor.MiddleCenter);

        var dateLayout = Manager<UIManager>.Instance.AddVerticalGroup(middleLayout)
            .SetSpacing(2);

        day = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(dateLayout, "2nd Day of").SetAlignment(TextAlignmentOptions.Center)
            .SetFontSize(10).SetFontColor(Manager<UIManager>.Instance.sharedAssets.accentColor).SetHeight(14).SetWidth(90);
        year = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(dateLayout, "389")
            .SetFont(ManagerBehavior.Instance.texturina).SetAlignment(TextAlignmentOptions.Center)
            .SetFontSize(14).SetFontColor(Manager<UIManager>.Instance.sharedAssets.defaultColor).SetWidth(90);

        var tempLayout = Manager<UIManager>.Instance.AddVerticalGroup(middleLayout)
            .SetChildAlignment(TextAnchor.MiddleCenter);

        var tempSplit = Manager<UIManager>.Instance.AddHorizontalGroup(tempLayout)
            .SetChildAlignment(TextAnchor.MiddleCenter)
            .SetSpacing(2);

        // Starts on the cool thermometer and the sun icon; Refresh replaces both textures to match
        // the current weather.
        thermometer = Manager<UIManager>.Instance.AddImage(tempSplit, StatusUIAssets.Instance.tempCool, true, 1.25f);

        var weatherSplit = Manager<UIManager>.Instance.AddVerticalGroup(tempSplit)
            .SetChildAlignment(TextAnchor.MiddleCenter)
            .SetSpacing(2);
        
        weather = Manager<UIManager>.Instance.AddImage(weatherSplit, StatusUIAssets.Instance.weatherSun, true, 1.25f);

        // Overflow mode lets text wider than the 20-unit width, such as a negative or three-digit
        // temperature, extend past the label bounds.
        temperature = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(weatherSplit, "22°")
            .SetFont(ManagerBehavior.Instance.texturina).SetFontSize(14).SetAlignment(TextAlignmentOptions.Left)
            .SetFontColor(Manager<UIManager>.Instance.sharedAssets.defaultColor).SetOverflowMode(TextOverflowModes.Overflow)
            .SetWidth(20).SetHeight(14);

        var cycleLayout = Manager<UIManager>.Instance.AddVerticalGroup(middleLayout)
            .SetSpacing(2);

        cycleYear = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(cycleLayout, "1st Year of").SetAlignment(TextAlignmentOptions.Center)
            .SetFontSize(10).SetFontColor(Manager<UIManager>.Instance.sharedAssets.accentColor).SetHeight(14).SetWidth(90);
        season = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(cycleLayout, "Harvest")
            .SetFont(ManagerBehavior.Instance.texturina).SetAlignment(TextAlignmentOptions.Center)
            .SetFontSize(14).SetFontColor(Manager<UIManager>.Instance.sharedAssets.defaultColor).SetWidth(90);
    }

    /// <summary>
    /// Rereads all displayed state. Because Update calls it every frame, the panel follows speed,
    /// clock and weather changes without any event wiring.
    /// </summary>
    public override void Refresh()
    {
        base.Refresh();
        
        UpdateTimeButton(timePause, 0);
        UpdateTimeButton(timeSlow, 1);
        UpdateTimeButton(timePlay, 2);
        UpdateTimeButton(timeFast, 3);
        UpdateTimeButton(timeFastest, 4);

        // The hour is unpadded and the minute zero-padded, both with invariant formatting, so hour
        // 9 and minute 5 show as 9:05.
        time.SetText(Manager<TimeManager>.Instance.hour.ToString("0", NumberFormatInfo.InvariantInfo) + ":" + 
                     Manager<TimeManager>.Instance.minute.ToString("00", NumberFormatInfo.InvariantInfo));
        // NumberText is given the day value minus one, so day 1 is passed as 0.
        day.SetText(StatusUIAssets.Instance.NumberText((int)Manager<TimeManager>.Instance.day-1) + " Day of");
        year.SetText(Manager<TimeManager>.Instance.year.ToString());
        //These next lines are deliberately crude:
        cycleYear.SetText("Year " + Manager<TimeManager>.Instance.cycleYear + " of");
        season.SetText(Manager<TimeManager>.Instance.season);

        // The shown temperature is rounded to a whole degree; for example, 22.4 shows as 22°.
        temperature.SetText(Mathf.RoundToInt(Manager<WeatherManager>.Instance.temperature) + "°");
        // The bands use strict greater-than: above 25 is hot, above 10 up to and including 25 is
        // warm, and 10 or below is cool. For example, exactly 25.0 shows the warm thermometer.
        if (Manager<WeatherManager>.Instance.temperature > 25.0) //Hot
        {
            //Yes this is crude.
            thermometer.SetTexture(StatusUIAssets.Instance.tempHot);
        }
        else if (Manager<WeatherManager>.Instance.temperature > 10.0) //Warm
        {
            thermometer.SetTexture(StatusUIAssets.Instance.tempWarm);
        }
        else //Cold
        {
            thermometer.SetTexture(StatusUIAssets.Instance.tempCool);
        }
        // The rain icon appears only when precipitation strictly exceeds the threshold; an equal
        // value still shows sun.
        if (Manager<WeatherManager>.Instance.precipitation > Manager<WeatherManager>.Instance.precipitationThreshold) //Rain
        {
            weather.SetTexture(StatusUIAssets.Instance.weatherRain);
        }
        else //Sun
        {
            weather.SetTexture(StatusUIAssets.Instance.weatherSun);
        }
    }

    /// <summary>
    /// Refreshes every frame after the base update, keeping the display in step with TimeManager
    /// and WeatherManager.
    /// </summary>
    protected override void Update()
    {
        base.Update();
        Refresh();
    }
}
