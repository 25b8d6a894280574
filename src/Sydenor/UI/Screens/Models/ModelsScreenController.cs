/*
 * Runs the models editing screen. It loads the AR asset catalogue for the project and filters it
 * for the gallery by category tag, favorites, the admin-only flag and search text. Placement,
 * clipboard, undo and redo requests go to the project's models controller. State shared between
 * calls is the loaded asset list, the selected tag and search text, and the selected gallery
 * model; changing the tag or the search clears the gallery selection and rebuilds the gallery. The
 * constructor wires delegates on ModelsController, so a project controller must exist when this
 * class is built, and PopulateGallery reads the asset list that LoadAssets fills. Selection
 * changes rebuild the edit tab, and Update polls the single selected model's frame to keep the
 * shown distance in sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using SydenorLib.Utils.Threading;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.Project;
using Sydenor.Backend.Settings;
using Sydenor.TransformationTools;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Models.Widgets;

namespace Sydenor.UI.Screens.Models
{
    public class ModelsScreenController : EditRouteScreenControllerBase
    {
        /// <summary>
        /// Pseudo-tags for the category filter. In PopulateGallery, TagAll and the empty string
        /// turn tag filtering off, and TagFavorites matches assets whose AssetUrl is in the saved
        /// favorites list.
        /// </summary>
        public const string TagAll = "All";
        public const string TagFavorites = "Favorites";
        public const int MaxInRideMessageLength = 300;
        public const float MaxInRideMessageDuration = 60;

        /// <summary>
        /// Sections combine with bitwise OR. For example, OnSelectionChanged builds Model | Message
        /// = 5 for a message model. All is ~0, which sets every bit.
        /// </summary>
        [Flags]
        public enum EditTabSection
        {
            None = 0,
            Model = 1,
            Sound = 2,
            Message = 4,
            All = ~0
        }

        private readonly ModelsScreen screen;
        /// <summary>
        /// Assets carrying any of these tags are left out of the gallery and the category list.
        /// GetModels and SelectionValidator compare against the same literal directly, not against
        /// this array.
        /// </summary>
        private readonly string[] excludedTags = { "mask object" };

        private readonly ARAssetsManager assetsManager;
        /// <summary>
        /// Null until LoadAssets finishes. Each entry pairs the asset metadata with the path passed
        /// to SetPlacementModel.
        /// </summary>
        private List<(ARAssetData data, string path)> assets;

        private readonly AppSettingsManager settingsManager;

        /// <summary>
        /// Frame last pushed to the screen by Update, kept so SetEditModel runs only when the frame
        /// actually moves.
        /// </summary>
        private float editedModelLastFrame;

        /// <summary>
        /// UnregisterCallbacks and OnScreenDisabled check this for null before using it.
        /// </summary>
        public ARModelsController ModelsController => ProjectController != null ? ProjectController.ModelsController : null;
        public ARAssetData SelectedGalleryModel { get; private set; }

        private string selectedTag = TagAll;
        private string selectedSearch = "";

        /// <summary>
        /// The three controller delegates are assigned rather than added, so each assignment
        /// replaces whatever handler was set before.
        /// </summary>
        public ModelsScreenController(ModelsScreen screen) : base(screen)
        {
            this.screen = screen;
            assetsManager = Caliburn.Micro.IoC.Get<ARAssetsManager>();
            settingsManager = Caliburn.Micro.IoC.Get<AppSettingsManager>();
            ModelsController.ReplaceAction = SetReplaceMode;
            ModelsController.PlacementModeFinished = OnPlacementModeFinished;
            ModelsController.ReplacementFinished = OnSelectionChanged;
        }

        /// <summary>
        /// Scene models without the mask-object tag, ordered by ascending frame.
        /// </summary>
        public IEnumerable<ARModelEditor> GetModels()
        {
            return SceneController.GetModels().Where(x => !x.HasTag("mask object")).OrderBy(x => x.Frame);
        }

        /// <summary>
        /// Models for in-ride messages open the edit tab right after placement so their text can be
        /// entered.
        /// </summary>
        private void OnPlacementModeFinished(ARModelEditor asset)
        {
            if (asset.IsInRideMessage)
                screen.SwitchToEditAndFocus();
        }

        public void SetReplaceMode(bool active)
        {
            screen.ShowReplaceGalleryModels(active);
        }

        /// <summary>
        /// Clears the gallery selection first, so the placement model can't refer to an asset the
        /// new filter hides.
        /// </summary>
        public void SelectCategoryTag(string tag)
        {
            selectedTag = tag;
            SelectedGalleryModel = null;
            screen.UpdateAssetTagFilter();
            PopulateGallery();
        }

        public string SelectedCategoryTag()
        {
            return selectedTag;
        }

        public void SelectSearchText(string text)
        {
            selectedSearch = text;
            SelectedGalleryModel = null;
            PopulateGallery();
        }

        public string SelectedSearchText()
        {
            return selectedSearch;
        }

        /// <summary>
        /// Retrieve list of tags for current or default tags
        /// </summary>
        public List<string> GetPrimaryTagList()
        {
            // The result always starts with All. Favorites follows when it applies, then the first
            // tag of each asset in catalogue order, without duplicates, empty strings or excluded
            // tags. For example, assets tagged [tree, nature], [car] and [tree] give All, tree,
            // car.
            var res = new List<string> {TagAll};
            if (assets == null)
                return res;
            
            // The Count check skips the asset scan when nothing is saved. AnyFavorites also
            // requires that a saved URL matches a loaded asset.
            if (GetFavorites().Count > 0 && AnyFavorites())
                res.Add(TagFavorites);
            
            foreach (var (assetData, _) in assets)
            {
                // Only an asset's first tag makes it a category, but PopulateGallery matches the
                // selected tag against all of an asset's tags.
                var firstTag = assetData.Tags.FirstOrDefault();
                if (firstTag != null && firstTag.Length > 0 &&!res.Contains(firstTag) && !excludedTags.Contains(firstTag))
                    res.Add(firstTag);
            }
            return res;
        }

        /// <summary>
        /// Clicking the selected asset again deselects it, and null always ends up as no selection.
        /// For a non-null asset, the path comes from the assets entry with the same AssetUrl; First
        /// throws if no such entry exists.
        /// </summary>
        public void ToggleSelectedGalleryObject(ARAssetData obj)
        {
            SelectedGalleryModel = SelectedGalleryModel == obj ? null : obj;
            screen.UpdateGalleryModels();
            if (SelectedGalleryModel == null)
                ModelsController.SetPlacementModel(null, null);
            else
                ModelsController.SetPlacementModel(SelectedGalleryModel, assets.First(x => x.data.AssetUrl == SelectedGalleryModel.AssetUrl).path);
        }

        public override void Undo()
        {
            ModelsController.Undo();
        }

        public override void Redo()
        {
            ModelsController.Redo();
        }

        public void DeselectAll()
        {
            ToggleSelectedGalleryObject(null);
            ModelsController.CloseSelection();
        }

        public void PasteFromClipboard()
        {
            // Pasted models go to the current target distance plus 8.
            ModelsController.PasteFromClipboard(ScenePositionController.TargetDistance + 8);
        }

        public void CutToClipboard()
        {
            // The copy runs first, while the selection still holds the models that the next call
            // removes.
            ModelsController.CopySelectionToClipboard();
            ModelsController.RemoveSelectedModels();
        }

        protected override async Task LoadProjectExtras(CancellationToken ct)
        {
            await LoadAssets(ct);
        }

        /// <summary>
        /// Any failure, cancellation included, is logged. The list becomes empty only if it was
        /// still null, so the gallery and tag list work on an empty catalogue and a list loaded
        /// earlier is kept.
        /// </summary>
        private async Task LoadAssets(CancellationToken ct)
        {
            try
            {
                assets = await assetsManager.LoadDataAndPathSync(ct);
            }
            catch (Exception ex)
            {
                ScreenController.Log.Error(ex);
                assets ??= new List<(ARAssetData data, string path)>();
            }
        }

        /// <summary>
        /// An asset is listed when it passes the admin check, the tag check, has no excluded tag,
        /// and its Name contains the search text ignoring case. Blank search text matches
        /// everything, and "tre" matches "Pine Tree". Favorites are read once per rebuild.
        /// </summary>
        public void PopulateGallery()
        {
            var favorites = GetFavorites();
            
            screen.LoadGalleryModels(assets.Where(x =>
                {
                    if (x.data.AdminOnly && !settingsManager.Load().AdminGallery)
                        return false;
                    var catchTag = selectedTag.Length == 0 || selectedTag == TagAll ||
                                   (selectedTag == TagFavorites && favorites.Contains(x.data.AssetUrl)) ||
                                   x.data.Tags.Contains(selectedTag);
                    return catchTag &&
                           !x.data.Tags.Any((t) => excludedTags.Contains(t)) &&
                           (string.IsNullOrWhiteSpace(selectedSearch) || x.data.Name.Contains(selectedSearch, StringComparison.OrdinalIgnoreCase));
                }).Select(x=>x.data).ToList());
        }

        /// <summary>
        /// Pushes the current video, route length, playback and history state to the screen. It
        /// then builds the gallery and edit tab and hides the loading overlay last.
        /// </summary>
        protected override void InitScreen()
        {
            base.InitScreen();

            UpdateDisplayOptions();
            screen.SetVideo(SceneController.TargetTexture);
            screen.SetRouteDistance(SceneController.TotalDistance);
            screen.UpdatePlaybackSpeed(ScenePositionController.PlaybackSpeed, ScenePositionController.RelativePlaybackSpeed);
            screen.CurrentDistanceChanged(ScenePositionController.TargetDistance, ScenePositionController.IsPlaying);
            screen.UpdateTimelinePoints();
            screen.UpdateItemList();
            screen.AttachARManipulator(ModelsController.ARInputHandler);
            screen.UpdateHistoryControl(ModelsController.CanUndo(), ModelsController.CanRedo());
            screen.RefreshSearchTexts();

            PopulateGallery();
            OnSelectionChanged();
            ObjectOutlineController.Clear();
            screen.HideFullScreenLoading();
        }

        /// <summary>
        /// Every subscription here has a matching removal in UnregisterCallbacks; add one there
        /// whenever one is added here.
        /// </summary>
        protected override void RegisterCallbacks()
        {
            base.RegisterCallbacks();

            // Method-group delegates compare equal by target and method, so the later -= with the
            // same group removes these.
            ScenePositionController.PlayStateChanged += screen.PlayModeUpdate;
            ScenePositionController.TargetDistanceChanged += screen.CurrentDistanceChanged;
            ScenePositionController.PlaybackSpeedChanged += PlaybackSpeedChanged;

            ModelsController.HistoryChanged += OnHistoryChanged;
            ModelsController.ModelsChanged += screen.UpdateKeyframes;
            ModelsController.ModelsChanged += screen.UpdateItemList;
            ModelsController.SelectionChanged += screen.UpdateKeyframesSelection;
            ModelsController.SelectionChanged += screen.UpdateItemListSelection;
            ModelsController.PointerManipulation += screen.UpdateCursor;

            ModelsController.SelectionChanged += OnSelectionChanged;
            ModelsController.SetSelectionValidator(SelectionValidator);
        }

        protected override void UnregisterCallbacks()
        {
            base.UnregisterCallbacks();

            // The controllers can be null here when no project controller exists, hence the
            // guards.
            if (ScenePositionController != null)
            {
                ScenePositionController.PlayStateChanged -= screen.PlayModeUpdate;
                ScenePositionController.TargetDistanceChanged -= screen.CurrentDistanceChanged;
                ScenePositionController.PlaybackSpeedChanged -= PlaybackSpeedChanged;
            }

            if (ModelsController != null)
            {
                ModelsController.HistoryChanged -= OnHistoryChanged;
                ModelsController.ModelsChanged -= screen.UpdateKeyframes;
                ModelsController.ModelsChanged -= screen.UpdateItemList;
                ModelsController.SelectionChanged -= screen.UpdateKeyframesSelection;
                ModelsController.SelectionChanged -= screen.UpdateItemListSelection;
                ModelsController.PointerManipulation -= screen.UpdateCursor;

                ModelsController.SelectionChanged -= OnSelectionChanged;
            }
        }

        /// <summary>
        /// Keeps mask-object models from being selected. Null is allowed, so clearing the selection
        /// still passes.
        /// </summary>
        private bool SelectionValidator(ARModelEditor model)
        {
            return model == null || !model.HasTag("mask object");
        }

        private void PlaybackSpeedChanged(float speed)
        {
            screen.UpdatePlaybackSpeed(speed);
        }

        /// <summary>
        /// Turns on the models, sounds, rider helper and trajectory view, and turns off the
        /// distance, width, light and lane-rider helpers.
        /// </summary>
        public override void UpdateDisplayOptions()
        {
            base.UpdateDisplayOptions();
            SceneController.SetDistanceVisibilityHelperActive(false);
            SceneController.SetEditDistanceHelperActive(false);
            SceneController.SetWidthHelpersActive(false);
            SceneController.SetLightHelpersActive(false);
            SceneController.SetLaneRidersHelperActive(false);
            SceneController.SetModelsActive(true);
            SceneController.SetSoundsActive(true);
            SceneController.SetTrajectoryVisualizationActive(false, false, true, true, 0.1f);
            SceneController.SetRiderHelperActive(true);
        }

        private void OnHistoryChanged()
        {
            screen.UpdateHistoryControl(ModelsController.CanUndo(), ModelsController.CanRedo());
        }

        public override void OnScreenDisabled()
        {
            base.OnScreenDisabled();
 
            if (ModelsController != null)
                ModelsController.StopEditMode();
        }

        /// <summary>
        /// Only acts when exactly one model is selected. The start-relative distance is converted
        /// to an origin distance and then to a frame.
        /// </summary>
        public void UpdateDistance(float distanceFromStart)
        {
            if (ModelsController.SelectedModels.Count != 1)
                return;
            var model = ModelsController.SelectedModels.First();
            var distanceFromOrigin = GetDistanceFromOrigin(distanceFromStart);
            model.Frame = SceneController.GetFrame(distanceFromOrigin);
            screen.UpdateKeyframes();
        }

        /// <summary>
        /// Creates the message object on first edit; the duration is given in seconds.
        /// </summary>
        public void UpdateMessageDuration(float duration)
        {
            if (ModelsController.SelectedModels.Count != 1)
                return;
            var model = ModelsController.SelectedModels.First();
            model.InRideMessage ??= new ARInRideMessage();
            model.InRideMessage.Duration = TimeSpan.FromSeconds(duration);
        }

        /// <summary>
        /// The analytics event compares the incoming text with the previously stored text before
        /// the trimmed text replaces it.
        /// </summary>
        public void UpdateMessage(string message)
        {
            if (ModelsController.SelectedModels.Count != 1)
                return;
            var model = ModelsController.SelectedModels.First();
            model.InRideMessage ??= new ARInRideMessage();

            if (message != model.InRideMessage.Text)
            {
                Analytics.SendModelInRideMessageEditedInteractionEventAsync().AsyncCall();
            }

            model.InRideMessage.Text = message.Trim();
        }

        /// <summary>
        /// Per-frame poll that catches frame changes made outside the distance field, such as
        /// dragging in the scene. Approximately ignores tiny float differences.
        /// </summary>
        public void Update()
        {
            if (ModelsController.SelectedModels.Count == 1)
            {
                var model = ModelsController.SelectedModels.First();
                if (!Mathf.Approximately(model.Frame, editedModelLastFrame))
                {
                    screen.SetEditModel(SceneController.GetDistance(model.Frame));
                    editedModelLastFrame = model.Frame;
                }
            }
        }

        /// <summary>
        /// Clears the edit tab and shows only the sections that apply. Model appears for a single
        /// selection. Message is added when the model has the in-ride message tag or already holds
        /// a message. A missing message is shown as a new default one without being stored on the
        /// model.
        /// </summary>
        private void OnSelectionChanged()
        {
            screen.ClearEditTab();
            var section = EditTabSection.None;
            if (ModelsController.SelectedModels.Count == 1)
            {
                section = EditTabSection.Model;
                var model = ModelsController.SelectedModels.First();
                screen.SetEditModel(SceneController.GetDistance(model.Frame));

                if (model.HasTag("in-ride message") || model.InRideMessage != null)
                {
                    var msg = model.InRideMessage ?? new ARInRideMessage();
                    section |= EditTabSection.Message;
                    screen.SetEditInRideMessage(msg.Text, (float)msg.Duration.TotalSeconds);
                }
            }

            screen.UpdateEditTabVisibility(section);
        }

        public bool IsFavorite(ARAssetData data)
        {
            return GetFavorites().Contains(data.AssetUrl);
        }

        /// <summary>
        /// Returns without saving when the favorite state already matches. After saving, an open
        /// Favorites view falls back to All when no loaded asset is a favorite any more; otherwise
        /// the gallery is refreshed.
        /// </summary>
        public void SetFavorite(bool isFavorite, string assetUrl)
        {
            var favorites = GetFavorites();
            if (isFavorite)
            {
                if (favorites.Contains(assetUrl))
                    return;
                favorites.Add(assetUrl);
            }
            else
            {
                if (!favorites.Contains(assetUrl))
                    return;
                favorites.Remove(assetUrl);
            }
            // Saves the whole edited list as the new favorites setting.
            settingsManager.Save(s => s.ModelsFavorites = favorites);

            if (selectedTag != TagFavorites)
                return;

            if (!AnyFavorites())
                SelectCategoryTag(TagAll);
            else
                PopulateGallery();
        }

        /// <summary>
        /// Never returns null: a missing setting becomes a new empty list, which is stored only
        /// when SetFavorite saves.
        /// </summary>
        private List<string> GetFavorites()
        {
            var favorites = settingsManager.Load().ModelsFavorites;
            return favorites ?? new List<string>();
        }

        /// <summary>
        /// False before the assets load, and true only when a saved favorite matches a loaded
        /// asset.
        /// </summary>
        private bool AnyFavorites()
        {
            if (assets == null) 
                return false;
            
            var favorites = GetFavorites();

            return assets.Any(tp => favorites.Contains(tp.data.AssetUrl));
        }
    }
}
