/*
 * Opens help articles in the system browser through Application.OpenURL, building each link from a
 * fixed base plus an article path. Editor steps map to paths through KnowledgeBaseArticles, and
 * the projects screen has its own path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sydenor.UI.Screens.Common.ContentMenu
{
    public class KnowledgeBaseHelper
    {
        private const string BaseUrl = "https://support.example/hc/en-us/articles/";
        private const string ProjectArticle = "45996941289745-Project-screen-in-SYDENOR-Route-Creator";

        /// <summary>
        /// ModelEditor has no entry, so it gets no article, and ContentMenu hides its help button
        /// there.
        /// </summary>
        public static readonly IReadOnlyDictionary<ScreenStep, string> KnowledgeBaseArticles = new Dictionary<ScreenStep, string>()
        {
            { ScreenStep.Import, "45996981649937-Import-screen-in-SYDENOR-Route-Creator" },
            { ScreenStep.Cutting, "45997003640721-Video-edit-screen-in-SYDENOR-Route-Creator" },
            { ScreenStep.Submit, "45997028089873-Submit-screen-in-SYDENOR-Route-Creator" },
            { ScreenStep.StartFinish, "45576248039953-Start-and-Finish-lines" },
            { ScreenStep.Segments, "45345806706705-Segments" },
            { ScreenStep.LaneWidth, "45577882126225-Lane-definition" },
            { ScreenStep.Lighting, "45169299357329-Lighting" },
            { ScreenStep.Models, "45310146770321-Route-Models" },
            { ScreenStep.Visibility, "45128928959121-Visibility" },
            { ScreenStep.HeightProfile, "45110645194897-Height-Profile" },
            { ScreenStep.Summary, "46464621632913-Summary-screen-and-publishing-your-route" }
        };
        
        public static void OpenProjectsKnowledgeBase()
        {
            OpenKnowledgeBase(ProjectArticle);
        }

        public static void OpenKnowledgeBase(ScreenStep step)
        {
            // A step without an article does nothing, with no error and no log.
            if (KnowledgeBaseArticles.TryGetValue(step, out var path))
                OpenKnowledgeBase(path);
        }

        private static void OpenKnowledgeBase(string articleUrl)
        {
            // The path is appended directly with no separator added, so the base must keep its
            // trailing slash.
            Application.OpenURL(BaseUrl + articleUrl);
        }
    }
}
