/*
 * Fills one instantiated row template from an ImportedFileItemData. It sets icon classes, the file
 * name with its full path as a tooltip, the duration, an error text and the remove action that
 * ImportScreen passes in.
 */
using Sydenor.Backend.Project;
using Sydenor.UI.Elements;
using Sydenor.UI.Elements.Utils;
using System;
using System.IO;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Import
{
    public class ImportedFileItem
    {
        public ImportedFileItem(VisualElement root, ImportedFileItemData data, Action delete)
        {
            Label nameLabel = root.Q<Label>("Name");
            TextElement durationLabel = root.Q<TextElement>("Duration");
            VisualElement highResIcon = root.Q<VisualElement>("VideoLow");
            Label errorLabel = root.Q<Label>("ErrorLabel");
            Button removeButton = root.Q<Button>("RemoveButton");
        
            // The CSS classes switch the GPS, video and low-res indicators; the video class is off
            // only for a missing or changed file.
            root.SetClass("gpsExists", data.Status != VideoFileCheckResult.GpsFileNotExist);
            root.SetClass("highResExists", data.Status is not (VideoFileCheckResult.VideoFileNotExist or VideoFileCheckResult.VideoFileChanged));
            root.SetClass("lowResExists", data.HasLowRes);
        
            nameLabel.text = Path.GetFileName(data.Path);
            RegisterTooltip(nameLabel, data.Path);
            
            // The "hh" format shows only the hours part of the TimeSpan, from 0 to 23, and drops
            // days, so 25 hours displays as 01:00:00.
            durationLabel.text = data.Length.ToString("hh\\:mm\\:ss");
        
            removeButton.clicked += delete;

            // The "VideoLow" element gets a tooltip only when no low-res copy was found.
            if(!data.HasLowRes)
                RegisterTooltip(highResIcon, I18n.Ugc.Get("importScreenMissingLowResToolTip"));
        
            // Only missing or changed video produces text; GpsFileNotExist and every other state
            // leave the label empty.
            errorLabel.text = data.Status switch
            {
                VideoFileCheckResult.VideoFileNotExist => I18n.Ugc.Get("importScreenVideoFileMissing"),
                VideoFileCheckResult.VideoFileChanged => I18n.Ugc.Get("importScreenVideoFileChanged"),
                VideoFileCheckResult.GpsFileNotExist => "",
                _ => ""
            };
        }
    
        /// <summary>
        /// Sets the tooltip text and starts the shared hover handler each time the pointer enters
        /// the element.
        /// </summary>
        private static void RegisterTooltip(VisualElement element, string tooltip)
        {
            element.tooltip = tooltip;
            element.RegisterCallback<MouseEnterEvent>(_ => TooltipHandler.StartHover(element));
        }
    }
}
