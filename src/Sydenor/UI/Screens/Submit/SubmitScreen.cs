/*
 * Builds the submit step of the project editor. LoadViews wires the back and submit buttons to a
 * SubmitScreenController, clears the item list, shows a full-screen loading overlay and asks the
 * controller to reload. The controller then fills the view through Set with the project name, an
 * overall validity flag and a list of items. Each item becomes a row from one of two UXML
 * templates: plain text or a star rating with a note. The dialog helpers report open, upload and
 * file-change errors.
 */
using System.Collections.Generic;

using Sydenor.Backend.Project;
using Sydenor.Backend.Project.VideoStability;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements;
using Sydenor.UI.Elements.ScrollView;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Common.ContentMenu;
using Sydenor.UI.Screens.Common.Rating;

using UnityEngine;
using UnityEngine.UIElements;

using IO = System.IO;


using VTMath = SydenorLib.Maths.VTMath;

namespace Sydenor.UI.Screens.Submit
{
    public class SubmitScreen : UIScreen
    {
        /// <summary>
        /// Base row model. Valid has three states: true selects the positive icon, false selects
        /// the negative icon and recolours the row text, and null shows no icon and leaves the
        /// styling as it is.
        /// </summary>
        public class ItemData
        {
            public string     Title;
            public bool?      Valid;
        }

        public class StringItemData : ItemData
        {
            public string Value;

            public static StringItemData Empty => new StringItemData();
        }

        public class RatingItemData : ItemData
        {
            public float    Value;
            public string   Text;

            public static RatingItemData Empty => new RatingItemData();
        }

        private const string PositiveIconPath = "Icons/icon-positive";
        private const string NegativeIconPath = "Icons/icon-negative";

        private SubmitScreenController  controller;

        [SerializeField]
        private VisualTreeAsset         ratingItemAsset;
        [SerializeField]
        private VisualTreeAsset         stringItemAsset;

        Button                          backButton;
        Button                          submitButton;
        Label                           projectName;
        ScrollView                      itemsScrollView;

        ContentMenu                     contentMenu;

        protected override void Initialize()
        {
            base.Initialize();
            // The file-change dialog is handed to the controller as a callback here. LoadViews
            // dereferences controller, so Initialize must run before it.
            controller = new SubmitScreenController(this) { FileChangeDetected = ShowFileChangeDetectedDialog };
        }

        public void LoadProject(int projectId, VideoStabilityAnalyzer stabilityAnalyzer)
        {
            controller.LoadProject(projectId, stabilityAnalyzer);
        }

        protected override void LoadViews()
        {
            base.LoadViews();


            contentMenu         = new ContentMenu(root.Q("ContentMenu"), ScreenStep.Submit);

            VisualElement content = root.Q("ScreenContent");

            backButton          = content.Q<Button>("BackButton");
            submitButton        = content.Q<Button>("SubmitButton");
            projectName         = content.Q<Label>("ProjectName");
            itemsScrollView     = content.Q<ScrollView>("Items");

            itemsScrollView.AddManipulator(new MouseScrollManipulator(itemsScrollView));

            backButton.clickable.clicked       += controller.BackToImport;
            submitButton.clickable.clicked     += controller.SubmitProject;

            // Submit stays disabled until Set receives a valid flag of true.
            submitButton.SetEnabled(false);

            // Drops any rows left from the template or from an earlier load before the controller
            // repopulates the list.
            itemsScrollView.Clear();

            ShowFullScreenLoading();

            controller.OnScreenReloaded();
        }

        /// <summary>
        /// Replaces every row on each call. The running index lets CreateInfoLine hide the
        /// separator on the first row only.
        /// </summary>
        public void Set(string prjName, bool valid, List<ItemData> items)
        {
            projectName.text = prjName;
            submitButton.SetEnabled(valid);
            itemsScrollView.Clear();

            int i = 0;
            foreach(ItemData item in items) {
                itemsScrollView.Add(CreateInfoLine(item, i++));
            }
        }

