using System;
using System.Collections.Generic;
using UnityEngine;
using Ink.Runtime;

public class InkWrapper : MonoBehaviour
{

    [SerializeField]
    private TextAsset inkJSONAsset;
    [SerializeField]
    private MainScript main;
    private Story story;

    [SerializeField]
    private string sAltStart;


    private void Start()
    {
        StartStory();
    }

    // Creates a new Story object with the compiled story which we can then play!
    private void StartStory()
    {
        story = new Story (inkJSONAsset.text);
        // When an alternate start path is set, the story jumps there instead of running from its
        // opening.
        if (sAltStart != string.Empty)
        {
            // Advances one line before jumping and discards that line's text.
            story.Continue();
            story.ChoosePathString(sAltStart);
        }
        
    }



    public string GetLine()
    {
        // Stays empty when the story cannot continue, so callers get an empty string rather than
        // another line.
        string sDialogueLine = string.Empty;

        if (story.canContinue)
        {
            sDialogueLine = story.Continue();
            sDialogueLine = sDialogueLine.Trim();
        }
  
        return sDialogueLine;
    }

    public List<string> GetTags()
    {
        List<string> llsTags = new List<string>();
        // Reads the tags of the line most recently produced by Continue.
        for ( int i = 0; i < story.currentTags.Count; i++ )
        {
            llsTags.Add(story.currentTags[i].Trim());
        }
        return llsTags;
    }
    
    public List<string> GetChoices()
    {
        Debug.Log("Getting Choices");
        List<string> lChoiceList = new List<string>();

        for (int i = 0; i < story.currentChoices.Count; i++)
        {
            Choice choice = story.currentChoices[i];
            lChoiceList.Add(choice.text.Trim());
        }
        return lChoiceList;
    }

    public bool MakeChoice(int iChoice)
    {
        bool bValidIdx = false;
        // Out-of-range indices leave the story unchanged and return false.
        if (iChoice >= 0 && iChoice < story.currentChoices.Count )
        {
            story.ChooseChoiceIndex(iChoice);
            bValidIdx = true;
        }

        return bValidIdx;
    }

    /// <summary>
    /// Replays a saved list of choice indices: for each one, reads all pending lines, logs them
    /// through main, then takes that choice, so the log ends up matching the replayed path.
    /// </summary>
    public void ContinueToSave(List<int> ilChoiceList)
    {
       
        for (int i = 0; i < ilChoiceList.Count; i++ )
        {
            List<string> llsDialogue = new List<string>();
            while ( story.canContinue)
            {
                string sDialogue = story.Continue();
                List<string> lsTags = story.currentTags;
                if (lsTags.Count > 0)
                {
                    // Lines whose first tag is "Time" or "Date" are left out of the log; untagged
                    // lines are kept.
                    if (lsTags[0] == "Time" || lsTags[0] == "Date")
                    {
                    }
                    else
                    {
                        llsDialogue.Add(sDialogue);
                    }
                }
                else
                {
                    llsDialogue.Add(sDialogue);
                }
                
            }
            main.AddLogLines(llsDialogue);
            // Choosing only after the loop means the story has reached its choice point before the
            // index is applied.
            story.ChooseChoiceIndex(ilChoiceList[i]);
        }
    }



}
