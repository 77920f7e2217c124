// What a player does, played through the example's own scene, as typed into it, and the rules they rest on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The stand-in's player loop is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets a new instance, so the constructor and Dispose give it a save folder of its own.
/// </summary>
public class GameTests : IDisposable
{
    // The key presses from the title to the first choice's buttons.
    private static readonly string[] saToFirstChoice = Enumerable.Repeat(string.Empty, 13).ToArray();

    public GameTests()
    {
        // A random folder under the temp path keeps each test's save.dat apart. persistentDataPath
        // creates the folder on first use.
        Application.sDataPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    }

    public void Dispose()
    {
        // Deleted with its contents. A test that never saved has no folder to delete.
        if (Directory.Exists(Application.sDataPath))
        {
            Directory.Delete(Application.sDataPath, true);
        }
    }

    private static void Play(params string[] saCommands)
    {
        // Starts a new scene each time, because the player loop and Host.current are static and
        // carry over between tests.
        Host.Start(string.Empty);
        Run(saToFirstChoice);
        Run(saCommands);
    }

    private static void Run(params string[] saCommands)
    {
        foreach (string sCommand in saCommands)
        {
            // Command returns false only for a command it does not know, so this catches a
            // mistyped one. It does not check that the command changed anything.
            Assert.True(Host.Command(sCommand));
        }
    }

    private static T Get<T>(string sName)
    {
        return Host.current.Get<T>(sName);
    }

    private static bool Shown(string sName)
    {
        return Get<GameObject>(sName).activeInHierarchy;
    }

    private static object Call(string sMethod, params object[] oaArgs)
    {
        // Only non-public instance methods are found. A name that matches none gives null, and the
        // Invoke then throws NullReferenceException. Value results come back boxed.
        return typeof(MainScript).GetMethod(sMethod, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Host.current.main, oaArgs);
    }