        VisualElement CreateInfoLine(ItemData data, int index)
        {
            TemplateContainer       infoLine = null;

            // The row template is chosen by the item's runtime type. Only StringItemData and
            // RatingItemData are handled.
            switch(data) {
                case StringItemData sid: {
                    infoLine            = stringItemAsset.Instantiate();
                    Label   text        = infoLine.Q<Label>("Text");

                    text.text           = sid.Value;
                    // Only an explicit false switches the text from the subtle style to the
                    // negative style. Null is treated like true here.
                    if (data.Valid is false) {
                        text.RemoveFromClassList("subtle");
                        text.AddToClassList("negative");
                    }
                    break;
                }

                case RatingItemData rid: {
                    infoLine            = ratingItemAsset.Instantiate();

                    // Rating
                    Rating  rating      = new Rating(infoLine.AssertQ("Rating"));
                    // The stars receive the raw value, without clamping.
                    rating.SetStarsRating(rid.Value);

                    // The score text is the value passed through VTMath.Floor with step 0.1,
                    // clamped to the range 0 to 5 and printed with one decimal. A value of 6.2 is
                    // clamped to 5 and shows "5.0". The stars on the previous line still get 6.2.
                    float   r           = VTMath.Clamp(VTMath.Floor(rid.Value, 0.1f), 0.0f, 5.0f);
                    infoLine.Q<Label>("Text").text = $"{r:F1}";

                    // Note
                    Label noteLabel     = infoLine.Q<Label>("Note");
                    noteLabel.text      = rid.Text;
                    if (data.Valid is false) {
                        noteLabel.RemoveFromClassList("subtle");
                        noteLabel.AddToClassList("negative");
                    }
                    break;
                }
            }

            // Index 0 hides the separator, so separators appear only between rows.
            infoLine.Q("Separator").SetDisplay(index > 0);
            // Nested conditional over the nullable Valid: true gives the positive path, false the
            // negative path, and null gives a null path.
            infoLine.Q("Icon").style.backgroundImage
                        = (StyleBackground)Resources.Load<Texture2D>(data.Valid is true
                                                                     ? PositiveIconPath
                                                                     : (data.Valid is false
                                                                        ? NegativeIconPath
                                                                        : null));

            infoLine.Q<Label>("Title").text = data.Title;

            return infoLine;
        }
    
        /// <summary>
        /// Shown when the project cannot be opened. The dialog has a title but no body text, and
        /// its single button returns to the projects screen.
        /// </summary>
        public void ShowErrorOpeningProjectDialog()
        {
            var buttons = new[]
            {
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, I18n.Ugc.Get("importDialogProjectErrorButton"), UIController.Instance.ShowProjectsScreen),
            };
            var dialog = SimpleDialog.Create(I18n.Ugc.Get("importDialogProjectErrorTitle"), null, buttons);
            ShowDialog(dialog);
        }

        /// <summary>
        /// Shown when the upload fails. Its only button also leads back to the projects screen.
        /// </summary>
        public void ShowErrorUploadProjectDialog()
        {
            var buttons = new[]
            {
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, I18n.Ugc.Get("submitDialogErrorUploadButton"), UIController.Instance.ShowProjectsScreen),
            };
            var dialog = SimpleDialog.Create(I18n.Ugc.Get("submitDialogErrorUploadTitle"), I18n.Ugc.Get("submitDialogErrorUploadText"), buttons);
            ShowDialog(dialog);
        }

        /// <summary>
        /// Invoked by the controller through FileChangeDetected. The user can only confirm, and
        /// confirming sends them back to the import step through controller.ReturnToImport.
        /// </summary>
        private void ShowFileChangeDetectedDialog()
        {
            var buttons = new[]
            {
                new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Active, "Ok", dialog => { controller.ReturnToImport(); }),
            };
            var dialog = SimpleDialog.Create("Video file(s) changed",
                "Local file change detected. You will be redirected back to the import screen.\n" +
                "To prevent data inconsistency video editing was reset.", buttons);
            ShowDialog(dialog);
        }
    }
}
