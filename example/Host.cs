// The host's part, which the Unity scene and its buttons would do: it builds the scene's objects,
// sets the scripts' [SerializeField] fields as Unity's serializer would, plays the buttons, runs
// frames until the screen settles and says what the screen shows. Commands come from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class Host
{
    /// <summary>
    /// Caps Settle's frames. At 1/60 of a simulated second per frame, 100000 frames come to about
    /// 1667 seconds, and Settle then returns even if a routine is still running.
    /// </summary>
    private const int iMaxFrames = 100000;

    /// <summary>
    /// The Host of the scene built last. actBuildScene replaces it on every scene load, reloads
    /// included, so a reference kept from before a reload points at the old scene's objects.
    /// </summary>
    public static Host current;
    // What showed while the last command settled: the cover's colour, and the save icon.
    public static string sCover = string.Empty;
    public static bool bSaveIconShown;

    /// <summary>
    /// The story script, whose public methods Command calls in place of the scene's buttons.
    /// </summary>
    public MainScript main;
    /// <summary>
    /// Objects by name. A key that matches a script's serialized field name is what Serialize
    /// copies into that field. AddImage and AddText overwrite the GameObject entry with their
    /// component, so those names hold an Image or a Text, not a GameObject.
    /// </summary>
    private Dictionary<string, object> dictScene = new Dictionary<string, object>();

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : string.Empty);
        Console.Write(Describe());

        string sCommand;
        // Reads until standard input ends or a line reads quit. Each line is trimmed first, so a
        // blank line is a key press.
        while ((sCommand = Console.ReadLine()) != null && sCommand.Trim() != "quit")
        {
            // Anything Command does not recognise prints the command list instead of the screen.
            Console.Write(Command(sCommand.Trim()) ? Describe() : "Commands: Enter (a key), click, 1 to 3, log, close, save, continue, quit\n");
        }
    }

    // Builds the scene anew whenever the scripts load it, and starts it.
    public static void Start(string sAltStart)
    {
        // Player.LoadScene calls this before Awake and Start, so current already points at the new
        // scene when the scripts first run. The same sAltStart is used again whenever the scripts
        // reload the scene.
        Player.actBuildScene = () => current = new Host(sAltStart);
        Player.LoadScene();
        // Runs the opening frames so that the first Describe shows the screen at rest.
        Settle();
    }

    private Host(string sAltStart)
    {
        // Transparent white: the images given it start invisible, and Settle and Describe read
        // their alpha to tell whether they show.
        Color clrClear = Color.white;
        clrClear.a = 0;

        // The root is kept out of dictScene, and every object below it shows only while all its
        // parents are active.
        GameObject goCanvas = new GameObject("Canvas");
        GameObject goAwakeBGs = Add("goAwakeBGs", goCanvas);
        AddImage("imgDayBG", goAwakeBGs, Color.white);
        GameObject goDreamBGs = Add("goDreamBGs", goCanvas);
        AddImage("imgDreamBG", goDreamBGs, Color.white);
        AddImage("imgDreamWhite", goDreamBGs, clrClear);
        AddImage("imgSpecialBG", goCanvas, Color.white);

        GameObject goAwakeLayout = Add("goAwakeLayout", goCanvas);
        AddText("txtDay", goAwakeLayout, string.Empty);
        // Stored under the list's field name so that Serialize hands the list to the scripts. The
        // buttons themselves have no names in dictScene.
        dictScene["golistDayButtons"] = AddButtons(goAwakeLayout);
        Add("goLogButtonDay", goAwakeLayout);

        GameObject goDreamLayout = Add("goDreamLayout", goCanvas);
        AddText("txtDream", goDreamLayout, string.Empty);
        dictScene["golistDreamButtons"] = AddButtons(goDreamLayout);
        Add("goLogButtonDream", goDreamLayout);
        goDreamLayout.SetActive(false);

        AddText("txtTime", goCanvas, "Time Unknown");
        AddText("txtDate", goCanvas, "Sun, Jan 1st");
        AddText("txtScriptLog", Add("goScriptLog", goCanvas), string.Empty);
        Add("goMouseDetect", goCanvas);
        Add("goTitle", goCanvas);
        Add("goTitleButtons", goCanvas);
        AddImage("imgSaveIcon", goCanvas, clrClear);
        AddImage("imgFadeCover", goCanvas, clrClear);
        // These three start hidden. Get<GameObject> works for them because Add left their
        // GameObject in dictScene.
        foreach (string sHidden in new[] { "goScriptLog", "goMouseDetect", "goTitleButtons" })
        {
            Get<GameObject>(sHidden).SetActive(false);
        }
        // imgFadeCover's entry is an Image, so its object is reached through gameObject rather
        // than through Get<GameObject>.
        Get<Image>("imgFadeCover").gameObject.SetActive(false);

        // The art is not here: blank placeholders.
        dictScene["sprCafeBG"] = new Sprite { name = "Cafe" };
        // The sprite names are all that Describe prints for the special background.
        dictScene["sprCredits"] = new Sprite { name = "Credits" };

        // Story.json must be embedded in this assembly. A missing resource gives a null stream,
        // and the StreamReader constructor throws on it.
        using (StreamReader srStory = new StreamReader(typeof(Host).Assembly.GetManifestResourceStream("Story.json")))
        {
            dictScene["inkJSONAsset"] = new TextAsset(srStory.ReadToEnd());
        }
        // Only a non-empty start is stored. Otherwise sAltStart keeps the empty string that
        // AddComponent gave it.
        if (sAltStart != string.Empty)
        {
            dictScene["sAltStart"] = sAltStart;
        }

        // The scripts come after every UI object because Serialize needs dictScene to be complete.
        // Their Awake and Start run only after this constructor returns, called from
        // Player.LoadScene.
        GameObject goStory = new GameObject("Story");
        main = goStory.AddComponent<MainScript>();
        // The keys main and inkWrap let scripts' serialized fields of those names receive the two
        // scripts.
        dictScene["main"] = main;
        dictScene["inkWrap"] = goStory.AddComponent<InkWrapper>();
        Serialize(main);
        Serialize(dictScene["inkWrap"]);
    }

    /// <summary>
    /// A missing name throws KeyNotFoundException, and a wrong T throws InvalidCastException.
    /// </summary>
    public T Get<T>(string sName)
    {
        return (T)dictScene[sName];
    }

    private GameObject Add(string sName, GameObject goParent)
    {
        GameObject go = new GameObject(sName);
        go.transform.SetParent(goParent.transform);
        dictScene[sName] = go;
        return go;
    }

    private void AddImage(string sName, GameObject goParent, Color clrImage)
    {
        Image img = Add(sName, goParent).AddComponent<Image>();
        img.color = clrImage;
        dictScene[sName] = img;
    }

    private void AddText(string sName, GameObject goParent, string sText)
    {
        Text txt = Add(sName, goParent).AddComponent<Text>();
        txt.text = sText;
        dictScene[sName] = txt;
    }

    // Three buttons, each an Image with a child Text.
    private List<GameObject> AddButtons(GameObject goLayout)
    {
        // The buttons are named Button0 to Button2. Describe checks the Image on the button itself
        // for visibility. GetComponentInChildren finds the child's Text because the button has no
        // Text of its own.
        List<GameObject> golistButtons = new List<GameObject>();
        for (int i = 0; i < 3; i++)
        {
            GameObject goButton = new GameObject("Button" + i);
            goButton.transform.SetParent(goLayout.transform);
            goButton.AddComponent<Image>();
            GameObject goLabel = new GameObject("Text");
            goLabel.transform.SetParent(goButton.transform);
            goLabel.AddComponent<Text>();
            golistButtons.Add(goButton);
        }
        return golistButtons;
    }

    private void Serialize(object oScript)
    {
        // Only non-public instance fields are read, so public fields and private fields declared
        // on base classes are skipped. A stored value of the wrong type makes SetValue throw
        // ArgumentException.
        foreach (FieldInfo fi in oScript.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            if (fi.IsDefined(typeof(SerializeField)) && dictScene.ContainsKey(fi.Name))
            {
                fi.SetValue(oScript, dictScene[fi.Name]);
            }
        }
    }

    /// <summary>
    /// Works only for names whose entry is a GameObject. An image or text name throws
    /// InvalidCastException.
    /// </summary>
    private static bool Shown(string sName)
    {
        return current.Get<GameObject>(sName).activeInHierarchy;
    }

    // The shown layout's choice button, or null.
    private static GameObject ChoiceButton(int iChoice)
    {
        // The day list is tried first, so if both layouts showed, the day button would win.
        // iChoice must be 0 to 2, or the list indexer throws.
        foreach (string sList in new[] { "golistDayButtons", "golistDreamButtons" })
        {
            GameObject goButton = current.Get<List<GameObject>>(sList)[iChoice];
            if (goButton.activeInHierarchy)
            {
                return goButton;
            }
        }
        return null;
    }

    /// <summary>
    /// An empty command is a key press; the others click the screen or a button that is shown, as
    /// the scene's buttons call the scripts. Then frames run until the screen settles.
    /// </summary>
    public static bool Command(string sCommand)
    {
        MainScript main = current.main;
        // The first frame of Settle reads both flags, and Player.Frame then clears them. A blank
        // command is only a key press, while any other known command also counts as a left click.
        Input.anyKeyDown = true;
        Input.bMouseDown = sCommand != string.Empty;

        switch (sCommand)
        {
            case "":
                break;
            case "click":
                if (Shown("goMouseDetect"))
                {
                    main.MoveOnInput();
                }
                break;
            case "1":
            case "2":
            case "3":
                // The commands 1 to 3 map to indices 0 to 2. A number whose button is not shown
                // does nothing, though frames still run and the command counts.
                if (ChoiceButton(int.Parse(sCommand) - 1) != null)
                {
                    main.MakeChoice(int.Parse(sCommand) - 1);
                }
                break;
            case "log":
                if (Shown("goLogButtonDay") || Shown("goLogButtonDream"))
                {
                    // Passes true when the day log button is shown and false for the dream one.
                    main.StartLog(Shown("goLogButtonDay"));
                }
                break;
            case "close":
                if (Shown("goScriptLog"))
                {
                    main.ExitLog();
                }
                break;
            case "save":
                main.Save();
                break;
            case "continue":
                if (Shown("goTitleButtons"))
                {
                    main.Load();
                }
                break;
            default:
                // No frame will run to clear the flags, so they are cleared here. Returning false
                // skips Settle.
                Input.anyKeyDown = false;
                Input.bMouseDown = false;
                return false;
        }
        Settle();
        return true;
    }

    // Runs frames until nothing but the wait for a key or a click is left running.
    public static void Settle()
    {
        // Cleared so that they report only this command's frames.
        sCover = string.Empty;
        bSaveIconShown = false;
        // The do-while runs at least one frame. It stops when every remaining routine's type name
        // contains WaitForInput, when no routine is left, or after iMaxFrames frames.
        int iFrames = 0;
        do
        {
            // A frame may rebuild the scene and replace current, so the images are fetched anew
            // each frame instead of once before the loop.
            Player.Frame();
            Image imgCover = current.Get<Image>("imgFadeCover");
            if (imgCover.gameObject.activeInHierarchy && imgCover.color.a > 0)
            {
                // The last visible cover wins. Red above 0.5 reads as white, so a cover with r=1
                // gives white and one with r=0 gives black.
                sCover = imgCover.color.r > 0.5f ? "white" : "black";
            }
            // Or-ed in, so an icon that showed for any frame counts even if it has faded back to
            // alpha 0 by the end.
            bSaveIconShown |= current.Get<Image>("imgSaveIcon").color.a > 0;
        }
        while (++iFrames < iMaxFrames && Player.Routines().Exists(ie => !ie.GetType().Name.Contains("WaitForInput")));
    }

    public static string Describe()
    {
        StringBuilder sbScreen = new StringBuilder();
        if (sCover != string.Empty)
        {
            sbScreen.AppendLine("(through a " + sCover + " cover)");
        }

        if (Shown("goTitle"))
        {
            // Continue is listed only while the title buttons are shown, the same test that
            // Command uses for continue.
            sbScreen.AppendLine(Shown("goTitleButtons") ? "[Title]  Start   Continue" : "[Title]  Start");
        }
        else
        {
            Color clrDream = current.Get<Image>("imgDreamBG").color;
            if (Shown("goAwakeBGs"))
            {
                // A day background alpha above 0.5 reads as day. After the night fade takes it to
                // 0, this prints [Night].
                sbScreen.Append(current.Get<Image>("imgDayBG").color.a > 0.5f ? "[Day]" : "[Night]");
            }
            else if (Shown("goDreamBGs"))
            {
                sbScreen.AppendFormat("[Dream, tint {0:0.00} {1:0.00} {2:0.00}, white {3:0.00}]", clrDream.r, clrDream.g, clrDream.b, current.Get<Image>("imgDreamWhite").color.a);
            }
            else
            {
                // With both background groups hidden, the special background's sprite name stands
                // for the screen, such as Cafe or Credits.
                sbScreen.Append("[" + current.Get<Image>("imgSpecialBG").sprite.name + "]");
            }
            sbScreen.AppendLine("  " + current.Get<Text>("txtTime").text + "  " + current.Get<Text>("txtDate").text);
            // The dream text is used whenever the awake layout is hidden, the credits included.
            sbScreen.AppendLine(current.Get<Text>(Shown("goAwakeLayout") ? "txtDay" : "txtDream").text);
        }

        for (int i = 0; i < 3; i++)
        {
            GameObject goButton = ChoiceButton(i);
            // Buttons at alpha 0 are left out, and the numbering keeps each slot, so slots 0 and 2
            // alone print as 1) and 3).
            if (goButton != null && goButton.GetComponent<Image>().color.a > 0)
            {
                sbScreen.AppendLine("  " + (i + 1) + ") " + goButton.GetComponentInChildren<Text>().text);
            }
        }
        if (Shown("goScriptLog"))
        {
            sbScreen.AppendLine("--- log ---\n" + current.Get<Text>("txtScriptLog").text + "-----------");
        }
        if (bSaveIconShown)
        {
            sbScreen.AppendLine("(the save icon showed)");
        }
        // The trailing blank line separates one screen from the next.
        return sbScreen.AppendLine().ToString();
    }
}
