/*
 * Runs the asset editor screen: it keeps the selected gallery index, filters and orders the
 * gallery by tag, and loads a 3D preview of the selected asset. Asset data comes from one static
 * editor controller that the first instance creates and that later instances reuse. InitScreen
 * turns off the scene helpers, feeds the screen the current video, distance and playback state,
 * fills the gallery and subscribes the screen to model events. Add, duplicate, delete, import,
 * export and reset all go through the shared controller and then update the gallery and selection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.Project;
using Caliburn.Micro;
using SydenorLib.AR;
using Sydenor.TransformationTools;
using Sydenor.UI.Screens.Common;
using UnityEngine;

namespace Sydenor.UI.Screens.AssetEditor
{
    public class AssetEditorScreenController : EditRouteScreenControllerBase
    {
        private readonly AssetEditorScreen screen;

        private readonly ARAssetsManager assetsManager;
        /// <summary>
        /// -1 means no asset is selected, and the editing methods return early on it.
        /// </summary>
        public int CurrentIndex { get; private set; } = -1;

        private float editedModelLastFrame;

        public AssetEditorScreenController(AssetEditorScreen screen) : base(screen)
        {
            this.screen = screen;
            assetsManager = IoC.Get<ARAssetsManager>();

            // Created only once because the field is static, so the asset list and its one-time
            // setup persist across screen instances.
            if (assetEditorController == null)
            {
                assetEditorController = new AssetEditorController();
            }
        }

        private static AssetEditorController assetEditorController;

        public override float TimelineCursorOffset => 0f;

        public ARModelsController ModelsController => ProjectController != null ? ProjectController.ModelsController : null;

        /// <summary>
        /// "All" and the empty string both mean that no tag filter is applied.
        /// </summary>
        private string selectedTag = "All";
        public void SelectCategoryTag(string tag)
        {
            selectedTag = tag;
            PopulateGallery();
        }
        /// <summary>
        /// Adds each asset's first tag once, in asset order, and skips empty tags. For example,
        /// assets tagged [A,B], [B] and [A] give All, A, B.
        /// </summary>
        public List<string> GetPrimaryTagList()
        {
            var tagList = new List<string>{"All"};
            foreach (var data in assetEditorController.GetAssetList())
            {
                string tag = data.Data.Tags.FirstOrDefault();
                if (tag != null && tag.Length > 0 && !tagList.Contains(tag))
                    tagList.Add(tag);
            }
            return tagList;
        }

        public void ToggleSelectedAsset(int index)
        {
            // Selecting the current item again does not reload its data or model.
            if (CurrentIndex == index) return; // ignore, already selected

            CurrentIndex = index;
            screen.UpdateGallerySelection();
            var asset = assetEditorController.GetAssetData(index);
            screen.SetAssetData(asset.Data);
            UpdateValidation();
            // Not awaited, so the preview appears later. Load failures are absorbed inside
            // SetThumbnailModel.
            SetThumbnailModel(asset.Data);
        }
        public void UpdateValidation()
        {
            if (CurrentIndex < 0)
                return;
            screen.SetValidatorStates(assetEditorController.Validate(CurrentIndex));
        }
        private void Deselect()
        {
            CurrentIndex = -1;
            screen.UpdateGallerySelection();
            screen.SetAssetData(null);
        }

        /// <summary>
        /// The gallery item is redrawn only when the controller reports a change, but validation is
        /// refreshed either way.
        /// </summary>
        public void UpdateAssetData()
        {
            if (CurrentIndex == -1)
                return; // do nothing request is ignored

            var asset = screen.GetAssetData();
            if (assetEditorController.UpdateAssetData(asset, CurrentIndex))
                screen.UpdateGalleryItem(CurrentIndex, asset);

            UpdateValidation();
        }

        /// <summary>
        /// Undo and redo do nothing on this screen.
        /// </summary>
        public override void Undo() { }
        public override void Redo() { }

        private void OnHistoryChanged(){ }

        protected override Task LoadProjectExtras(CancellationToken ct)
        {
            return assetEditorController.InitOnce(ct);
        }

        /// <summary>
        /// New assets come first, ordered by their Index. The rest follow in their original order,
        /// because LINQ ordering is stable.
        /// </summary>
        public void PopulateGallery()
        {
            var assetList = assetEditorController.GetAssetList()
                .Where(data => selectedTag.Length == 0 || selectedTag == "All" || data.Data.Tags.Contains(selectedTag))
                .OrderBy(data => data.IsNew ? 0 : 1)
                .ThenBy(data => data.IsNew ? data.Index : int.MaxValue).ToList();

            screen.LoadGalleryModels(assetList);
        }

        /// <summary>
        /// The loading overlay is hidden only after the screen is fed and the events are wired.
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
            // ModelsController is null without a loaded project, so this sequence needs one.
            screen.AttachARManipulator(ModelsController.ARInputHandler);

            screen.UpdateHistoryControl(ModelsController.CanUndo(), ModelsController.CanRedo());

            PopulateGallery();
            
            ModelsController.HistoryChanged += OnHistoryChanged;
            ModelsController.ModelsChanged += screen.UpdateKeyframes;
            
            ModelsController.PointerManipulation += screen.UpdateCursor;
            
            ObjectOutlineController.Clear();
            
            screen.HideFullScreenLoading();
        }

        public override void UpdateDisplayOptions()
        {
            base.UpdateDisplayOptions();
            SceneController.SetDistanceVisibilityHelperActive(false);
            SceneController.SetEditDistanceHelperActive(false);
            SceneController.SetWidthHelpersActive(false);
            SceneController.SetLightHelpersActive(false);
            SceneController.SetLaneRidersHelperActive(false);
            SceneController.SetModelsActive(false);
            SceneController.SetSoundsActive(false);

            SceneController.SetTrajectoryVisualizationActive(false, false, true, true, 0.1f);
            SceneController.SetRiderHelperActive(false);
        }

        /// <summary>
        /// Checked for null because no project may be loaded when the screen closes.
        /// </summary>
        public override void OnScreenDisabled()
        {
            if (ModelsController != null)
                ModelsController.StopEditMode();
        }

        public async Task<string> GetAssetPathAsync(ARAssetData asset)
        {
            var localPath = await assetsManager.GetAssetFileAsync(asset.AssetUrl, true);
            return localPath;
        }
        
        /// <summary>
        /// Returns false for any failure while fetching or loading the model, and the gallery stays
        /// usable.
        /// </summary>
        public async Task<bool> SetThumbnailModel(ARAssetData data)
        {
            try
            {
                var assetPath = await GetAssetPathAsync(data);
                await LoadAsset(data, assetPath); // if failed due to file problems, asset could be missing, but that's no showstopper
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        
        public byte[] SaveThumbnailModel(RenderTexture thumbnail)
        {
            // Uses CurrentIndex as given, including -1 when nothing is selected.
            return assetEditorController.SaveThumbnail(thumbnail, CurrentIndex);
        }
        
        /// <summary>
        /// Can throw exceptions, make sure file exists
        /// </summary>
        private async Task LoadAsset(ARAssetData data, string assetPath)
        {
            var model = await ARCustomModelLoader.GetModelAsync(assetPath);
            screen.InitializeAsset(model, data);
        }

        #region LocalSettings

        public void ExportAssetData()
        {
            // The export runs synchronously between showing and hiding the overlay.
            screen.ShowFullScreenLoading();
            assetEditorController.ExportAdminAssets();
            screen.HideFullScreenLoading();
        }
        
        public void ImportAssetData()
        {
            screen.ShowFullScreenLoading();
            // Deselecting first clears the displayed asset before the import changes the list.
            Deselect();
            assetEditorController.ImportAssets(CancellationToken.None);
            PopulateGallery();
            screen.HideFullScreenLoading();
        }
        public void ResetAssetData()
        {
            assetEditorController.ResetAdminAssetData();
            // Sets the index directly, without refreshing the screen selection as Deselect does.
            CurrentIndex = -1;
            PopulateGallery();
        }
        public void AddNewAsset()
        {
            // A new asset takes the active tag filter, or no tag when "All" is active.
            var addedAssetIndex = assetEditorController.AddEmptyAsset(selectedTag != "All" ? selectedTag : "");
            
            var asset = assetEditorController.GetAssetData(addedAssetIndex);
            screen.AddGalleryItem(asset, true, 1);
            ToggleSelectedAsset(addedAssetIndex);
        }

        public void DuplicateAsset()
        {
            if (CurrentIndex == -1)
                return;

            // The copy is added at the gallery's front and selected by its own Index.
            var asset = assetEditorController.DuplicateAsset(CurrentIndex);

            screen.AddGalleryItem(asset, true, 1);
            ToggleSelectedAsset(asset.Index);
        }
        /// <summary>
        /// Returns true when nothing is selected. Otherwise it deselects first and returns the
        /// controller's result, without rebuilding the gallery.
        /// </summary>
        public bool DeleteCurrentAsset()
        {
            if (CurrentIndex == -1)
                return true;

            var index = CurrentIndex;
            Deselect();
            var deleted = assetEditorController.DeleteAsset(index);

            return deleted;
        }

        public static byte[] GetLocalThumbnail(string path)
        {
            // Returns null for an empty path or a missing file instead of throwing.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                return null;
            return System.IO.File.ReadAllBytes(path);
        }
        
        #endregion
    }
}
