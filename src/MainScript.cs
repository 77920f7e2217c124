/*
 * Runs an Ink-driven visual novel screen: inkWrap supplies lines, tags and choices, and this
 * component shows them in either a dream layout or an awake (day/night) layout, with fades between
 * every step. A key press or goMouseDetect reaches MoveOnInput, which calls NextLine; NextLine
 * sends a tagged line through CheckTag to a transition or colour change, an untagged line to
 * DisplayNextLine, and an empty line to the choice buttons, whose selection comes back through
 * MakeChoice. Every fade or counter coroutine holds a flag in blistFading while it runs, and
 * CheckFading over that pool both sequences the transitions and blocks choosing, saving and
 * loading mid-animation. Save writes the choice indices plus the setting, colour, time and date
 * captured at the last choice to a JSON file, and Load replays those choices into inkWrap before
 * rebuilding the scene.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.IO;

/// <summary>
/// Lives on one scene object; all of its state starts over when the scene is reloaded by
/// RestartGame or the End tag.
/// </summary>
public class MainScript : MonoBehaviour {

    [SerializeField] private InkWrapper inkWrap;

    [SerializeField] private Text txtDay;
    [SerializeField] private Text txtDream;
    [SerializeField] private Text txtTime;
    [SerializeField] private Text txtDate;

    [SerializeField] private Image imgFadeCover;
    [SerializeField] private Image imgDayBG;
    [SerializeField] private Image imgDreamBG;
    [SerializeField] private Image imgDreamWhite;

    [SerializeField] private GameObject goDreamLayout;
    [SerializeField] private GameObject goDreamBGs;
    [SerializeField] private GameObject goAwakeLayout;
    [SerializeField] private GameObject goAwakeBGs;

    /// <summary>
    /// Choice buttons for each layout; Initialize caches their Image and Text components by index,
    /// so each button needs an Image on itself and a Text below it, and the cached lists share
    /// these lists' order.
    /// </summary>
    [SerializeField] private List<GameObject> golistDayButtons;
    [SerializeField] private List<GameObject> golistDreamButtons;

    [SerializeField] private GameObject goTitle;
    [SerializeField] private GameObject goMouseDetect;
    [SerializeField] private GameObject goScriptLog;
    [SerializeField] private Text txtScriptLog;
    [SerializeField] private GameObject goLogButtonDay;
    [SerializeField] private GameObject goLogButtonDream;
    [SerializeField] private GameObject goTitleButtons;
    [SerializeField] private Image imgSpecialBG;
    [SerializeField] private Sprite sprCafeBG;
    [SerializeField] private Sprite sprCredits;

    [SerializeField] private Image imgSaveIcon;

    /// <summary>
    /// Point at either the day or the dream lists, depending on whether FlipDay or FlipDream ran
    /// last; DisplayNextChoice and ResetChoice work only through these.
    /// </summary>
    private List<GameObject> golistCurrentButtons;
    private List<Image> imglistCurrentButtons;
    private List<Text> txtlistCurrentButtons;

    private List<Image> imglistDayButtons = new List<Image>();
    private List<Text> txtlistDayButtons = new List<Text>();

    private List<Image> imglistDreamButtons = new List<Image>();
    private List<Text> txtlistDreamButtons = new List<Text>();

    /// <summary>
    /// Text that story lines are written to and faded: txtDay after FlipDay, txtDream after
    /// FlipDream.
    /// </summary>
    private Text txtCurrent;
    /// <summary>
    /// Set by MoveOnInput or Load to end the running WaitForInput loop.
    /// </summary>
    private bool bInput;

    /// <summary>
    /// Alpha change per frame for DoFade and RepeatDayNightFade; a full 0-to-1 fade takes 34 frames
    /// (34 × 0.03 = 1.02).
    /// </summary>
    private float fFadeInc = 0.03f;

    /// <summary>
    /// Calendar tables filled in Initialize: month lengths with no leap day, so day-of-year values
    /// run 0 to 364, and weekday index 0 is the weekday that Jan 1st gets.
    /// </summary>
    private List<int> ilMonthDays = new List<int>();
    private List<string> slWeekdays = new List<string>();
    private List<string> slMonthNames = new List<string>();
    /// <summary>
    /// Most lines the backlog keeps; AddLogLine drops the oldest beyond this.
    /// </summary>
    private int iLogMax = 10;
    /// <summary>
    /// Records which layout's log button StartLog hid, so ExitLog shows that same one again.
    /// </summary>
    private bool bLogDay;

    /// <summary>
    /// Alpha the white dream overlay fades up to for the White tag, and is set to directly when a
    /// save with that colour is loaded.
    /// </summary>
    private float fWhiteTarget = .73f;

    /// <summary>
    /// Pool of busy flags: GetFadeIndex hands out a free slot, the coroutine sets it true at once
    /// and clears it when done, and CheckFading reports whether any slot is still true.
    /// </summary>
    [SerializeField] private List<bool> blistFading = new List<bool>();

    private int iState = 2; // 0 - Day, 1 - Night, 2- Dream
    /// <summary>
    /// Pending time and date from Time/Date tags; ChangeText applies them when the next line is
    /// shown, and the counters clear them once they finish.
    /// </summary>
    private string sNewTime = string.Empty;
    private string sNewDate = string.Empty;
    /// <summary>
    /// Glue buffer: lines tagged Glue pile up here with a blank line after each, and are shown
    /// together with the next displayed line.
    /// </summary>
    private string sCurrentLine = string.Empty;

    /// <summary>
    /// True until the first input, which plays the opening fade instead of advancing the story;
    /// Load clears it.
    /// </summary>
    private bool bStart = true;
    /// <summary>
    /// Set while a Cafe or Credits screen is up, so the next Day or Night tag always gets a full
    /// DayTransition.
    /// </summary>
    private bool bSpecial;

    private List<string> slLog = new List<string>();

    /// <summary>
    /// Every accepted choice index in order; Save stores it and Load replays it through inkWrap.
    /// </summary>
    private List<int> ilChoices = new List<int>();

    /// <summary>
    /// sNext* follow the story as tags are read, and MakeChoice copies them into sCurrent*, so a
    /// save holds the state at the last choice, which matches the choices replayed on load.
    /// </summary>
    private string sCurrentSetting = string.Empty;
    private string sCurrentColor = string.Empty;
    private string sCurrentTime = string.Empty;
    private string sCurrentDate = string.Empty;
    private string sNextSetting = string.Empty;
    private string sNextColor = string.Empty;
    private string sNextTime = string.Empty;
    private string sNextDate = string.Empty;

    private void Awake()
    {
        // Forces a 1024×768 window before Start runs.
        Screen.SetResolution(1024, 768, false);
    }

    // Use this for initialization
    void Start () {
        // Initialize must run first: it caches the button components and picks the layout that the
        // first input depends on.
        Initialize();
        StartCoroutine(WaitForInput());
	}

    // INITIALIZE - this is where we prepare the object buttons!
    // GRABS ALL THE IMAGES AND SETS THEM TO 0 ALPHA, SO THEY SHOW UP LATER!
    private void Initialize()
    {
        // # of Days in order of Jan, Feb, etc.
        ilMonthDays.Add(31);
        ilMonthDays.Add(28);
        ilMonthDays.Add(31);
        ilMonthDays.Add(30);
        ilMonthDays.Add(31);
        ilMonthDays.Add(30);
        ilMonthDays.Add(31);
        ilMonthDays.Add(31);
        ilMonthDays.Add(30);
        ilMonthDays.Add(31);
        ilMonthDays.Add(30);
        ilMonthDays.Add(31);

        // Month Name Strings
        slMonthNames.Add("Jan");
        slMonthNames.Add("Feb");
        slMonthNames.Add("Mar");
        slMonthNames.Add("Apr");
        slMonthNames.Add("May");
        slMonthNames.Add("Jun");
        slMonthNames.Add("July");
        slMonthNames.Add("Aug");
        slMonthNames.Add("Sep");
        slMonthNames.Add("Oct");
        slMonthNames.Add("Nov");
        slMonthNames.Add("Dec");

        // Weekday Name Strings
        slWeekdays.Add("Sun");
        slWeekdays.Add("Mon");
        slWeekdays.Add("Tue");
        slWeekdays.Add("Wed");
        slWeekdays.Add("Thu");
        slWeekdays.Add("Fri");
        slWeekdays.Add("Sat");
        
        // Hides every day button and zeroes its image and text alpha, so DisplayNextChoice can
        // later fade them in from nothing.
        for (int i = 0; i < golistDayButtons.Count; i++)
        {
            GameObject goButton = golistDayButtons[i];
            Image imgButton = goButton.GetComponent<Image>();
            Text txtButton = goButton.GetComponentInChildren<Text>();

            Color clrFade = imgButton.color;
            clrFade.a = 0;
            imgButton.color = clrFade;

            clrFade = txtButton.color;
            clrFade.a = 0;
            txtButton.color = clrFade;

            imglistDayButtons.Add(imgButton);
            txtlistDayButtons.Add(txtButton);
            goButton.SetActive(false);
        }

        // GetComponentInChildren skips inactive objects, so the dream layout is switched on before
        // its buttons' Text components are looked up.
        goDreamLayout.SetActive(true);

        for (int i = 0; i < golistDreamButtons.Count; i++)
        {
            GameObject goButton = golistDreamButtons[i];
            Image imgButton = goButton.GetComponent<Image>();
            Text txtButton = goButton.GetComponentInChildren<Text>();

            Color clrFade = imgButton.color;
            clrFade.a = 0;
            imgButton.color = clrFade;

            clrFade = txtButton.color;
            clrFade.a = 0;
            txtButton.color = clrFade;

            imglistDreamButtons.Add(imgButton);
            txtlistDreamButtons.Add(txtButton);
            goButton.SetActive(false);
        }

        // The game opens in the dream layout, with iState 2 and the dream buttons current.
        FlipDream();

        // Until the first choice, the state to save is the opening: the dream, with the scene's
        // clock and calendar.
        sCurrentSetting = sNextSetting = "Dream";
        sCurrentTime = sNextTime = txtTime.text;
        sCurrentDate = sNextDate = txtDate.text;

        // Stays hidden behind the title; InitialWhite shows it once the title has faded away.
        goLogButtonDream.SetActive(false);

        // Shows the title buttons only when a save file already exists.
        CheckLoad();

    }

    /// <summary>
    /// Pulls the next line and its tags from inkWrap, and acts only on the first tag.
    /// </summary>
    private void NextLine()
    {
        string sNextLine = inkWrap.GetLine();
        List<string> slistTags = inkWrap.GetTags();

        // An empty line means the story is at a choice: the buttons are shown if inkWrap offers
        // any, and if it offers none, nothing is started here.
        if (sNextLine == string.Empty)
        {
            List<string> slistChoices = inkWrap.GetChoices();

            if (slistChoices.Count != 0)
            {
                StartCoroutine(DisplayNextChoice(slistChoices));
            }
        }
        else
        {

            if (slistTags.Count > 0)
            {
                string sTag = slistTags[0];
                // A tagged line goes through CheckTag, which picks the transition and decides
                // whether the line is shown at all.
                CheckTag(sTag, sNextLine);
            }
            else
            {
                StartCoroutine(DisplayNextLine(sNextLine));
            }
        }
    }

    private void RestartGame()
    {
        // Reloads the active scene by build index, which rebuilds this component and all of its
        // state; the End tag does the same inline.
        SceneManager.LoadSceneAsync(SceneManager.GetActiveScene().buildIndex);
    }

    // Check the tags and employ the appropriate functions.
    private void CheckTag(string sTag, string sLine)
    {
        // Time, Date and Glue only store their line and pull the next one at once, so a run of
        // them is handled within one call. The other listed tags each start one coroutine that
        // shows the line and ends by waiting for input, except End, which reloads the scene. A tag
        // not listed here starts nothing.
        switch (sTag)
        {
            case "Time":
                sNewTime = sLine;
                NextLine();
                break;
            case "Date":
                sNewDate = sLine;
                NextLine();
                break;
            case "Day":

                // From Night (iState 1) the awake layout stays, and only the day background fades
                // in under the new line. From Dream, from Day, or after a Cafe or Credits screen,
                // a full white-covered DayTransition runs. When a date change is pending, the fade
                // is skipped because ChangeDate's flicker ends by matching the background to
                // iState, which is set here first.
                sNextSetting = "Day";
                if (bSpecial)
                {
                    StartCoroutine(DayTransition(sLine, true));
                }
                else if (iState == 1)
                {
                    iState = 0;
                    if (sNewDate == string.Empty)
                    {
                        StartCoroutine(DoFade(imgDayBG, true));
                    }
                    StartCoroutine(DisplayNextLine(sLine));
                }
                else
                {
                    StartCoroutine(DayTransition(sLine, true));
                }
                break;
            // Mirrors Day: from Day the background fades out in place; otherwise a black-covered
            // DayTransition sets iState to 1.
            case "Night":
                sNextSetting = "Night";

                if (bSpecial)
                {
                    StartCoroutine(DayTransition(sLine, false));
                }
                else if (iState == 0)
                {
                    iState = 1;
                    if (sNewDate == string.Empty)
                    {
                        StartCoroutine(DoFade(imgDayBG, false));
                    }
                    StartCoroutine(DisplayNextLine(sLine));
                }
                else
                {
                    StartCoroutine(DayTransition(sLine, false));
                }
                break;
            case "Dream":

                // Always a full black fade, and DreamTransition also resets the dream colour to
                // plain white.
                sNextSetting = "Dream";

                StartCoroutine(DreamTransition(sLine));

                break;
            // The glued line is neither shown nor logged on its own; DisplayNextLine puts the
            // buffer in front of the next line, so it reaches the log as part of that entry.
            case "Glue":
                Debug.Log("Glue-ing line: " + sLine);

                sCurrentLine += sLine + "\n\n";
                NextLine();

                break;
            case "White":
                // White tints the background white and fades the translucent white overlay in,
                // while every other colour tag fades the overlay out. The RGB values in these
                // cases are repeated in LoadProcess, and both places must be changed together.
                sNextColor = "White";

                Color clrWhite = Color.white;
                DreamColor(clrWhite,true);
                StartCoroutine(DisplayNextLine(sLine));

                break;
            case "Dark":

                sNextColor = "Dark";

                Color clrDGrey1 = new Color(0.6f, 0.6f, 0.6f);
                DreamColor(clrDGrey1);
                StartCoroutine(DisplayNextLine(sLine));
                break;
            case "Red":

                sNextColor = "Red";

                Color clrRed = new Color(1, 0, 0);
                DreamColor(clrRed);
                StartCoroutine(DisplayNextLine(sLine));
                break;
            // Normal clears the saved colour, so a later load leaves the dream background's colour
            // as it is.
            case "Normal":
                sNextColor = string.Empty;

                Color clrNormal = Color.white;
                DreamColor(clrNormal);
                StartCoroutine(DisplayNextLine(sLine));
                break;
            case "Dark2":

                sNextColor = "Dark2";

                Color clrDGrey2 = new Color(0.35f, 0.35f, 0.35f);
                DreamColor(clrDGrey2);
                StartCoroutine(DisplayNextLine(sLine));
                break;
            case "Green":

                sNextColor = "Green";

                Color clrGreen = new Color(.6f, 1,.6f);
                DreamColor(clrGreen);
                StartCoroutine(DisplayNextLine(sLine));
                break;
            case "Blue":

                sNextColor = "Blue";

                Color clrBlue = new Color(.6f, .7f, 1);
                DreamColor(clrBlue);
                StartCoroutine(DisplayNextLine(sLine));
                break;
            case "Yellow":

                sNextColor = "Yellow";

                Color clrYellow = new Color(1,1,0);
                DreamColor(clrYellow);
                StartCoroutine(DisplayNextLine(sLine));
                break;
            case "Pink":

                sNextColor = "Pink";

                Color clrPink = new Color(1,.2f,.58f);
                DreamColor(clrPink);
                StartCoroutine(DisplayNextLine(sLine));
                break;
            // Cafe records its own setting for saves; Credits does not, so a save keeps the
            // setting from before it.
            case "Cafe":
                sNextSetting = "Cafe";

                StartCoroutine(SpecialTransition(sLine, sprCafeBG,true));
                break;
            case "Credits":
                StartCoroutine(SpecialTransition(sLine,sprCredits, false));
                break;
            // The scene is reloaded at once, and the line carried by this tag is never shown.
            case "End":
                Debug.Log("Restarting");

                SceneManager.LoadSceneAsync(SceneManager.GetActiveScene().buildIndex);
                break;
        }
    }

    /// <summary>
    /// Starts the background tint and the overlay fade together; both claim fade slots, so anything
    /// waiting on CheckFading waits for the slower one.
    /// </summary>
    private void DreamColor(Color clrNew, bool bWhite = false)
    {
        StartCoroutine(DreamColorFade(clrNew.r, clrNew.g, clrNew.b));
        StartCoroutine(DreamWhiteFade(bWhite));
    }

    /// <summary>
    /// Moves the overlay alpha 0.02 per frame toward fWhiteTarget or 0 and clamps it there; going
    /// from 0 to 0.73 takes 37 frames. Starting at the target still holds the slot for one frame.
    /// </summary>
    IEnumerator DreamWhiteFade(bool bFadeIn = true)
    {
        Color clrCurrent = imgDreamWhite.color;
        float fCurrentA = clrCurrent.a;
        float fIncrement = .02f;

        int iFade = GetFadeIndex();
        blistFading[iFade] = true;

        while (blistFading[iFade])
        {
            if (bFadeIn)
            {
                fCurrentA += fIncrement;
                if (fCurrentA >= fWhiteTarget)
                {
                    fCurrentA = fWhiteTarget;
                    blistFading[iFade] = false;
                }
            }
            else
            {
                fCurrentA -= fIncrement;
                if (fCurrentA <= 0)
                {
                    fCurrentA = 0;
                    blistFading[iFade] = false;
                }
            }

            clrCurrent.a = fCurrentA;
            imgDreamWhite.color = clrCurrent;

            yield return null;
        }
    }

    /// <summary>
    /// Each channel's direction is fixed from its starting value, then every channel steps 0.02 per
    /// frame and clamps on reaching its target. Example: white to Red leaves r at 1 on the first
    /// frame, while g and b take 50 frames to reach 0.
    /// </summary>
    IEnumerator DreamColorFade(float fR, float fG, float fB)
    {

        Color clrCurrent = imgDreamBG.color;
        float fIncrement = .02f;

        float fCurrentR = clrCurrent.r;
        bool bRUp = false;
        // A channel already equal to its target counts as going down: its first step overshoots
        // and is clamped straight back, which marks it done.
        if (fCurrentR < fR)
        {
            bRUp = true;
        }
        float fCurrentG = clrCurrent.g;
        bool bGUp = false;
        if (fCurrentG < fG)
        {
            bGUp = true;
        }
        float fCurrentB = clrCurrent.b;
        bool bBUp = false;
        if (fCurrentB < fB)
        {
            bBUp = true;
        }

        bool bChangeR = true;
        bool bChangeG = true;
        bool bChangeB = true;

        int iFade = GetFadeIndex();
        blistFading[iFade] = true;

        while (blistFading[iFade])
        {
            if (bRUp)
            {
                fCurrentR += fIncrement;
                if (fCurrentR >= fR)
                {
                    fCurrentR = fR;
                    bChangeR = false;
                }
            }
            else
            {
                fCurrentR -= fIncrement;
                if (fCurrentR <= fR)
                {
                    fCurrentR = fR;
                    bChangeR = false;
                }
            }

            if (bGUp)
            {
                fCurrentG += fIncrement;
                if (fCurrentG >= fG)
                {
                    fCurrentG = fG;
                    bChangeG = false;
                }
            }
            else
            {
                fCurrentG -= fIncrement;
                if (fCurrentG <= fG)
                {
                    fCurrentG = fG;
                    bChangeG = false;
                }
            }

            if (bBUp)
            {
                fCurrentB += fIncrement;
                if (fCurrentB >= fB)
                {
                    fCurrentB = fB;
                    bChangeB = false;
                }
            }
            else
            {
                fCurrentB -= fIncrement;
                if (fCurrentB <= fB)
                {
                    fCurrentB = fB;
                    bChangeB = false;
                }
            }

            clrCurrent.r = fCurrentR;
            clrCurrent.g = fCurrentG;
            clrCurrent.b = fCurrentB;

            imgDreamBG.color = clrCurrent;

            yield return null;

            // Checked after the yield, so the final colour is on screen for a frame before the
            // slot is released.
            if (bChangeR == false && bChangeG == false && bChangeB == false)
            {
                blistFading[iFade] = false;
            }

        }
    }

    // Tell the INK Script what our choice was and go on to the next line
    public void MakeChoice(int iChoiceInd)
    {
        // Clicks during any fade are dropped, which also stops a second click while the buttons
        // are still fading in or out.
        if (!CheckFading())
        {
            // Only a choice that inkWrap accepts is recorded and commits the pending setting,
            // colour, time and date; a rejected index changes nothing here.
            if (inkWrap.MakeChoice(iChoiceInd))
            {
                ilChoices.Add(iChoiceInd);

                sCurrentSetting = sNextSetting;
                sCurrentColor = sNextColor;
                sCurrentTime = sNextTime;
                sCurrentDate = sNextDate;
                // The buttons fade out but stay active; the next DisplayNextChoice activates or
                // hides them again.
                ResetChoice();

                NextLine();

            }
        }
    }

    // Convert a time string (12:00) into time minutes (0 - 1440).
    private int TimeStringToInt(string sTime)
    {
        // Expects "h:mm am" or "h:mm pm": minutes come from the first two characters after the
        // colon, and am/pm from index 3 onward. Anything starting with T, such as "Time Unknown",
        // gives -1. Example: "3:45 pm" gives 720 + 3 × 60 + 45 = 945, and "12:30 am" gives 12 % 12
        // = 0 hours, so 30.
        int iTime = 0;

        if (sTime.StartsWith("T"))
        {
            iTime = -1;
        }
        else
        {

            string[] sTimes = sTime.Split(':');
            string sMorning = sTimes[1].Substring(3);
            string sMinutes = sTimes[1].Substring(0, 2);

            int iAddedMinutes = 0;
            if (sMorning.StartsWith("p"))
            {
                iAddedMinutes = 720;
            }

            int iHours = int.Parse(sTimes[0]) % 12 * 60;
            int iExtraMinutes = int.Parse(sMinutes);

            iTime = iAddedMinutes + iHours + iExtraMinutes;
        }
        return iTime;

    }

    // Convert an int into a Time String (12:00 pm)
    private string TimeIntToString(int iTime)
    {
        // Inverse of TimeStringToInt for 0–1439: 945 / 720 = 1 means pm, 945 % 720 = 225 gives
        // hour 3 and minutes 45, so "3:45 pm"; 30 is am with hour 0 shown as 12, so "12:30 am". -1
        // becomes "Time Unknown".
        string sTime;

        if (iTime == -1)
        {
            sTime = "Time Unknown";
        }
        else
        {
            string sArea, sHour, sMin;
            int iTimeDiv = (iTime / 720) * 720;
            sArea = "am";
            if (iTimeDiv > 0)
            {
                sArea = "pm";
            }

            iTime = iTime % 720;

            int iHour = iTime / 60;
            if (iHour == 0)
            {
                iHour = 12;
            }

            sHour = iHour.ToString();

            iTime = iTime % 60;
            sMin = iTime.ToString();
            if (iTime < 10)
            {
                sMin = "0" + sMin;
            }

            sTime = sHour + ":" + sMin + " " + sArea;
        }

        return sTime;

    }

    // Minutes from the first time forward to the second, wrapping past midnight.
    private int TimeCalcDifference(int iTime1, int iTime2)
    {
        // An unknown time (-1) counts as 3:00 am (180). A target earlier in the day is moved to
        // the next day: 1380 (11 pm) to 60 (1 am) gives 60 + 1440 − 1380 = 120.
        if (iTime1 == -1)
        {
            iTime1 = 180; // if time was not - 1, this loop would be 3x faster showing "time unknown"
        }
        if (iTime2 == -1)
        {
            iTime2 = 180;
        }

        if (iTime1 > iTime2)
        {
            iTime2 = iTime2 + 1440;
        }

        int iDiff = iTime2 - iTime1;
        return iDiff;
    }

    // Change the displayed time. Slow at first, then faster based on the remaining difference.
    IEnumerator ChangeTime()
    {
        // Holds a fade slot for the whole count, so CheckFading stays true and DisplayNextLine
        // keeps the new line hidden until the clock stops.
        int iFade = GetFadeIndex();
        blistFading[iFade] = true;

        // Set up all the variables for the loop

        int iOldTime = TimeStringToInt(txtTime.text);

        // A displayed "Time Unknown" starts the count from 3:00 am.
        if (iOldTime == -1)
        {
            iOldTime = 180;
        }

        int iNewTime = TimeStringToInt(sNewTime);

        int iDisplayTime = iOldTime;

        int iSpeed = 1;

        int iStartCount = 0;

        // Step the displayed time until it reaches the new time.
        while (iDisplayTime != iNewTime)
        {
            int iDiff = TimeCalcDifference(iDisplayTime, iNewTime);

            // The first 20 frames step one minute each; after that, each frame covers a twentieth
            // of the remaining gap, with at least one minute. With 280 minutes left the step is
            // 14, then 13, and so on. The step never exceeds the gap, so the loop lands exactly on
            // the target.
            if (iStartCount < 20)
            {
                iStartCount++;
            }
            else
            {
                iSpeed = Mathf.Max(iDiff / 20, 1);
            }
            iDisplayTime += iSpeed;
            // Wraps past midnight to keep the value in 0–1439.
            if (iDisplayTime >= 1440)
            {
                iDisplayTime = iDisplayTime - 1440;
            }

            // For an unknown target the count runs toward 3:00 am and stops as soon as it is
            // between 3:00 and 4:59 am, showing "Time Unknown" instead of a clock value.
            if (iNewTime == -1)
            {
                if (iDisplayTime >= 180 && iDisplayTime < 300)
                {
                    txtTime.text = "Time Unknown";
                    break;
                }
            }

            string sDisplayTime = TimeIntToString(iDisplayTime);
            txtTime.text = sDisplayTime;

            yield return null;

        }

        // Clears the pending time so the next ChangeText does not count again.
        sNewTime = string.Empty;
        blistFading[iFade] = false;

    }

    /// <summary>
    /// Expects three space-separated parts such as "Tue, Mar 3rd": the weekday is ignored, the
    /// month must match slMonthNames (an unmatched name counts as Jan), and the two-letter suffix
    /// is stripped from the day. Returns a zero-based day of the year: "Mar 3rd" gives 31 + 28 + (3
    /// − 1) = 61.
    /// </summary>
    private int DateStringToInt(string sDate)
    {
        int iDate = 0;
        int iMonth = 0;

        string sDay;

        string[] sDates = sDate.Split(' ');

        switch (sDates[1])
        {
            case "Jan":
                iMonth = 0;
                break;
            case "Feb":
                iMonth = 1;
                break;
            case "Mar":
                iMonth = 2;
                break;
            case "Apr":
                iMonth = 3;
                break;
            case "May":
                iMonth = 4;
                break;
            case "Jun":
                iMonth = 5;
                break;
            case "July":
                iMonth = 6;
                break;
            case "Aug":
                iMonth = 7;
                break;
            case "Sep":
                iMonth = 8;
                break;
            case "Oct":
                iMonth = 9;
                break;
            case "Nov":
                iMonth = 10;
                break;
            case "Dec":
                iMonth = 11;
                break;
        }

        sDay = sDates[2].Substring(0, (sDates[2].Length - 2));
        int iDay = int.Parse(sDay);

        for (int i = 0; i < iMonth; i++)
        {
            iDate += ilMonthDays[i];
        }

        iDate = iDate + (iDay - 1);

        return iDate;
    }

    /// <summary>
    /// The weekday comes only from the day number modulo 7, so day 0 is a Sunday and 61 % 7 = 5
    /// gives "Fri". Whole months are subtracted until the rest fits: 61 − 31 − 28 = 2 lands in Mar
    /// and is shown as day 3, giving "Fri, Mar 3rd".
    /// </summary>
    private string DateIntToString(int iDate)
    {
        string sDate = string.Empty;

        string sWeekday = slWeekdays[iDate % 7];

        string sMonth;
        string sDay;

        int iMonth = 0;

        while (iDate >= ilMonthDays[iMonth])
        {
            iDate = iDate - ilMonthDays[iMonth];
            iMonth++;
        }

        sMonth = slMonthNames[iMonth];
        sDay = (iDate + 1).ToString();

        // 11, 12 and 13 are exceptions to the last-digit rule, so 21 becomes 21st but 11 becomes
        // 11th.
        if (sDay == "11" || sDay == "12" || sDay == "13")
        {
            sDay = sDay + "th";
        }
        else if (sDay.EndsWith("1"))
        {
            sDay = sDay + "st";
        }
        else if (sDay.EndsWith("2"))
        {
            sDay = sDay + "nd";
        }
        else if (sDay.EndsWith("3"))
        {
            sDay = sDay + "rd";
        }
        else
        {
            sDay = sDay + "th";
        }

        sDate = sWeekday + ", " + sMonth + " " + sDay;

        return sDate;
    }

    /// <summary>
    /// Plain subtraction with no year wrap, so a later date gives a positive number of days.
    /// </summary>
    private int DateCalcDifference(int iDate1, int iDate2)
    {

        int iDiff = iDate2 - iDate1;

        return iDiff;
    }

    /// <summary>
    /// The gap sets both the pace and how often the day background flickers: under 3 days, 0.5 s
    /// per day and no flicker; 3–6 days, 0.2 s and 2; 7–13 days, 0.1 s and 4; 14–20 days, 0.1 s and
    /// 6; more, 0.1 s and 8. Example: Jan 1st to Jan 10th is 9 days, so 0.1 s per step and 4
    /// flickers.
    /// </summary>
    IEnumerator ChangeDate()
    {
        int iFade = GetFadeIndex();
        blistFading[iFade] = true;

        int iOldDate = DateStringToInt(txtDate.text);

        int iNewDate = DateStringToInt(sNewDate);

        int iDisplayDate = iOldDate;

        int iSpeed = 1;

        int iDateDiff = DateCalcDifference(iOldDate, iNewDate);

        float fWaitTime = .1f;

        int iRepeats = 0;

        if (iDateDiff < 3)
        {
            fWaitTime = .5f;
        }
        else if (iDateDiff < 7)
        {
            fWaitTime = .2f;
            iRepeats = 2;
        }
        else if (iDateDiff < 14)
        {
            iRepeats = 4;
        }
        else if (iDateDiff < 21)
        {
            iRepeats = 6;
        }
        else
        {
            iRepeats = 8;
        }

        // The flicker runs alongside the count with its own fade slots and ends by matching the
        // background to iState.
        StartCoroutine(RepeatDayNightFade(iRepeats));
        WaitForSeconds wfsWaitTime = new WaitForSeconds(fWaitTime);


        // Steps one day per wait until the display equals the target, rebuilding each date so its
        // weekday follows from the day number.
        while (iDisplayDate != iNewDate)
        {

            yield return wfsWaitTime;

            iDisplayDate = iDisplayDate + iSpeed;

            string sDisplayDate = DateIntToString(iDisplayDate);
            txtDate.text = sDisplayDate;

        }
        // Clears the pending date once the calendar has arrived.
        sNewDate = string.Empty;
        blistFading[iFade] = false;

    }

    /// <summary>
    /// Keeps a rolling backlog of at most iLogMax lines by dropping the oldest after each add.
    /// </summary>
    private void AddLogLine(string sLine)
    {
        slLog.Add(sLine);
        if (slLog.Count > iLogMax)
        {
            slLog.RemoveAt(0);
        }
    }

    /// <summary>
    /// Adds lines in order under the same cap, so with more than iLogMax lines only the last
    /// iLogMax remain.
    /// </summary>
    public void AddLogLines(List<string> slLines)
    {
        for (int i = 0; i < slLines.Count; i++)
        {
            AddLogLine(slLines[i]);
        }
    }

    /// <summary>
    /// Reached from WaitForInput on a key press, and public for the scene to call. Setting bInput
    /// ends the running WaitForInput loop; the very first input starts the opening fade, and every
    /// later one advances the story.
    /// </summary>
    public void MoveOnInput()
    {
        goMouseDetect.SetActive(false);
        bInput = true;

        Debug.Log("Input received");

        if (bStart)
        {
            bStart = false;
            StartCoroutine(InitialWhite());
        }
        else
        {
            NextLine();
        }
    }

    /// <summary>
    /// Shows the backlog oldest first with a blank line between entries, and hides the log button
    /// of the layout it was opened from.
    /// </summary>
    public void StartLog(bool bDay)
    {
        goScriptLog.SetActive(true);

        if (bDay)
        {
            goLogButtonDay.SetActive(false);
            bLogDay = true;
        }
        else
        {
            goLogButtonDream.SetActive(false);
            bLogDay = false;
        }

        txtScriptLog.text = string.Empty;

        for (int i = 0; i < slLog.Count; i++)
        {
            txtScriptLog.text += slLog[i] + "\n\n";
        }
    }

    /// <summary>
    /// Hides the panel and brings back the log button that StartLog hid.
    /// </summary>
    public void ExitLog()
    {
        goScriptLog.SetActive(false);
        if (bLogDay)
        {
            goLogButtonDay.SetActive(true);
        }
        else
        {
            goLogButtonDream.SetActive(true);
        }
    }

    /// <summary>
    /// True while any slot is busy, whatever started it; this one test gates choices, saving and
    /// loading, and every wait inside the transitions.
    /// </summary>
    private bool CheckFading()
    {
        bool bFadingState = false;

        for (int i = 0; i < blistFading.Count; i++)
        {
            if (blistFading[i])
            {
                bFadingState = true;
                break;
            }
        }



        return bFadingState;
    }

    /// <summary>
    /// Reuses the first free slot or appends a new one. The caller must mark the slot true before
    /// yielding, or another coroutine could be given the same index.
    /// </summary>
    private int GetFadeIndex()
    {
        int i = -1;

        for (int j = 0; j < blistFading.Count; j++)
        {
            if (!blistFading[j])
            {
                i = j;
                break;
            }
        }

        if (i == -1)
        {
            blistFading.Add(false);
            i = blistFading.Count - 1;
        }

        return i;
    }

    /// <summary>
    /// Makes the awake layout current and clears the dream text; iState is left for the caller to
    /// set.
    /// </summary>
    private void FlipDay()
    {
        golistCurrentButtons = golistDayButtons;
        imglistCurrentButtons = imglistDayButtons;
        txtlistCurrentButtons = txtlistDayButtons;
        txtCurrent = txtDay;

        txtDream.text = string.Empty;

        goDreamLayout.SetActive(false);
        goDreamBGs.SetActive(false);

        goLogButtonDream.SetActive(false);
        goLogButtonDay.SetActive(true);

        goAwakeLayout.SetActive(true);
        goAwakeBGs.SetActive(true);
    }

    /// <summary>
    /// Makes the dream layout current, clears the awake text and sets iState to 2;
    /// SpecialTransition restores iState afterward when it only borrows this layout.
    /// </summary>
    private void FlipDream()
    {
        goDreamLayout.SetActive(true);
        goDreamBGs.SetActive(true);

        goLogButtonDream.SetActive(true);
        goLogButtonDay.SetActive(false);

        goAwakeLayout.SetActive(false);
        goAwakeBGs.SetActive(false);

        golistCurrentButtons = golistDreamButtons;
        imglistCurrentButtons = imglistDreamButtons;
        txtlistCurrentButtons = txtlistDreamButtons;
        txtDay.text = string.Empty;

        txtCurrent = txtDream;

        iState = 2;
    }

    /// <summary>
    /// Every shown line passes through here, so this is where lines enter the log and where pending
    /// Time/Date values become the next saved state and start counting.
    /// </summary>
    private void ChangeText(string sNewLine)
    {
        txtCurrent.text = sNewLine;
        AddLogLine(sNewLine);

        if (sNewTime != string.Empty)
        {
            sNextTime = sNewTime;
            StartCoroutine(ChangeTime());
        }

        if (sNewDate != string.Empty)
        {
            sNextDate = sNewDate;
            StartCoroutine(ChangeDate());
        }

    }

    /// <summary>
    /// Only buttons active in the hierarchy are faded, so buttons hidden by the last
    /// DisplayNextChoice are left alone.
    /// </summary>
    private void ResetChoice()
    {
        for (int i = 0; i < golistCurrentButtons.Count; i++)
        {
            if (golistCurrentButtons[i].activeInHierarchy)
            {
                Image imgChoice = imglistCurrentButtons[i];
                Text txtChoice = txtlistCurrentButtons[i];

                StartCoroutine(DoFade(txtChoice, false));
                StartCoroutine(DoFade(imgChoice, false));
            }
        }
    }

    /// <summary>
    /// Opening sequence after the first input: the first line is requested under the title, the
    /// cover fades in over it, the title and its buttons are removed, and the cover fades out. The
    /// waits cover all fades, including the first line's own.
    /// </summary>
    IEnumerator InitialWhite()
    {
        imgFadeCover.gameObject.SetActive(true);

        NextLine();
        yield return null;

        StartCoroutine(DoFade(imgFadeCover));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        goTitle.SetActive(false);
        goTitleButtons.SetActive(false);

        goLogButtonDream.SetActive(true);

        StartCoroutine(DoFade(imgFadeCover, false));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        imgFadeCover.gameObject.SetActive(false);
    }

    /// <summary>
    /// Fades to black, switches to the dream layout with a white background and no overlay, and
    /// sets the line behind the cover. It then fades back and waits for input. bSpecial is cleared
    /// because a special screen is no longer showing.
    /// </summary>
    IEnumerator DreamTransition(string sLine)
    {
        bSpecial = false;

        imgFadeCover.gameObject.SetActive(true);

        Color clrBlack = Color.black;
        clrBlack.a = 0;
        imgFadeCover.color = clrBlack;

        StartCoroutine(DoFade(imgFadeCover));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        yield return null;

        FlipDream();
        Color clrDream = Color.white;
        sNextColor = string.Empty;
        DreamColor(clrDream);
        ChangeText(sLine);


        yield return null;
        StartCoroutine(DoFade(imgFadeCover, false));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        imgFadeCover.gameObject.SetActive(false);

        StartCoroutine(WaitForInput());

    }

    /// <summary>
    /// Day uses a white cover and Night a black one. iState is set at once, and imgDayBG is set
    /// fully shown or hidden while the cover is still rising, so the layout appears already in the
    /// right state. The line's text starts at alpha 0 and fades in only after the cover is gone.
    /// </summary>
    IEnumerator DayTransition(string sLine, bool bDay = true)
    {
        bSpecial = false;

        imgFadeCover.gameObject.SetActive(true);

        Color clrDay = Color.white;
        Color clrFade;

        if (bDay)
        {
            clrFade = Color.white;
            clrDay.a = 1;
            iState = 0;
        }
        else
        {
            clrFade = Color.black;
            clrDay.a = 0;
            iState = 1;
        }
        clrFade.a = 0;

        imgFadeCover.color = clrFade;
        imgDayBG.color = clrDay;

        StartCoroutine(DoFade(imgFadeCover));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        yield return null;

        FlipDay();

        clrFade = txtCurrent.color;
        clrFade.a = 0;
        txtCurrent.color = clrFade;

        // Any pending time or date starts counting here, under the cover, and the waits below
        // include those counters.
        ChangeText(sLine);

        StartCoroutine(DoFade(imgFadeCover, false));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        imgFadeCover.gameObject.SetActive(false);

        StartCoroutine(DoFade(txtCurrent));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        StartCoroutine(WaitForInput());

    }

    /// <summary>
    /// Shows a full-screen sprite scene: Cafe (bAwake) borrows the awake layout behind a white
    /// cover, and Credits borrows the dream layout behind a black one. Both background groups are
    /// hidden so imgSpecialBG shows, and bSpecial stays set until the next Day, Night or Dream
    /// transition.
    /// </summary>
    IEnumerator SpecialTransition(string sLine, Sprite sprSpecial, bool bAwake)
    {
        bSpecial = true;
        imgFadeCover.gameObject.SetActive(true);
        Color clrFade;
        if (bAwake)
        {
            clrFade = Color.white;
        }
        else
        {
            clrFade = Color.black;
        }
        clrFade.a = 0;
        imgFadeCover.color = clrFade;
        StartCoroutine(DoFade(imgFadeCover));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        yield return null;

        imgSpecialBG.sprite = sprSpecial;

        // FlipDream would set iState to 2, so Credits restores the state from before.
        int iPrevState = iState;

        if (bAwake)
        {
            FlipDay();
        }
        else
        {
            FlipDream();
            iState = iPrevState;
        }

        goDreamBGs.SetActive(false);
        goAwakeBGs.SetActive(false);

        ChangeText(sLine);

        StartCoroutine(DoFade(imgFadeCover, false));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        imgFadeCover.gameObject.SetActive(false);

        StartCoroutine(WaitForInput());
    }

    /// <summary>
    /// Fades the current line out, swaps in the glue buffer plus the new line, and waits for any
    /// time or date counting that the swap started. It then fades the text back in and waits for
    /// input.
    /// </summary>
    IEnumerator DisplayNextLine(string sLine)
    {
        StartCoroutine(DoFade(txtCurrent, false));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        // Glued lines come first, and the buffer is emptied so they are shown only once.
        sLine = sCurrentLine + sLine;
        sCurrentLine = string.Empty;

        ChangeText(sLine);

        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        StartCoroutine(DoFade(txtCurrent));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        StartCoroutine(WaitForInput());
    }

    /// <summary>
    /// Needs at least as many current buttons as choices, since texts are written by index. Buttons
    /// beyond the choice count are deactivated, and the rest fade in one after another, each
    /// waiting until every fade has finished.
    /// </summary>
    IEnumerator DisplayNextChoice(List<string> slistChoices)
    {
        for (int i = 0; i < slistChoices.Count; i++)
        {
            Text txtChoice = txtlistCurrentButtons[i];
            txtChoice.text = slistChoices[i];
        }

        for (int i = 0; i < golistCurrentButtons.Count; i++)
        {
            if (i < slistChoices.Count)
            {
                golistCurrentButtons[i].SetActive(true);
            }
            else
            {
                golistCurrentButtons[i].SetActive(false);
            }
        }

        yield return null;

        //This is here because the Mask doesn't update unless done this way?
        golistCurrentButtons[0].SetActive(false);
        yield return null;
        golistCurrentButtons[0].SetActive(true);

        for (int i = 0; i < slistChoices.Count; i++)
        {
            Image imgChoice = imglistCurrentButtons[i];
            Text txtChoice = txtlistCurrentButtons[i];

            StartCoroutine(DoFade(txtChoice));
            StartCoroutine(DoFade(imgChoice));
            yield return null;

            while (CheckFading())
            {
                yield return null;
            }
        }
    }

    /// <summary>
    /// Flickers imgDayBG between fully hidden and fully shown iRepeats times, starting toward the
    /// far end from its current alpha. Afterward bFadeIn names the next direction: a background
    /// left hidden in the Day state fades in, and one left shown in the Night state fades out. With
    /// 0 repeats only this correction runs.
    /// </summary>
    IEnumerator RepeatDayNightFade(int iRepeats)
    {
        Image imgFade = imgDayBG;
        bool bFadeIn = true;

        if (imgFade.color.a > 0.5f)
        {
            bFadeIn = false;
        }

        while (iRepeats > 0)
        {
            int iFade = GetFadeIndex();
            blistFading[iFade] = true;
            while (blistFading[iFade])
            {
                Color clrFade = imgFade.color;
                if (bFadeIn)
                {
                    clrFade.a += fFadeInc;
                }
                else
                {
                    clrFade.a -= fFadeInc;
                }

                imgFade.color = clrFade;
                yield return null;

                if (clrFade.a >= 1 || clrFade.a <= 0)
                {
                    blistFading[iFade] = false;
                }

            }

            bFadeIn = !bFadeIn;
            iRepeats--;
        }

        if (bFadeIn && iState == 0)
        {
            StartCoroutine(DoFade(imgDayBG));
        }
        if (!bFadeIn && iState == 1)
        {
            StartCoroutine(DoFade(imgDayBG, false));
        }
    }

    /// <summary>
    /// Steps alpha 0.03 per frame in one direction until it reaches or passes 1 or 0, holding a
    /// fade slot throughout; the last step is not clamped.
    /// </summary>
    IEnumerator DoFade(Image imgFade, bool bFadeIn = true)
    {
        int iFade = GetFadeIndex();
        blistFading[iFade] = true;
        while (blistFading[iFade])
        {
            Color clrFade = imgFade.color;
            if (bFadeIn)
            {
                clrFade.a += fFadeInc;
            }
            else
            {
                clrFade.a -= fFadeInc;
            }

            imgFade.color = clrFade;
            yield return null;

            if (clrFade.a >= 1 || clrFade.a <= 0)
            {
                blistFading[iFade] = false;
            }

        }

    }

    /// <summary>
    /// Same stepping as the Image version, applied to a Text's colour.
    /// </summary>
    IEnumerator DoFade(Text txtFade, bool bFadeIn = true)
    {
        int iFade = GetFadeIndex();
        blistFading[iFade] = true;
        while (blistFading[iFade])
        {
            Color clrFade = txtFade.color;
            if (bFadeIn)
            {
                clrFade.a += fFadeInc;
            }
            else
            {
                clrFade.a -= fFadeInc;
            }

            txtFade.color = clrFade;
            yield return null;

            if (clrFade.a >= 1 || clrFade.a <= 0)
            {
                blistFading[iFade] = false;
            }
        }
    }

    /// <summary>
    /// Clears bInput, enables goMouseDetect, and polls each frame until MoveOnInput sets bInput.
    /// Key presses and mouse buttons other than the left one call MoveOnInput from here.
    /// </summary>
    IEnumerator WaitForInput()
    {
        Debug.Log("Waiting for input");

        bInput = false;

        goMouseDetect.SetActive(true);

        while (!bInput)
        {
            if (Input.anyKeyDown)
            {
                if (!Input.GetMouseButtonDown(0))
                {
                    MoveOnInput();
                }
            }
            yield return null;
        }
    }

    // Save the dream choices and current dream and time to the computer.
    public void Save()
    {
        // Ignored while any fade runs. An existing save is read and reused, so fields not set
        // below keep their stored values; only the choice list and the current setting, colour,
        // time and date are overwritten.
        if (!CheckFading())
        {
            // Hard-code the save name
            string path = Application.persistentDataPath + "/save.dat";
            SaveData data = new SaveData();

            // If save.dat exists, read it first, then rewrite the file.
            if (File.Exists(path))
            {
                SaveData dataExisting = JsonUtility.FromJson<SaveData>(File.ReadAllText(path));
                if (dataExisting != null)
                {
                    data = dataExisting;
                }
            }

            data.iaChoices = ilChoices.ToArray();
            data.sSetting = sCurrentSetting;
            data.sColor = sCurrentColor;
            data.sTime = sCurrentTime;
            data.sDate = sCurrentDate;

            // Write and save
            File.WriteAllText(path, JsonUtility.ToJson(data));

            // Flashes the save icon; its fades take slots, so another save is blocked until the
            // icon is gone.
            StartCoroutine(SaveIcon());
        }
    }

    /// <summary>
    /// Fades the icon fully in, then out, each half waiting for every running fade to end.
    /// </summary>
    IEnumerator SaveIcon()
    {
        StartCoroutine(DoFade(imgSaveIcon, true));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        StartCoroutine(DoFade(imgSaveIcon, false));
        yield return null;

        while (CheckFading())
        {
            yield return null;
        }
    }

    /// <summary>
    /// Restores the clock, calendar, colour and choices from the file, then has inkWrap play the
    /// saved choices forward before LoadProcess reads on. Setting bInput and clearing bStart ends
    /// any WaitForInput loop and keeps the next input from replaying the opening fade.
    /// </summary>
    public void Load()
    {
        if (!CheckFading())
        {
            string path = Application.persistentDataPath + "/save.dat";
            if (File.Exists(path))
            {
                SaveData data = JsonUtility.FromJson<SaveData>(File.ReadAllText(path));


                txtTime.text = data.sTime;
                txtDate.text = data.sDate;
                sCurrentTime = sNextTime = data.sTime;
                sCurrentDate = sNextDate = data.sDate;

                sCurrentSetting = data.sSetting;
                sCurrentColor = sNextColor = data.sColor;

                ilChoices = new List<int>(data.iaChoices);

                inkWrap.ContinueToSave(ilChoices);

                goMouseDetect.SetActive(false);
                bInput = true;
                bStart = false;

                StartCoroutine(LoadProcess());
            }
        }
    }

    /// <summary>
    /// Reads the lines after the replayed choices, keeping Time and Date tags as pending, until it
    /// hits a setting tag, any other tag or an untagged line; that last line is the one the
    /// transition shows. A setting tag read here replaces the saved setting.
    /// </summary>
    IEnumerator LoadProcess()
    {
        bool bRepeatLoop = true;
        string sLine = string.Empty;

        while (bRepeatLoop)
        {
            sLine = inkWrap.GetLine();
            List<string> slistTags = inkWrap.GetTags();

            if (slistTags.Count > 0)
            {
                string sTag = slistTags[0];

                if (sTag == "Time")
                {
                    sNewTime = sLine;
                }
                else if (sTag == "Date")
                {
                    sNewDate = sLine;
                }
                else if (sTag == "Day" || sTag == "Night" || sTag == "Dream" || sTag == "Cafe")
                {
                    sCurrentSetting = sTag;
                    bRepeatLoop = false;
                }
                else
                {
                    bRepeatLoop = false;
                }
            }
            else
            {
                bRepeatLoop = false;
            }
        }

        // Sets the dream background and overlay directly with no fade, using the same values as
        // CheckTag's colour tags; the White colour leaves the background white.
        if (sCurrentColor != string.Empty)
        {
            Color clrColor = Color.white;

            switch (sCurrentColor)
            {
                case "White":
                    Color clrWhite = Color.white;
                    clrWhite.a = fWhiteTarget;
                    imgDreamWhite.color = clrWhite;
                    break;
                case "Dark":
                    clrColor = new Color(0.6f, 0.6f, 0.6f);
                    break;
                case "Red":
                    clrColor = new Color(1, 0, 0);
                    break;
                case "Dark2":
                    clrColor = new Color(0.35f, 0.35f, 0.35f);
                    break;
                case "Green":
                    clrColor = new Color(.6f, 1, .6f);
                    break;
                case "Blue":
                    clrColor = new Color(.6f, .7f, 1);
                    break;
                case "Yellow":
                    clrColor = new Color(1, 1, 0);
                    break;
                case "Pink":
                    clrColor = new Color(1, .2f, .58f);
                    break;
            }

            imgDreamBG.color = clrColor;
        }

        // Runs the transition that the setting tag would have run, so the line appears in the
        // restored layout and any pending time or date counts from the loaded values.
        switch (sCurrentSetting)
        {
            case "Day":
                sNextSetting = "Day";
                StartCoroutine(DayTransition(sLine, true));
                break;
            case "Night":
                sNextSetting = "Night";
                StartCoroutine(DayTransition(sLine, false));
                break;
            case "Dream":
                sNextSetting = "Dream";
                StartCoroutine(DreamTransition(sLine));
                break;
            case "Cafe":
                sNextSetting = "Cafe";
                StartCoroutine(SpecialTransition(sLine, sprCafeBG, true));
                break;
        }

        yield return null;

        while (CheckFading())
        {
            yield return null;
        }

        // The title goes away only after every transition fade has finished.
        goTitle.SetActive(false);
        goTitleButtons.SetActive(false);

    }

    /// <summary>
    /// Title buttons stay hidden unless a file exists at the same path that Save and Load use.
    /// </summary>
    private void CheckLoad()
    {
        string path = Application.persistentDataPath + "/save.dat";
        if (File.Exists(path))
        {
            goTitleButtons.SetActive(true);
        }
    }

}