    private static T Field<T>(object oScript, string sField)
    {
        // For a list field this returns the script's own list, so changes made to it reach the
        // script.
        return (T)oScript.GetType().GetField(sField, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(oScript);
    }

    private static SaveData ReadSave()
    {
        // Reads save.dat from the per-test data folder, using the same JSON settings that the game
        // writes with.
        return JsonUtility.FromJson<SaveData>(File.ReadAllText(Path.Combine(Application.sDataPath, "save.dat")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("click")]
    public void TitleStartsThroughTheWhiteCoverWithTheFirstLine(string sStart)
    {
        // Runs once with a key press and once with a click.
        Host.Start(string.Empty);
        Assert.True(Shown("goTitle"));
        Assert.False(Shown("goTitleButtons"));

        Run(sStart);
        Assert.Equal("white", Host.sCover);
        Assert.False(Shown("goTitle"));
        Assert.Equal("A voice hums somewhere far away.", Get<Text>("txtDream").text);
        // An alpha of at least 1 means the line finished fading in before the screen settled.
        Assert.True(Get<Text>("txtDream").color.a >= 1);
    }

    [Fact]
    public void GlueLinesShowWithTheNextLine()
    {
        Host.Start(string.Empty);
        Run("", "");
        // Two key presses show three lines, joined with blank lines into one text.
        Assert.Equal("The hum swells,\n\nand breaks into a song.\n\nYou know this song, but not from where.", Get<Text>("txtDream").text);
    }

    [Fact]
    public void DayComesThroughACoverAndNightOnlyFadesTheDayBackground()
    {
        Play("1");
        Assert.Equal("white", Host.sCover);
        Assert.True(Shown("goAwakeLayout") && Shown("goAwakeBGs") && !Shown("goDreamLayout"));
        Assert.Equal("Sunlight fills your room.", Get<Text>("txtDay").text);

        Run("");
        // An empty cover means no cover showed. Night only fades the day background down to alpha
        // 0.
        Assert.Equal(string.Empty, Host.sCover);
        Assert.True(Get<Image>("imgDayBG").color.a <= 0);
        Assert.Equal("The day slips away and the sky turns dark.", Get<Text>("txtDay").text);

        Run("");
        Assert.True(Get<Image>("imgDayBG").color.a >= 1);

        Run("", "");
        // Only the active buttons are counted, so two labels are expected and the third button is
        // hidden.
        Assert.Equal(new[] { "Go back to sleep", "Follow the song" }, Get<List<GameObject>>("golistDayButtons")
            .Where(go => go.activeInHierarchy).Select(go => go.GetComponentInChildren<Text>().text));
    }

    [Fact]
    public void DreamTintsFadeInTurnAndTheDreamComesBackThroughBlack()
    {
        Host.Start(string.Empty);
        Run("", "");
        List<string> slTints = new List<string>();
        // Nine key presses, each recording the dream background's red, green and blue and the
        // white overlay's alpha after settling. Only the first still shows the overlay, at 0.73.
        for (int i = 0; i < 9; i++)
        {
            Run("");
            Color clrDream = Get<Image>("imgDreamBG").color;
            slTints.Add(string.Format("{0:0.00} {1:0.00} {2:0.00} {3:0.00}", clrDream.r, clrDream.g, clrDream.b, Get<Image>("imgDreamWhite").color.a));
        }
        Assert.Equal(new[] { "1.00 1.00 1.00 0.73", "0.60 0.60 0.60 0.00", "1.00 0.00 0.00 0.00", "1.00 1.00 1.00 0.00",
            "0.35 0.35 0.35 0.00", "0.60 1.00 0.60 0.00", "0.60 0.70 1.00 0.00", "1.00 1.00 0.00 0.00", "1.00 0.20 0.58 0.00" }, slTints);

        // These eight commands play on until the dream returns. It comes through a black cover,
        // with the tint back at white.
        Run("", "", "1", "", "", "", "", "1");
        Assert.Equal("black", Host.sCover);
        Assert.True(Shown("goDreamLayout") && Shown("goDreamBGs") && !Shown("goAwakeLayout"));
        Assert.Equal(Color.white, Get<Image>("imgDreamBG").color);
        Assert.Equal("You sink back into the dream.", Get<Text>("txtDream").text);
    }

    [Fact]
    public void ClockRollsPastMidnightAndToTimeUnknown()
    {
        Play("1");
        Assert.Equal("7:30 am", Get<Text>("txtTime").text);
        // From 7:30 am this press shows 11:40 pm, and the next one rolls past midnight to 7:15 am.
        Run("");
        Assert.Equal("11:40 pm", Get<Text>("txtTime").text);
        Run("");
        Assert.Equal("7:15 am", Get<Text>("txtTime").text);
        // Going back into the dream sets the clock text to Time Unknown.
        Run("", "", "1");
        Assert.Equal("Time Unknown", Get<Text>("txtTime").text);
    }

    [Fact]
    public void ClockStringsCountTwelveAsHourNought()
    {
        Host.Start(string.Empty);
        // 12 counts as hour 0, so 12:05 am is 5 minutes and 12:30 pm is (0 + 12) * 60 + 30 = 750.
        Assert.Equal(5, Call("TimeStringToInt", "12:05 am"));
        Assert.Equal(750, Call("TimeStringToInt", "12:30 pm"));
        // A string that is not a time gives -1.
        Assert.Equal(-1, Call("TimeStringToInt", "Time Unknown"));
        Assert.Equal("12:05 am", Call("TimeIntToString", 5));
        // 905 minutes is 15:05, shown as 3:05 pm.
        Assert.Equal("3:05 pm", Call("TimeIntToString", 905));
        // From 1380 (11 pm) to 60 (1 am) the time wraps past midnight: 1440 - 1380 + 60 = 120.
        Assert.Equal(120, Call("TimeCalcDifference", 1380, 60));
    }

    /// <summary>
    /// Both dates count from the scene's Sun, Jan 1st. Jan 3rd is 2 days on and Feb 13th is 31 + 12
    /// = 43 days on. The longer gap gives 8 flickers and the short one none.
    /// </summary>
    [Theory]
    [InlineData("Tue, Jan 3rd", 2, 0)]
    [InlineData("Mon, Feb 13th", 43, 8)]
    public void CalendarRollsDayByDayAndFlickersMoreForLongerGaps(string sDate, int iDays, int iFlickers)
    {
        Host.Start(string.Empty);
        // Sets the target date directly, then starts ChangeDate as a coroutine, which the player
        // loop runs to its first yield at once.
        typeof(MainScript).GetField("sNewDate", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Host.current.main, sDate);
        Host.current.main.StartCoroutine((IEnumerator)Call("ChangeDate"));

        List<string> slDates = new List<string>();
        List<float> flAlphas = new List<float> { Get<Image>("imgDayBG").color.a };
        // 600 frames are ten simulated seconds at 1/60 of a second each.
        for (int i = 0; i < 600; i++)
        {
            Player.Frame();
            if (slDates.LastOrDefault() != Get<Text>("txtDate").text)
            {
                slDates.Add(Get<Text>("txtDate").text);
            }
            flAlphas.Add(Get<Image>("imgDayBG").color.a);
        }

        // Each flicker ends with the day background fully shown or fully hidden.
        int iRuns = 0;
        // A run ends on the frame where the alpha reaches 0 or below from above 0, or reaches 1 or
        // above from below 1. flAlphas starts with the value from before any frame.
        for (int i = 1; i < flAlphas.Count; i++)
        {
            if ((flAlphas[i] <= 0 && flAlphas[i - 1] > 0) || (flAlphas[i] >= 1 && flAlphas[i - 1] < 1))
            {
                iRuns++;
            }
        }
        Assert.Equal(iFlickers, iRuns);
        Assert.Equal(sDate, slDates.Last());
        // Every date from the start to the target shows once: the start plus one per day.
        Assert.Equal(iDays + 1, slDates.Count);
        if (iFlickers > 0)
        {
            // The dates across the end of January and those just before the target must each have
            // shown.
            Assert.Contains("Tue, Jan 31st", slDates);
            Assert.Contains("Wed, Feb 1st", slDates);
            Assert.Contains("Sat, Feb 11th", slDates);
            Assert.Contains("Sun, Feb 12th", slDates);
        }
    }

    [Fact]
    public void ChoicesMoveOnButNotWhileFadingNorOutOfRange()
    {
        Play();
        InkWrapper inkWrap = Get<InkWrapper>("inkWrap");
        // At the first choice all three dream buttons carry labels.
        Assert.Equal(new[] { "Wake up", "Keep dreaming", "Follow the song" }, Get<List<GameObject>>("golistDreamButtons")
            .Select(go => go.GetComponentInChildren<Text>().text));

        // The save icon's fade holds a slot for the frames after Save.
        Host.current.main.Save();
        // This choice comes while the save icon's fade is running, and it is dropped rather than
        // kept for later.
        Host.current.main.MakeChoice(0);
        Host.Settle();
        // Indices outside 0 to 2 are ignored as well.
        Host.current.main.MakeChoice(-1);
        Host.current.main.MakeChoice(3);
        Assert.Empty(Field<List<int>>(Host.current.main, "ilChoices"));
        Assert.Equal(3, inkWrap.GetChoices().Count);

        Run("2");
        // Button 2 records index 1.
        Assert.Equal(new List<int> { 1 }, Field<List<int>>(Host.current.main, "ilChoices"));
        Assert.Equal("You sink back into the dream.", Get<Text>("txtDream").text);
    }

    [Fact]
    public void LogShowsTheLastTenLinesAndClosingBringsTheButtonBack()
    {
        Play("log");
        // The log button hides while the log is open.
        Assert.False(Shown("goLogButtonDream"));
        string sLog = Get<Text>("txtScriptLog").text;
        Assert.StartsWith("Everything turns bright.\n\n", sLog);
        Assert.EndsWith("Pink petals drift past.\n\nThe song asks you to choose.\n\n", sLog);
        // The log keeps only the last ten lines.
        Assert.Equal(10, Field<List<string>>(Host.current.main, "slLog").Count);

        Run("close");
        Assert.False(Shown("goScriptLog"));
        // Closing the log hides it and shows the dream log button again.
        Assert.True(Shown("goLogButtonDream"));
    }

    [Fact]
    public void CafeFadesThroughWhiteAfterTheDreamAndCreditsThroughBlackThenEndRestarts()
    {
        // This path reaches the cafe through a white cover, shown on the special background with
        // both background groups hidden.
        Play("2", "", "", "1");
        Assert.Equal("white", Host.sCover);
        Assert.Equal("Cafe", Get<Image>("imgSpecialBG").sprite.name);
        Assert.False(Shown("goAwakeBGs") || Shown("goDreamBGs"));

        Run("", "", "1", "", "");
        Assert.Equal("black", Host.sCover);
        Assert.Equal("Credits", Get<Image>("imgSpecialBG").sprite.name);
        Assert.False(Shown("goAwakeBGs") || Shown("goDreamBGs"));
        Assert.Equal("The End", Get<Text>("txtDream").text);

        // Kept to show that the key press at The End builds a new Host through a scene reload.
        Host hostPlayed = Host.current;
        Run("");
        Assert.NotSame(hostPlayed, Host.current);
        Assert.True(Shown("goTitle"));
        // The new scene starts at the title, with the clock text it was built with.
        Assert.Equal("Time Unknown", Get<Text>("txtTime").text);
    }

    [Fact]
    public void SaveWritesTheStateAtTheLastChoice()
    {
        Play("3", "save");
        // The icon showed during the settle but had faded out by its end.
        Assert.True(Host.bSaveIconShown);
        Assert.True(Get<Image>("imgSaveIcon").color.a <= 0);
        SaveData data = ReadSave();
        // The third option is saved as index 2, together with the tint, time and date the story
        // had reached.
        Assert.Equal(new[] { 2 }, data.iaChoices);
        Assert.Equal("Pink", data.sColor);
        Assert.Equal("7:30 am", data.sTime);
        Assert.Equal("Mon, Jan 9th", data.sDate);
    }

    [Fact]
    public void ContinuePutsTheSceneAfterTheLastChoiceBack()
    {
        Play("1", "", "", "", "", "2", "save");
        // A new scene, as after a restart. The save written above makes Continue available on the
        // title.
        Host.Start(string.Empty);
        Assert.True(Shown("goTitleButtons"));

        Run("continue");
        Assert.False(Shown("goTitle"));
        Assert.Equal("Cafe", Get<Image>("imgSpecialBG").sprite.name);
        Assert.Equal("The song leads you into a small cafe.", Get<Text>("txtDay").text);
        Assert.Equal("12:30 pm", Get<Text>("txtTime").text);
        Assert.Equal("Sat, Feb 4th", Get<Text>("txtDate").text);
        // Continue restores the saved indices, here 0 then 1, and the log ends with the last two
        // lines before the cafe.
        Assert.Equal(new List<int> { 0, 1 }, Field<List<int>>(Host.current.main, "ilChoices"));
        List<string> slLog = Field<List<string>>(Host.current.main, "slLog");
        Assert.Equal("You hear the song outside your window.", slLog[slLog.Count - 2].Trim());
        Assert.Equal("The song leads you into a small cafe.", slLog.Last());
    }

    [Fact]
    public void ContinueFromASaveBeforeAnyChoicePlaysTheOpening()
    {
        Host.Start(string.Empty);
        // One key press, then a save before any choice has been made.
        Run("", "save");
        Host.Start(string.Empty);
        Run("continue");
        // With no choices saved, Continue starts again from the opening line.
        Assert.Equal("A voice hums somewhere far away.", Get<Text>("txtDream").text);
        Run("");
        Assert.Equal("7:30 am", Get<Text>("txtTime").text);
    }

    [Fact]
    public void SaveAfterContinueKeepsTheTimeDateAndTint()
    {
        Play("1", "", "", "", "", "2", "save");
        Host.Start(string.Empty);
        // Saving straight after Continue writes the loaded time and date, not the new scene's
        // defaults.
        Run("continue", "save");
        SaveData data = ReadSave();
        Assert.Equal("7:15 am", data.sTime);
        Assert.Equal("Tue, Jan 10th", data.sDate);

        // The tint from before the reload is still the one saved at the next choice.
        Run("", "", "1", "save");
        data = ReadSave();
        Assert.Equal("Pink", data.sColor);
        Assert.Equal("12:30 pm", data.sTime);
    }

    [Fact]
    public void AltStartJumpsToTheKnotAfterTheFirstLine()
    {
        // With deeper as the alternative start, the key press after the opening shows the line
        // that the second dream option leads to, and the clock stays unset.
        Host.Start("deeper");
        Run("");
        Assert.Equal("You sink back into the dream.", Get<Text>("txtDream").text);
        Assert.Equal("Time Unknown", Get<Text>("txtTime").text);
    }

    [Fact]
    public void FadeSlotsAreReusedOnceFree()
    {
        Host.Start(string.Empty);
        List<bool> blistFading = Field<List<bool>>(Host.current.main, "blistFading");
        // Slot 0 is busy and slot 1 is free.
        blistFading.AddRange(new[] { true, false });
        Assert.True((bool)Call("CheckFading"));
        // GetFadeIndex returns the first free slot, here 1.
        Assert.Equal(1, Call("GetFadeIndex"));

        blistFading[1] = true;
        // With no slot free, a new one is appended at index 2, which grows the list to 3.
        Assert.Equal(2, Call("GetFadeIndex"));
        Assert.Equal(3, blistFading.Count);
    }
}
