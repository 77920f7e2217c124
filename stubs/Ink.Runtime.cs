// Stand-in for ink's runtime (Ink.Runtime): not ink itself, but a thin class that hands every
// call on to the Story of the npm package inkjs (node_modules/inkjs/dist/ink.js, embedded in
// this assembly), run in-process by Jint. It holds no story logic of its own.
using System.Collections.Generic;
using System.IO;
using Jint;
using Jint.Native;

namespace Ink.Runtime
{
    /// <summary>
    /// Carries only the choice's text. Ink's own Choice also gives its index and paths, which this
    /// stub leaves out.
    /// </summary>
    public class Choice
    {
        public string text;
    }

    public class Story
    {
        private static string sInkjs;

        private Engine engine = new Engine();
        private JsValue jsStory;

        public Story(string sJson)
        {
            if (sInkjs == null)
            {
                using (StreamReader srInkjs = new StreamReader(typeof(Story).Assembly.GetManifestResourceStream("ink.js")))
                {
                    sInkjs = srInkjs.ReadToEnd();
                }
            }

            engine.Execute(sInkjs);
            jsStory = engine.Construct(engine.Evaluate("inkjs.Story"), sJson);
        }

        public bool canContinue
        {
            get { return jsStory.Get("canContinue").AsBoolean(); }
        }

        public List<string> currentTags
        {
            get
            {
                List<string> slTags = new List<string>();
                foreach (JsValue jsTag in jsStory.Get("currentTags").AsArray())
                {
                    slTags.Add(jsTag.AsString());
                }
                return slTags;
            }
        }

        public List<Choice> currentChoices
        {
            get
            {
                List<Choice> clChoices = new List<Choice>();
                foreach (JsValue jsChoice in jsStory.Get("currentChoices").AsArray())
                {
                    clChoices.Add(new Choice { text = jsChoice.Get("text").AsString() });
                }
                return clChoices;
            }
        }

        public string Continue()
        {
            return Call("Continue").AsString();
        }

        public void ChooseChoiceIndex(int iChoice)
        {
            Call("ChooseChoiceIndex", iChoice);
        }

        public void ChoosePathString(string sPath)
        {
            Call("ChoosePathString", sPath);
        }

        private JsValue Call(string sMethod, params object[] oaArgs)
        {
            return engine.Invoke(jsStory.Get(sMethod), jsStory, oaArgs);
        }
    }
}
