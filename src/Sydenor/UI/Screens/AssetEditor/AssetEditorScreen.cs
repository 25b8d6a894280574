/*
 * Runs an asset editing screen with three parts: a gallery of asset entries, a form for one
 * asset's name, URLs, tags, flags, rotation and scale, and an "Atelier" stage where the asset's
 * model is rendered by its own camera into a render texture shown as the thumbnail. The screen
 * holds the UI and forwards every edit to AssetEditorScreenController. The controller calls back
 * into the public methods (LoadGalleryModels, AddGalleryItem, SetAssetData, InitializeAsset,
 * UpdateGalleryItem) to push data into the view. InitCamera and RemoveThumbnailObject depend on
 * atelierRoot and stage, which Initialize looks up, so that lookup must have happened before
 * LoadViews runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.Project;
using Sydenor.UI.Elements;
using Sydenor.UI.Elements.PopUpBox;
using Sydenor.UI.Elements.Templates;
using Sydenor.UI.Elements.TextFields;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Models.Widgets;
using Sydenor.UI.Shortcuts;
using SydenorLib.AR;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.AssetEditor
{
    public class AssetEditorScreen : EditRouteScreenBase
    {
        /// <summary>
        /// Holds the gallery entries in the order they were added. The plus button is never stored
        /// here, so every lookup by asset index goes through the GalleryItem entries in this list.
        /// </summary>
        private readonly List<BaseGalleryItem> galleryModels = new List<BaseGalleryItem>();
        /// <summary>
        /// Template that is instantiated once for each gallery entry and once for the plus button.
        /// </summary>
        [SerializeField]
        private VisualTreeAsset galleryObjectAsset;

        private AssetEditorScreenController controller;
        
        private VisualElement tabGallery;
        private VisualElement galleryList;
        
        private Button assetFilterButton;
        
        private ScrollView modelsScrollView;
        /// <summary>
        /// Kept in a field so that OnDisable can unsubscribe the same delegate instance. A new
        /// lambda there would not match the one that was subscribed.
        /// </summary>
        private Action<bool> galleryToggleChangedHandler;
        
        private FloatingModelControl floatControl;
        private Camera atelierCamera;
        /// <summary>
        /// Target of atelierCamera. It is also shown in thumbnailImage and is handed to the
        /// controller when a thumbnail is saved.
        /// </summary>
        private RenderTexture renderTexture;
        
        private TextField assetNameField;
        private TextField assetUrlField;
        private TextField iconUrlField;
        private TextField assetTagsField;
        private Toggle assetSideFlipToggle;
        private Toggle assetAdminOnlyToggle;
        private FloatField rotationXField;
        private FloatField rotationYField;
        private FloatField rotationZField;
        private FloatField scaleXField;
        private FloatField scaleYField;
        private FloatField scaleZField;
        private Image thumbnailImage;
        private Button exportAssetDataButton;
        private Button resetButton;
        private Button deleteButton;
        private Button saveThumbnailButton;
        private GameObject atelierRoot;
        /// <summary>
        /// Copy of the current model placed under the stage. Rotation and scale edits are applied
        /// to it.
        /// </summary>
        private GameObject thumbnailGameObject;
        private Button importAssetDataButton;
        private GameObject stage;
        private VisualElement editorContainer;
        private Button duplicateButton;
        
        public override ScreenStep CurrentStep => ScreenStep.ModelEditor;
        
        protected override void Initialize()
        {
            base.Initialize();
            // The base field and the typed field refer to the same controller instance.
            baseController = controller = new AssetEditorScreenController(this);
            gameObject.AddComponent<ARModelsControls>();
            
            // Resources.FindObjectsOfTypeAll also returns inactive objects, so this finds the
            // Atelier even after OnDisable has deactivated it. The first object with that name is
            // used.
            atelierRoot = Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t.name == "Atelier")?.gameObject;
            if (atelierRoot != null)
            {
                atelierRoot.SetActive(true);
                // The model copies are parented under stage, and RemoveThumbnailObject clears
                // every child of it.
                stage = atelierRoot.transform.Find("Stage").gameObject;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (AdminView == null)
                return;
            
            // ??= builds the lambda only once. Removing the handler before adding it keeps at most
            // one subscription when OnEnable runs repeatedly. The handler ignores the bool and
            // repopulates the gallery.
            galleryToggleChangedHandler ??= _ => controller.PopulateGallery();
            AdminView.GalleryToggleChanged -= galleryToggleChangedHandler;
            AdminView.GalleryToggleChanged += galleryToggleChangedHandler;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            
            if (AdminView != null)
            {
                AdminView.GalleryToggleChanged -= galleryToggleChangedHandler;
            }
            if (atelierRoot != null)
            {
                // Hides the atelier stage and its camera while this screen is disabled.
                atelierRoot.SetActive(false);
            }
        }

        protected override void LoadViews()
        {
            base.LoadViews();
            
            VisualElement navigationRoot = root.Q("TabContent");
            tabGallery = navigationRoot.Q("GalleryTab");
            
            assetFilterButton = root.Q<Button>("AssetFilterButton");
            assetFilterButton.RegisterCallback<ClickEvent>(_ => ShowAssetFilterDropdown());
            
            galleryList = tabGallery.Q("GalleryList");
            
            ScrollView galleryScrollView = tabGallery.Q("ScrollContainer").Q<ScrollView>("GalleryScrollView");
            galleryScrollView.mouseWheelScrollSize = 10;
            
            // Starts with an empty gallery that holds only the plus button, until the controller
            // supplies real items.
            LoadGalleryModels(new List<AssetDataAdmin>());
            
            timelineView.pickingMode = PickingMode.Position;
            
            ShowFullScreenLoading();
            controller.OnScreenReloaded(UpdateProgress);

            // InitializeUIElements must run before InitCamera, because InitCamera assigns the
            // render texture to thumbnailImage only if that field has already been queried.
            InitializeUIElements();
            InitCamera();
        }

        private void InitializeUIElements()
        {
            editorContainer = root.Q<VisualElement>("ModelEditorContainer");
            root.Q<Button>("exitButton").clicked += ReturnFromAdminView;
            assetNameField = root.Q<TextField>("AssetName");
            assetUrlField = root.Q<TextField>("AssetUrl");
            iconUrlField = root.Q<TextField>("IconUrl");
            assetTagsField = root.Q<TextField>("AssetTags");
            assetSideFlipToggle = root.Q<Toggle>("AssetSideFlip");
            assetAdminOnlyToggle = root.Q<Toggle>("AssetAdminOnly");
            rotationXField = root.Q<FloatField>("rotationX");
            rotationYField = root.Q<FloatField>("rotationY");
            rotationZField = root.Q<FloatField>("rotationZ");
            scaleXField = root.Q<FloatField>("scaleX");
            scaleYField = root.Q<FloatField>("scaleY");
            scaleZField = root.Q<FloatField>("scaleZ");
            thumbnailImage = root.Q<Image>("Thumbnail");
            exportAssetDataButton = root.Q<Button>("ExportAssetData");
            importAssetDataButton = root.Q<Button>("ImportAssetData");
            resetButton = root.Q<Button>("ResetButton");
            deleteButton = root.Q<Button>("DeleteButton");
            duplicateButton = root.Q<Button>("DuplicateButton");
            saveThumbnailButton = root.Q<Button>("SaveThumbnailButton");
            
            // resetButton also gets controller.ResetAssetData further down. On a click the fields
            // are cleared first, then the controller resets, in subscription order.
            resetButton.clicked += ResetFields;
            saveThumbnailButton.clicked += SaveThumbnail;

            // Each rotation and scale field updates the controller's data and also reapplies the
            // transform to the staged model.
            rotationXField.RegisterSubmitOnGlobalClick(root,PositionOrScaleChanged);
            rotationYField.RegisterSubmitOnGlobalClick(root,PositionOrScaleChanged);
            rotationZField.RegisterSubmitOnGlobalClick(root,PositionOrScaleChanged);
            scaleXField.RegisterSubmitOnGlobalClick(root,PositionOrScaleChanged);
            scaleYField.RegisterSubmitOnGlobalClick(root,PositionOrScaleChanged);
            scaleZField.RegisterSubmitOnGlobalClick(root,PositionOrScaleChanged);
            
            // assetTagsField is registered twice, once here and once with TagsChanged below. Both
            // handlers call UpdateAssetData.
            assetNameField.RegisterSubmitOnGlobalClick(root,s => controller.UpdateAssetData());
            assetTagsField.RegisterSubmitOnGlobalClick(root,s => controller.UpdateAssetData());
            assetSideFlipToggle.RegisterValueChangedCallback(s => controller.UpdateAssetData());
            assetAdminOnlyToggle.RegisterValueChangedCallback(s => controller.UpdateAssetData());

            assetUrlField.RegisterSubmitOnGlobalClick(root,BundlePathChanged);
            iconUrlField.RegisterSubmitOnGlobalClick(root,IconPathChanged);
            assetTagsField.RegisterSubmitOnGlobalClick(root,TagsChanged);

            exportAssetDataButton.clicked += controller.ExportAssetData;
            importAssetDataButton.clicked += controller.ImportAssetData;
            resetButton.clicked += controller.ResetAssetData;
            deleteButton.clicked += DeleteCurrentAsset;
            duplicateButton.clicked += controller.DuplicateAsset;
            RemoveThumbnailObject();
        }

        /// <summary>
        /// Ignores the event and reads all fields back through GetAssetData, so the staged model
        /// always reflects the full form.
        /// </summary>
        private void PositionOrScaleChanged(ChangeEvent<float> a)
        {
            controller.UpdateAssetData();
            UpdateAssetTransform(GetAssetData());
        }

        /// <summary>
        /// This is async void, so every exception is caught and logged here. Nothing else awaits it
        /// to observe a failure. When SetThumbnailModel returns false, the URL field gets the
        /// textFieldError class. UpdateAssetData runs whatever the result.
        /// </summary>
        private async void BundlePathChanged(ChangeEvent<string> a)
        {
            try
            {
                var result = await controller.SetThumbnailModel(GetAssetData());
                assetUrlField.EnableInClassList("textFieldError", !result);
                controller.UpdateAssetData();
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
        
        private void IconPathChanged(ChangeEvent<string> obj)
        {
            controller.UpdateAssetData();
        }

        private void TagsChanged(ChangeEvent<string> obj)
        {
            controller.UpdateAssetData();
        }

        /// <summary>
        /// Marks the filter button "opened" while the popup is visible. The popup's OnHide removes
        /// the mark again.
        /// </summary>
        private void ShowAssetFilterDropdown()
        {
            assetFilterButton.AddToClassList("opened");
            PopUpBox popup = Template.Create<PopUpBox>();
            popup.PlacementOffset = new Vector2(0f, 8);
            popup.PreferredPosition = PopUpBox.ListPosition.Bellow;
            popup.OnHide += () => assetFilterButton.RemoveFromClassList("opened");
            popup.Attach(assetFilterButton);
            
            List<string> tags = controller.GetPrimaryTagList();
            for (int i = 0; i < tags.Count; ++i)
            {
                // Entry 0 is always labelled "All" whatever its tag text is. Clicking it still
                // passes tags[0] on to SetAssetFilter.
                var tag = new Label() {name = "FilterDropdownItem", text = i == 0 ? "All" : tags[i]};
                // The loop variable is copied, so each closure captures its own index. Without the
                // copy, every click would read the final value of i.
                int index = i;
                tag.RegisterCallback<ClickEvent>(_ => SetAssetFilter(tags[index]));
                popup.AddChild(tag);
            }
        }

        /// <summary>
        /// An empty tag is shown on the button as "All". Any other tag is shown as it is. The tag
        /// is then passed to the controller unchanged.
        /// </summary>
        private void SetAssetFilter(string tag)
        {
            assetFilterButton.text = tag.Length == 0 ? "All" : tag;
            controller.SelectCategoryTag(tag);
        }
        
        /// <summary>
        /// Clears the view and the entry list, adds the plus button so that it is always child 0,
        /// then adds the items in list order. Selection is refreshed once at the end instead of
        /// once per item.
        /// </summary>
        public void LoadGalleryModels(List<AssetDataAdmin> items)
        {
            galleryList.Clear();
            galleryModels.Clear();
            
            AddPlusButton();
            
            items.ForEach(data =>
            {
                AddGalleryItem(data, false);
            });
            
            TooltipCreation(galleryList);
            UpdateGallerySelection();
        }

        /// <summary>
        /// Insertion indexes count the plus button as child 0, so position 1 places the entry right
        /// after it. A negative or out-of-range position appends. galleryModels is always appended
        /// at its end, whatever the position.
        /// </summary>
        public void AddGalleryItem(AssetDataAdmin data, bool updateTooltip = false, int position = -1)
        {
            TemplateContainer asset = galleryObjectAsset.Instantiate();
            
            if (position >= 0 && galleryList.childCount > position)
            {
                galleryList.Insert(position, asset);
            }
            else
            {
                galleryList.Add(asset);
            }
            
            GalleryItem galleryObject = new GalleryItem(asset, data.Data, data.Index);
            // Entries without an IconUrl get the "New" class and show the locally stored thumbnail
            // instead.
            galleryObject.SetClass("New", string.IsNullOrEmpty(data.Data.IconUrl));
            galleryObject.Clicked += () => controller.ToggleSelectedAsset(data.Index);
            
            if (string.IsNullOrEmpty(data.Data.IconUrl))
            {
                galleryObject.SetImage(AssetEditorScreenController.GetLocalThumbnail(data.ThumbnailLocalPath));
            }
            
            galleryModels.Add(galleryObject);
            
            // The updateTooltip flag only triggers UpdateGallerySelection here.
            if (updateTooltip)
            {
                UpdateGallerySelection();
            }
        }

        private void AddPlusButton()
        {
            var asset = galleryObjectAsset.Instantiate();
            galleryList.Add(asset);
            GalleryItemAddButton addButton = new GalleryItemAddButton(asset);            
            addButton.Clicked += () => controller.AddNewAsset();
        }

        /// <summary>
        /// Selects the entry whose Index equals controller.CurrentIndex and deselects all others.
        /// If no entry matches, none is selected.
        /// </summary>
        public void UpdateGallerySelection()
        {
            galleryModels.ForEach(x =>
            {
                if (x is GalleryItem ga)
                    ga.Selected = ga.Index == controller.CurrentIndex;
            });
        }
        
        /// <summary>
        /// -1 means that nothing is selected. The index is read before the controller call, so the
        /// lookup uses the asset that was current when the delete started. The view entry is
        /// removed only after the controller reports success.
        /// </summary>
        private void DeleteCurrentAsset()
        {
            int index = controller.CurrentIndex;
            if (index == -1)
                return;

            if (!controller.DeleteCurrentAsset())
                return;
            
            GalleryItem deletedItem = FindGalleryItem(index);
            if (deletedItem == null)
                return;
            
            deletedItem.Root.RemoveFromHierarchy();
            galleryModels.Remove(deletedItem);
        }

        /// <summary>
        /// Replaces the data shown on the entry whose Index matches. The caller must pass an index
        /// that is present in the gallery.
        /// </summary>
        public void UpdateGalleryItem(int index, ARAssetData data)
        {
            FindGalleryItem(index).Set(data);
        }
        
        /// <summary>
        /// Undo, redo and delete shortcuts are checked every time GlobalKeyHandling runs.
        /// </summary>
        protected override void GlobalKeyHandling()
        {
            base.GlobalKeyHandling();

            ShortcutController shortcuts = ShortcutController.Instance;
            shortcuts.CheckInput(ShortcutActionType.HistoryUndo, controller.Undo, false);
            shortcuts.CheckInput(ShortcutActionType.HistoryRedo, controller.Redo, false);
            shortcuts.CheckInput(ShortcutActionType.AssetEditorDeleteItem, DeleteCurrentAsset, false);
        }

        /// <summary>
        /// Left empty: keyframe display, toolbox updates and keyframe toggling have no effect on
        /// this screen.
        /// </summary>
        public override void UpdateKeyframes()
        {
        }

        protected override void UpdateToolbox()
        {
        }

        /// <summary>
        /// Previous/next keyframe navigation moves between models here. When there is no
        /// neighbouring model, Guid.Empty is passed on, and JumpToModel returns early if the scene
        /// controller finds no model for it.
        /// </summary>
        protected override void JumpToPreviousKeyframe()
        {
            JumpToModel(controller.ModelsController.GetPreviousModel()?.Id ?? Guid.Empty);
        }
        
        protected override void JumpToNextKeyframe()
        {
            JumpToModel(controller.ModelsController.GetNextModel()?.Id ?? Guid.Empty);
        }
        
        protected override void ToggleKeyframe()
        {
        }

        /// <summary>
        /// Seeks the scene to the frame that the model is placed on.
        /// </summary>
        private void JumpToModel(Guid modelId)
        {
            ARModelEditor model = controller.SceneController.GetModel(modelId);
            if (model == null)
                return;

            controller.ScenePositionController.SeekFrame(controller.SceneController.GetFrame(model.Frame));
        }
        
        /// <summary>
        /// Only GalleryItem entries are disposed. The plus button is not part of the list.
        /// </summary>
        private void DisposeItems()
        {
            galleryModels.ForEach(x =>
            {
                if (x is GalleryItem ga)
                    ga.Dispose();
            });
        }

        protected override void UnloadViews()
        {
            base.UnloadViews();
            DisposeItems();
        }
                
        /// <summary>
        /// The controller captures the thumbnail from renderTexture. The gallery image is updated
        /// only when the asset has no IconUrl, the same case in which AddGalleryItem shows a local
        /// thumbnail. A null result or a missing entry leaves the gallery unchanged.
        /// </summary>
        private void SaveThumbnail()
        {
            byte[] thumbnail = controller.SaveThumbnailModel(renderTexture);

            ARAssetData data = GetAssetData();
            if (thumbnail != null && string.IsNullOrEmpty(data.IconUrl))
            {
                FindGalleryItem(controller.CurrentIndex)?.SetImage(thumbnail);
            }
        }
        
        /// <summary>
        /// Returns null when no GalleryItem has that index.
        /// </summary>
        private GalleryItem FindGalleryItem(int index) =>
            galleryModels.Find(x => x is GalleryItem ga && ga.Index == index) as GalleryItem;
        
        /// <summary>
        /// Builds a new object from the current field values. The null-conditionals let it run
        /// before the fields are queried, and then it yields rotation 0 and scale 1. Tags are split
        /// on commas and trimmed, so "a, b ,c" gives ["a","b","c"], and an empty field gives one
        /// empty tag [""].
        /// </summary>
        public ARAssetData GetAssetData() =>
            new ARAssetData()
            {
                Name = assetNameField?.value,
                AssetUrl = assetUrlField?.value,
                IconUrl = iconUrlField?.value,
                Tags = assetTagsField?.value?.Split(',').Select(t => t.Trim()).ToList(),
                AutoSideFlip = assetSideFlipToggle?.value ?? false,
                AdminOnly =  assetAdminOnlyToggle?.value ?? false,
                Rotation =  new VectorData()
                {
                    x = rotationXField?.value ?? 0,
                    y = rotationYField?.value ?? 0,
                    z = rotationZField?.value ?? 0
                },
                Scale =  new VectorData()
                {
                    x = scaleXField?.value ?? 1,
                    y = scaleYField?.value ?? 1,
                    z = scaleZField?.value ?? 1
                }
            };

        /// <summary>
        /// Null data puts the "curtain" class on the editor and fills the fields from a fresh
        /// ARAssetData. SetValueWithoutNotify keeps the change callbacks, and so UpdateAssetData,
        /// from firing while the form loads. A missing Rotation falls back to 0 and a missing Scale
        /// to 1. Tags are joined with ", ", which GetAssetData trims back off.
        /// </summary>
        public void SetAssetData(ARAssetData data)
        {
            editorContainer.SetClass("curtain",data == null);

            if (data == null)
            {
                data = new ARAssetData();
            }
            
            // The staged model is removed only when there is no AssetUrl. Otherwise the current
            // model stays until InitializeAsset replaces it.
            if (string.IsNullOrEmpty(data.AssetUrl))
            {
                RemoveThumbnailObject();
            }
            
            assetNameField.SetValueWithoutNotify(data.Name);
            assetUrlField.SetValueWithoutNotify(data.AssetUrl);
            iconUrlField.SetValueWithoutNotify(data.IconUrl);
            assetTagsField.SetValueWithoutNotify(string.Join(", ",data.Tags ?? new List<string>()));
            assetSideFlipToggle.SetValueWithoutNotify(data.AutoSideFlip);
            assetAdminOnlyToggle.SetValueWithoutNotify(data.AdminOnly);
            rotationXField.SetValueWithoutNotify(data.Rotation?.x ?? 0);
            rotationYField.SetValueWithoutNotify(data.Rotation?.y ?? 0);
            rotationZField.SetValueWithoutNotify(data.Rotation?.z ?? 0);
            scaleXField.SetValueWithoutNotify(data.Scale?.x ?? 1);
            scaleYField.SetValueWithoutNotify(data.Scale?.y ?? 1);
            scaleZField.SetValueWithoutNotify(data.Scale?.z ?? 1);
        }

        /// <summary>
        /// Only Duplicity results are marked here, on the name and asset URL fields.
        /// </summary>
        public void SetValidatorStates(ARAssetDataValidity state)
        {
            assetNameField.EnableInClassList("textFieldErrorDuplicity", state.Name == ARAssetDataValidationState.Duplicity);
            assetUrlField.EnableInClassList("textFieldErrorDuplicity", state.AssetUrl == ARAssetDataValidationState.Duplicity);
        }
        
        /// <summary>
        /// Setting .value, unlike SetValueWithoutNotify, sends change events, so the toggle
        /// callbacks call UpdateAssetData during the reset.
        /// </summary>
        private void ResetFields()
        {
            assetNameField.value = string.Empty;
            assetUrlField.value = string.Empty;
            iconUrlField.value = string.Empty;
            assetTagsField.value = string.Empty;
            assetSideFlipToggle.value = false;
            assetAdminOnlyToggle.value = false;
            rotationXField.value = 0;
            rotationYField.value = 0;
            rotationZField.value = 0;
            scaleXField.value = 1;
            scaleYField.value = 1;
            scaleZField.value = 1;
            RemoveThumbnailObject();
        }
        
        /// <summary>
        /// Renders the atelier camera into a 512x512 texture with a 16-bit depth buffer and 4x
        /// multisampling. The image element displays the live result.
        /// </summary>
        private void InitCamera()
        {
            atelierCamera = atelierRoot.transform.Find("AtelierCamera").GetComponent<Camera>();
            renderTexture = new RenderTexture(512, 512, 16)
            {
                antiAliasing = 4
            };
            renderTexture.Create();
            atelierCamera.targetTexture = renderTexture;
            if (thumbnailImage != null)
            {
                thumbnailImage.image = renderTexture;
            }
        }
        
        /// <summary>
        /// Clears the stage before adding the copy, so at most one model copy remains after
        /// destruction completes. The copy is moved to the Atelier layer, then its transform and
        /// the camera framing are applied.
        /// </summary>
        public void InitializeAsset(GameObject model,ARAssetData data)
        {
            RemoveThumbnailObject();
            thumbnailGameObject = Instantiate(model, stage.transform);
            ARUtils.SetLayer(ARConstants.Atelier, thumbnailGameObject, true);
            UpdateAssetTransform(data);
        }

        /// <summary>
        /// Does nothing when no model is staged. Unity's == null also reports true for a staged
        /// copy whose destruction has completed.
        /// </summary>
        private void UpdateAssetTransform(ARAssetData data)
        {
            if (thumbnailGameObject == null)
            {
                return;
            }
            
            thumbnailGameObject.transform.position = Vector3.zero; // no position in asset data
            thumbnailGameObject.transform.localScale = data.Scale.ToUnityVector();
            thumbnailGameObject.transform.rotation = Quaternion.Euler(data.Rotation.ToUnityVector());
            
            AdjustCameraForThumbnailOrthographic(thumbnailGameObject);
        }
        /// <summary>
        /// Destroy is deferred to the end of the frame, so childCount does not shrink during the
        /// loop and indexing by i reaches every child. This removes all children of stage, not only
        /// thumbnailGameObject.
        /// </summary>
        private void RemoveThumbnailObject()
        {
            for (int i = 0; i < stage.transform.childCount; ++i)
            {
                Destroy(stage.transform.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Moves the camera back along its own forward axis by the full diagonal of the bounds,
        /// then forces it to the height of the model's centre and aims it at that centre. Example:
        /// bounds of size (2,4,0) have a diagonal of about 4.47, so the camera sits that far back.
        /// </summary>
        private void AdjustCameraForThumbnailOrthographic(GameObject model)
        {
            if (atelierCamera == null)
                return;

            atelierCamera.orthographic = true;

            Bounds modelBounds = GetModelBounds(model);
            Vector3 modelCenter = modelBounds.center;
            float modelSize = modelBounds.extents.magnitude * 2f;

            Transform cameraTransform = atelierCamera.transform;
            Vector3 offset = cameraTransform.forward * modelSize;
            var position = modelCenter - offset;
            position.y = modelCenter.y;
            cameraTransform.position = position;
            atelierCamera.transform.LookAt(modelCenter);

            float boundsWidth = modelBounds.size.x;
            float boundsHeight = modelBounds.size.y;

            // Before layout, width and height can be 0, giving NaN, or the width alone can be 0,
            // giving 0. Both fall back to an aspect of 1.
            float imageAspect = thumbnailImage.resolvedStyle.width / thumbnailImage.resolvedStyle.height;
            if (float.IsNaN(imageAspect) || float.IsInfinity(imageAspect) || Mathf.Abs(imageAspect) < Mathf.Epsilon)
            {
                imageAspect = 1;
            }

            // orthographicSize is half the visible height, and 1.1 adds a 10% margin. Example:
            // height 4 and width 2 at aspect 1 give vertFit 2.2 and horizFit 1.1, so the size is
            // 2.2. A width of 6 at aspect 2 gives horizFit 1.65.
            float vertFit = boundsHeight * 0.5f * 1.1f;
            float horizFit = boundsWidth * 0.5f * 1.1f / imageAspect;

            atelierCamera.orthographicSize = Mathf.Max(vertFit, horizFit);
        }
        
        /// <summary>
        /// Returns the union of all renderer bounds in world space. It starts from the first
        /// renderer instead of a default Bounds, so the world origin is not pulled in. With no
        /// renderers the bounds are zero-sized, which leads to an orthographicSize of 0.
        /// </summary>
        private static Bounds GetModelBounds(GameObject model)
        {
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>();

            if (renderers.Length == 0)
            {
                return new Bounds(model.transform.position, Vector3.zero);
            }

            Bounds bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
            }

            return bounds;
        }
    }
}
