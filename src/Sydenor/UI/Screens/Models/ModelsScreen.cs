/*
 * Drives the route-editing screen where models are placed along a route, using Unity UI Toolkit.
 * It wires three tabs: a filterable asset gallery, a list of placed models ordered by frame, and
 * an edit tab for a model's distance and an in-ride message. It also draws a timeline of keyframe
 * markers that support click, rectangle and drag selection. A ModelsScreenController built in
 * Initialize owns the data and selection; the screen reads models, split points and selected ids
 * from it and forwards user input back. Dictionaries keyed by id cache timeline markers and list
 * rows, so each refresh reuses elements and drops those whose ids have disappeared. Keyframe
 * selection styling is deferred through a flag that Update clears after applying it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using NLog;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.UI.Elements;
using Sydenor.UI.Elements.PopUpBox;
using Sydenor.UI.Elements.Templates;
using Sydenor.UI.Elements.TextFields;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Common.AR;
using Sydenor.UI.Screens.Models.Widgets;
using Sydenor.UI.Shortcuts;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UIElements;

#nullable enable
namespace Sydenor.UI.Screens.Models
{
    public class ModelsScreen : EditRouteScreenBase
    {
        /// <summary>
        /// Template instantiated once per asset in LoadGalleryModels; the null-forgiving use there
        /// requires it to be assigned in the inspector.
        /// </summary>
        [SerializeField] private VisualTreeAsset? galleryObjectAsset;
        /// <summary>
        /// Template instantiated once per placed model in CreateListItem, under the same assignment
        /// requirement.
        /// </summary>
        [SerializeField] private VisualTreeAsset? listObjectAsset;

        /// <summary>
        /// Hides the base field with the concrete controller type; Initialize assigns the same
        /// instance to both, so the two never diverge.
        /// </summary>
        private new ModelsScreenController controller = null!;

        /// <summary>
        /// Overlay element moved and resized by OnRectSelectionDrag and hidden whenever a drag ends
        /// or is too small.
        /// </summary>
        private VisualElement timelineSelectionRect = null!;
        private TimelineViewManipulator timelineViewManipulator = null!;

        /// <summary>
        /// Timeline markers by model id. An entry stays while its model exists, even when the
        /// marker is detached because its distance is off-screen.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> keyframes = new();
        /// <summary>
        /// Split point markers by split id, cached and detached in the same way as keyframes.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> splitKeyframes = new();

        private Button tabButtonGallery = null!;
        private Button tabButtonList = null!;
        private Button tabButtonEdit = null!;

        private VisualElement tabGallery = null!;
        private VisualElement tabList = null!;
        private VisualElement tabEdit = null!;

        private VisualElement galleryList = null!;
        private Button assetFilterButton = null!;
        private TextField assetSearchField = null!;

        private ScrollView modelsScrollView = null!;
        private VisualElement modelsList = null!;

        private FloatingModelControl floatControl = null!;

        /// <summary>
        /// Set by UpdateKeyframes and consumed once by Update, so selection styling is applied at
        /// most once per frame after markers exist.
        /// </summary>
        private bool needsUpdateKeyframesSelection;

        private readonly List<GalleryItem> galleryModels = new();

        /// <summary>
        /// Remembered so that LoadGalleryModels can reapply the replacement state to freshly built
        /// gallery items.
        /// </summary>
        private bool replacementActive;

        private UnitFloatField editTabDuration = null!;
        private TextField editTabMessage = null!;
        private UnitFloatField editTabDistance = null!;

        private VisualElement editTabMessageContent = null!;
        private VisualElement editTabModelContent = null!;

        /// <summary>
        /// Cached so the same delegate instance can be unsubscribed in OnDisable and before
        /// resubscribing in OnEnable.
        /// </summary>
        private Action<bool>? galleryToggleChangedHandler;

        private Label inRideMessageCharLimitLabel = null!;

        public override ScreenStep CurrentStep => ScreenStep.Models;

        /// <summary>
        /// Shown in the search field while it is empty; the "placeholder" class marks that the
        /// field text is not a real query.
        /// </summary>
        private string PlaceHolderText => I18n.Ugc.Get("searchFieldPlaceholder");

        protected override void Initialize()
        {
            base.Initialize();
            // The controller is created here, and LoadViews reads controller.ModelsController and
            // controller.Analytics from it.
            baseController = controller = new ModelsScreenController(this);
            gameObject.AddComponent<ARModelsControls>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Without an admin view there is nothing to subscribe to, so the gallery is not
            // rebuilt on toggle changes.
            if (AdminView == null) return;

            // ??= builds the handler only once, so later enables reuse the same instance.
            galleryToggleChangedHandler ??= _ => { controller.PopulateGallery(); };
            // Removing first keeps at most one subscription of this handler when OnEnable runs
            // repeatedly.
            AdminView.GalleryToggleChanged -= galleryToggleChangedHandler;
            AdminView.GalleryToggleChanged += galleryToggleChangedHandler;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            if (AdminView != null) AdminView.GalleryToggleChanged -= galleryToggleChangedHandler;

            // With no models controller, selection clearing and disposal of the floating control
            // are both skipped.
            if (controller.ModelsController == null) return;

            controller.DeselectAll();

            floatControl.Dispose();
        }

        protected override void LoadViews()
        {
            base.LoadViews();

            // Query by class name only, since the first argument (element name) is null.
            timelineSelectionRect = root.Q(null, "selection-rect");

            var tabBar = root.Q("TabBar");
            tabButtonGallery = tabBar.Q<Button>("Gallery");
            tabButtonList = tabBar.Q<Button>("List");
            tabButtonEdit = tabBar.Q<Button>("Edit");

            var tabContent = root.Q("TabContent");
            tabGallery = tabContent.Q("GalleryTab")!;
            tabList = tabContent.Q("ListTab")!;
            tabEdit = tabContent.Q("EditTab")!;

            assetFilterButton = root.Q<Button>("AssetFilterButton");
            assetFilterButton.RegisterCallback<ClickEvent>(_ => ShowAssetFilterDropdown());
            assetSearchField = root.Q<TextField>("SearchField");
            assetSearchField.RegisterValueChangedCallback(evt => SetAssetTextFilter(evt.newValue));

            galleryList = tabGallery.Q("GalleryList");

            var scrollContainer = tabGallery.Q("ScrollContainer");
            var galleryScrollView = scrollContainer.Q<ScrollView>("GalleryScrollView");
            galleryScrollView.mouseWheelScrollSize = 10f;

            modelsScrollView = tabList.Q<ScrollView>("ObjectsScrollView");
            // Rows go into the scroll view's content container so that UpdateItemList can index
            // them by position; clearing removes any children the template brought.
            modelsList = modelsScrollView.Q(null, ScrollView.contentUssClassName);
            modelsList.Clear();

            // The floating control is handed controller.ModelsController here, so it depends on
            // the controller already existing.
            floatControl = new FloatingModelControl(root.Q("FloatControl"), controller.ModelsController, controller.Analytics);

            tabButtonGallery.clicked += () => SwitchTab(tabGallery, tabButtonGallery);
            tabButtonList.clicked += () => SwitchTab(tabList, tabButtonList);
            tabButtonEdit.clicked += () => SwitchTab(tabEdit, tabButtonEdit);

            // A click anywhere in the gallery scroll container passes null to
            // ToggleSelectedGalleryObject.
            scrollContainer.RegisterCallback<ClickEvent>(_ => controller.ToggleSelectedGalleryObject(null));

            // An empty list resets galleryList and galleryModels until real asset data is loaded.
            LoadGalleryModels(new List<ARAssetData>());

            timelineView.pickingMode = PickingMode.Position;
            // Plain clicks clear the selection, rectangle drags update it live, and a drag handed
            // over from a keyframe point (see OnDragPoint) is turned into a route distance from
            // its x coordinate for the models controller.
            timelineViewManipulator = new TimelineViewManipulator
            {
                OnClick = _ =>
                {
                    OnTimelineClick();
                }, OnRectSelection = (start, end, _) =>
                {
                    OnRectSelectionDrag(start, end);
                }, OnRectSelectionEnd = OnRectSelectionEnd,
                OnStolenDrag = pos =>
                {
                    controller.ModelsController.OnPointDrag(timelineRuler.DistanceFromLocalPosition(pos.x));
                },
                OnStolenDragEnd = controller.ModelsController.OnPointDragEnd
            };

            void OnFocusIn(FocusInEvent evt)
            {
                // Only clears the text while the placeholder is showing, so a real query survives
                // refocusing.
                if (!assetSearchField.ClassListContains("placeholder")) return;

                // SetValueWithoutNotify keeps the value-changed callback, and with it
                // SetAssetTextFilter, from firing on these placeholder swaps.
                assetSearchField.SetValueWithoutNotify("");
                assetSearchField.RemoveFromClassList("placeholder");
            }

            void OnFocusOut(FocusOutEvent evt)
            {
                // Whitespace-only text counts as empty and brings the placeholder back.
                if (!string.IsNullOrWhiteSpace(assetSearchField.value)) return;

                assetSearchField.SetValueWithoutNotify(PlaceHolderText);
                assetSearchField.AddToClassList("placeholder");
            }

            assetSearchField.RegisterCallback<FocusInEvent>(OnFocusIn);
            assetSearchField.RegisterCallback<FocusOutEvent>(OnFocusOut);
            assetSearchField.SetValueWithoutNotify(PlaceHolderText);
            assetSearchField.AddToClassList("placeholder");

            // Hides the rectangle on any drag end, in addition to the OnRectSelectionEnd callback.
            timelineViewManipulator.OnDragEnd += _ => OnRectSelectionEnd();
            timelineView.AddManipulator(timelineViewManipulator);

            // Starts with the selection rectangle hidden.
            OnRectSelectionEnd();

            // The loading overlay is shown before the reload, and UpdateProgress is passed as the
            // controller's progress callback.
            ShowFullScreenLoading();
            controller.OnScreenReloaded(UpdateProgress);

            InitEditTab();
        }

        public void RefreshSearchTexts()
        {
            var tag = controller.SelectedCategoryTag();
            // An empty tag means no filter and is shown as "All".
            assetFilterButton.text = tag.Length == 0 ? "All" : tag;
            // Written without notify so restoring the text does not send a new search to the
            // controller.
            assetSearchField.SetValueWithoutNotify(controller.SelectedSearchText());
        }

        private void InitEditTab()
        {
            editTabModelContent = tabEdit.Q<VisualElement>("ModelSection");
            editTabMessageContent = tabEdit.Q<VisualElement>("InRideMessageSection");

            editTabDistance = tabEdit.Q<UnitFloatField>("DistanceField");
            editTabDuration = tabEdit.Q<UnitFloatField>("DurationField");
            editTabMessage = tabEdit.Q<TextField>("InRideMessage");
            editTabMessage = tabEdit.Q<TextField>("InRideMessage");
            inRideMessageCharLimitLabel = tabEdit.Q<Label>("CharLimit");

            // Distance and duration reach the controller only on submit, not on every edit.
            editTabDistance.RegisterSubmitCallback<float>(e => controller.UpdateDistance(e.newValue));
            editTabDuration.RegisterSubmitCallback<float>(e => controller.UpdateMessageDuration(e.newValue));
            // Duration input is limited to the range from 0 to MaxInRideMessageDuration.
            editTabDuration.SetMinMax(0, ModelsScreenController.MaxInRideMessageDuration);
            // Each accepted change, capped at MaxInRideMessageLength characters, refreshes the
            // counter label and then updates the controller's message.
            editTabMessage.RegisterValueChangedCallbackWithMaxLength(UpdateInRideMessage, ModelsScreenController.MaxInRideMessageLength);
            editTabMessage.multiline = true;
        }

        public void UpdateEditTabVisibility(ModelsScreenController.EditTabSection active)
        {
            // A value with the All flag set turns on both sections; otherwise each section is on
            // only when its own flag is set.
            var all = active.HasFlag(ModelsScreenController.EditTabSection.All);
            var model = all || active.HasFlag(ModelsScreenController.EditTabSection.Model);
            var message = all || active.HasFlag(ModelsScreenController.EditTabSection.Message);

            // A disabled section gets the "disabled" class, and its fields are also disabled for
            // input.
            editTabModelContent.SetClass("disabled", !model);
            editTabDistance.SetEnabled(model);

            editTabMessageContent.SetClass("disabled", !message);
            editTabDuration.SetEnabled(message);
            editTabMessage.SetEnabled(message);
        }

        private void UpdateInRideMessage(string message)
        {
            UpdateInRideMessageCharLimitLabel(message);
            controller.UpdateMessage(message);
        }

        private void UpdateInRideMessageCharLimitLabel(string? message)
        {
            const int limit = ModelsScreenController.MaxInRideMessageLength;

            // A null message counts as zero characters.
            var textLength = message?.Length ?? 0;
            // The shown count is capped at the limit; the text is looked up through the
            // localization table with the count and the limit as arguments.
            inRideMessageCharLimitLabel.text = I18n.Ugc.Get("modelsScreenInRideMessageCharLimit", Math.Min(limit, textLength), limit);
            // "limitReached" is set once the length equals or exceeds the limit, not only when it
            // exceeds it.
            editTabMessageContent.SetClass("limitReached", textLength >= limit);
        }

        public void SetEditModel(double distance)
        {
            // The controller converts the route distance into distance from start, and the field
            // is written without notify so UpdateDistance does not fire.
            var distanceFromStart = controller.GetDistanceFromStart((float)distance);

            editTabDistance.SetValueWithoutNotify(distanceFromStart);
        }

        public void ClearEditTab()
        {
            // Resets distance to the converted value of 0, empties the message and sets duration
            // to 0.
            SetEditModel(0);
            SetEditInRideMessage("", 0);
        }

        public void SetEditInRideMessage(string message, float duration)
        {
            editTabDuration.SetValueWithoutNotify(duration);
            editTabMessage.SetValueWithoutNotify(message);

            UpdateInRideMessageCharLimitLabel(message);
        }

        public void SwitchToEditAndFocus()
        {
            SwitchTab(tabEdit, tabButtonEdit);
            // Focusing is deferred through the element's scheduler rather than done inline after
            // the tab switch.
            editTabMessage.schedule.Execute(() => { editTabMessage.Focus(); });
        }

        private void ShowAssetFilterDropdown()
        {
            // The "opened" class stays on the button until the pop-up's OnHide fires.
            assetFilterButton.AddToClassList("opened");

            var listBox = Template.Create<PopUpBox>();
            listBox.PlacementOffset = new Vector2(0, 8);
            listBox.PreferredPosition = PopUpBox.ListPosition.Bellow;

            listBox.OnHide += () => { assetFilterButton.RemoveFromClassList("opened"); };

            listBox.Attach(assetFilterButton);

            var tags = controller.GetPrimaryTagList();

            for (var i = 0; i < tags.Count; i++)
            {
                var item = new Label
                {
                    name = "FilterDropdownItem",
                    text = tags[i]
                };

                // Copying the loop index gives each click closure its own value; capturing i
                // directly would give every item the final index.
                var index = i;
                item.RegisterCallback<ClickEvent>(_ => controller.SelectCategoryTag(tags[index]));

                listBox.AddChild(item);
            }
        }

        public void UpdateAssetTagFilter()
        {
            // Shows the selected tag as it is; RefreshSearchTexts is the path that maps an empty
            // tag to "All".
            assetFilterButton.text = controller.SelectedCategoryTag();
        }

        private void SetAssetTextFilter(string text)
        {
            controller.SelectSearchText(text);
        }

        protected override void Update()
        {
            base.Update();

            controller.Update();

            // Applies the selection styling requested by UpdateKeyframes once, then clears the
            // request.
            if (needsUpdateKeyframesSelection)
            {
                UpdateKeyframesSelection();
                needsUpdateKeyframesSelection = false;
            }
        }

        private void OnTimelineClick()
        {
            // A click with Shift or Ctrl held keeps the current selection; any other click on
            // empty timeline clears it.
            if (!ScreenInput.GetShift() && !ScreenInput.GetCtrl())
                controller.ModelsController.SelectModels(Array.Empty<Guid>());
        }

        private void OnRectSelectionDrag(Vector2 startPos, Vector2 endPos)
        {
            // Corners are ordered with Min/Max so any drag direction gives a positive rectangle
            // clamped to the timeline, e.g. start (120,40) and end (80,10) give x 80 to 120 and y
            // 10 to 40, a 40x30 rectangle.
            var startX = Mathf.Clamp(Mathf.Min(startPos.x, endPos.x), 0, timelineView.resolvedStyle.width);
            var endX = Mathf.Clamp(Mathf.Max(startPos.x, endPos.x), 0, timelineView.resolvedStyle.width);
            var startY = Mathf.Clamp(Mathf.Min(startPos.y, endPos.y), 0, timelineView.resolvedStyle.height);
            var endY = Mathf.Clamp(Mathf.Max(startPos.y, endPos.y), 0, timelineView.resolvedStyle.height);
            var rect = new Rect(new Vector2(startX, startY), new Vector2(endX - startX, endY - startY));

            if (rect.width < 2 || rect.height < 2) // thresholds to make sure clicks are not getting selected
            {
                timelineSelectionRect.SetDisplay(false);
                return;
            }

            timelineSelectionRect.SetDisplay(true);

            timelineSelectionRect.style.left = rect.xMin;
            timelineSelectionRect.style.top = rect.yMin;
            timelineSelectionRect.style.width = rect.width;
            timelineSelectionRect.style.height = rect.height;

            // Each marker is hit-tested at its left edge and vertical centre, not by overlap of
            // its whole box.
            var allSelected = controller.ModelsController.SelectedModelIds;
            // note: keyframes is key value pairs of id and visual elements
            var selectedKeyframes = keyframes.Where(x =>
                    rect.Contains(new Vector2(x.Value.resolvedStyle.left, x.Value.resolvedStyle.top + x.Value.resolvedStyle.height / 2)))
                .Select(x => x.Key).ToList();

            // With Shift the markers inside are added to the existing selection.
            if (ScreenInput.GetShift())
            {
                selectedKeyframes.AddRange(allSelected);
            }
            else if (ScreenInput.GetCtrl())
            {
                // With Ctrl the result is the existing selection minus the markers inside, so
                // unselected markers inside the rectangle are not added.
                selectedKeyframes = allSelected.Except(selectedKeyframes).ToList();
            }

            // Runs on every drag update, so the selection follows the rectangle while it is
            // dragged.
            controller.ModelsController.SelectModels(selectedKeyframes.ToArray());
        }

        private void OnRectSelectionEnd()
        {
            timelineSelectionRect.SetDisplay(false);
        }

        private void SwitchTab(VisualElement tab, Button button)
        {
            // Shows only the requested tab and sends an analytics event for it, fire-and-forget,
            // even when that tab was already shown.
            new[]
                {
                    (name: "gallery", element: tabGallery), (name: "list", element: tabList),
                    (name: "edit", element: tabEdit)
                }
                .ForEach(x =>
                {
                    x.element.SetDisplay(x.element == tab);

                    if (x.element == tab)
                    {
                        controller.Analytics.SendRightColumnTabInteractionEventAsync(x.name).AsyncCall();
                    }
                });

            // Moves the "selected" class so exactly the given button carries it.
            new VisualElement[] { tabButtonGallery, tabButtonList, tabButtonEdit }
                .Where(x => x != button)
                .ForEach(x => x.RemoveFromClassList("selected"));

            button.AddToClassList("selected");
        }

        #region Keyframes

        public override void UpdateKeyframes()
        {
            // Stale markers are dropped before the loop so the cache holds only ids the scene
            // still has.
            RemoveUnusedSplitKeyframes();

            // Markers are created lazily, attached only while their distance is visible on the
            // ruler, and detached otherwise while staying cached for reuse.
            controller.SceneController.GetSplitPoints().ForEach(x =>
            {
                if (!splitKeyframes.TryGetValue(x.Id, out var keyframe))
                {
                    keyframe = CreateSplitKeyframe(x);
                    splitKeyframes.Add(x.Id, keyframe);
                }

                if (timelineRuler.IsDistanceVisible(controller.SceneController.GetDistance(x.Frame)))
                {
                    // Adding only when not already a child avoids moving existing markers and
                    // disturbing their order.
                    if (keyframe.parent != timelineView) timelineView.Add(keyframe);

                    UpdateSplitKeyframe(keyframe, x);
                }
                else
                {
                    keyframe.RemoveFromHierarchy();
                }
            });

            RemoveUnusedKeyframes();

            // Newly attached model markers are appended in frame order; SortKeyframes later orders
            // them by position.
            controller.GetModels().OrderBy(x => x.Frame).ForEach(x =>
            {
                if (!keyframes.TryGetValue(x.Id, out var keyframe))
                {
                    keyframe = CreateKeyframe(x);
                    keyframes.Add(x.Id, keyframe);
                }

                if (timelineRuler.IsDistanceVisible(controller.SceneController.GetDistance(x.Frame)))
                {
                    if (keyframe.parent != timelineView) timelineView.Add(keyframe);

                    UpdateKeyframe(keyframe, x);
                }
                else
                {
                    keyframe.RemoveFromHierarchy();
                }
            });

            // Selection styling runs on the next Update, after positions have been written.
            needsUpdateKeyframesSelection = true;
        }

        private TemplateContainer CreateKeyframe(ARModelEditor obj)
        {
            var keyframe = keyframeAsset!.Instantiate();
            keyframe.AddToClassList("keyframe");
            // Absolute positioning lets UpdateKeyframe place the marker through its left and top
            // values.
            keyframe.style.position = Position.Absolute;

            var point = keyframe.Q(null, "keyframe__point");
            var manipulator = new BaseCapturingPointerManipulator(MouseButton.LeftMouse)
            {
                OnClick = _ => KeyPointClicked(obj),
                OnDoubleClick = _ => JumpToModel(obj.Id),
            };
            // OnDrag is set after construction because the handler passes the manipulator itself
            // on to OnDragPoint.
            manipulator.OnDrag = (pos, _) => OnDragPoint(obj.Id, pos, manipulator);
            point.AddManipulator(manipulator);

            point.RegisterCallback<MouseEnterEvent>(_ => TooltipHandler.StartHover(point));

            UpdateKeyframe(keyframe, obj);

            return keyframe;
        }

        private void UpdateKeyframe(VisualElement keyframe, ARModelEditor obj)
        {
            if (keyframe == null || obj == null) return;

            // The position uses the route distance from GetDistance; the tooltip uses that value
            // converted by GetDistanceFromStart.
            var distanceFromStart = controller.SceneController.GetDistance(obj.Frame);
            var store = controller.GetDistanceFromStart(distanceFromStart);

            keyframe.style.top = TopKeyframeMargin(obj);
            keyframe.style.left = timelineRuler.LocalPositionFromDistance(distanceFromStart);
            // The distance is shown with at most one decimal, for example "Tree 12.5m".
            keyframe.Q(null, "keyframe__point").tooltip = $"{obj.Name} {store:0.#}m";
        }

        private void RemoveUnusedKeyframes()
        {
            var modelIds = controller.SceneController.GetModels().Select(x => x.Id).ToHashSet();
            // Keys are copied with ToList first so entries can be removed from the dictionary
            // while looping.
            foreach (var key in keyframes.Keys.Where(key => !modelIds.Contains(key)).ToList())
            {
                keyframes[key].RemoveFromHierarchy();
                keyframes.Remove(key);
            }
        }

        private void RemoveUnusedSplitKeyframes()
        {
            var splitIds = controller.SceneController.GetSplitPoints().Select(x => x.Id).ToHashSet();
            // Same snapshot-then-remove pattern as RemoveUnusedKeyframes, for split markers.
            foreach (var key in splitKeyframes.Keys.Where(key => !splitIds.Contains(key)).ToList())
            {
                splitKeyframes[key].RemoveFromHierarchy();
                splitKeyframes.Remove(key);
            }
        }

        private void KeyPointClicked(ARModelEditor model)
        {
            // Passes true to SelectModel with Shift and false with Ctrl; other clicks replace the
            // selection with this model alone.
            if (ScreenInput.GetShift())
            {
                controller.ModelsController.SelectModel(model, true);
            }
            else if (ScreenInput.GetCtrl())
            {
                controller.ModelsController.SelectModel(model, false);
            }
            else
            {
                controller.ModelsController.SelectModels(new[] { model.Id });
            }
        }

        private void OnDragPoint(Guid id, Vector2 pos, BaseCapturingPointerManipulator old)
        {
            // Dragging an unselected marker first makes it the only selection, so the drag starts
            // from a selection that contains it.
            if (!controller.ModelsController.SelectedModelIds.Contains(id))
            {
                controller.ModelsController.SelectModels(new[] { id });
            }

            // Converts the pointer from the marker's local space to timeline space, then hands
            // tracking to the timeline manipulator, whose OnStolenDrag callback then reports the
            // movement.
            var local = keyframes[id].LocalToWorld(pos).WorldToLocal(timelineView);
            timelineViewManipulator.StealDragTracking(local, old);
        }

        public void UpdateKeyframesSelection()
        {
            // All highlights are cleared first, so markers that were deselected lose the class.
            keyframes.Values.ForEach(x => x.Q(null, "keyframe__point").RemoveFromClassList("selected"));

            // sorting after selected, but as little as possible to not trigger pointer events (focus)
            SortKeyframes();

            if (controller.ModelsController.SelectedModelIds.Count <= 0) return;

            var selectedKeyframes = keyframes.Where(x => controller.ModelsController.SelectedModelIds.Contains(x.Key))
                .Select(x => x.Value).ToArray();

            // Selected ids whose markers have not been created yet leave nothing to highlight.
            if (selectedKeyframes.Length == 0) return;

            foreach (var keyframe in selectedKeyframes)
            {
                keyframe.Q(null, "keyframe__point").AddToClassList("selected");
                // BringToFront draws selected markers above overlapping unselected ones.
                keyframe.BringToFront();
            }
        }

        private void SortKeyframes()
        {
            // sort list by elements left position (avoids joggling)
            timelineView.Sort((x, y) =>
            {
                // Children without the "keyframe" class sort before keyframes, and keyframes sort
                // by left position; e.g. keyframes at left 30 and 50 compare as -1, keeping the 30
                // one first.
                if (!x.ClassListContains("keyframe"))
                {
                    return y.ClassListContains("keyframe") ? -1 : 0;
                }

                return y.ClassListContains("keyframe") ? x.resolvedStyle.left.CompareTo(y.resolvedStyle.left) : 1;
            });
        }

        private float TopKeyframeMargin(ARModelEditor obj)
        {
            if (obj == null) return 0;

            var height = timelineView.resolvedStyle.height;

            // A height of zero, NaN or infinity, as before layout has resolved, places the marker
            // at top 0.
            if (!float.IsNormal(height)) return 0;

            // Example: height 100 and offset x 1.5 give yOffset 0.25 and top 50 + 12.5 = 62.5;
            // clamping keeps the top between 25 and 75 for that height.
            var yOffset = (Mathf.Clamp(obj.PositionOffset.x, -3.0f, 3.0f) / 6); // [-3,3] => -0.5f :height*-0.25 / 0.5f :height*0.25
            var center = height / 2;
            return center + center * yOffset;
        }

        #endregion

        #region Item List

        /// <summary>
        /// List rows by model id, reused across refreshes like the timeline markers.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> listItems = new();

        public void UpdateItemList()
        {
            RemoveUnusedListItems();

            // Walks the models in frame order and makes row i the i-th model, inserting a row when
            // the element at that slot differs; rows already in place are left untouched.
            controller.GetModels().OrderBy(x => x.Frame).ForEach((x, i) =>
            {
                if (!listItems.TryGetValue(x.Id, out var listItem))
                {
                    listItem = CreateListItem(x);
                    listItems.Add(x.Id, listItem);
                }

                UpdateListItem(listItem, x);

                var child = i < modelsList.childCount ? modelsList.ElementAt(i) : null;
                if (child != listItem) modelsList.Insert(i, listItem);
            });

            UpdateItemListSelection();
        }

        private TemplateContainer CreateListItem(ARModelEditor obj)
        {
            var item = listObjectAsset!.Instantiate();
            item.style.flexGrow = 1;
            var btn = item.Q("ItemBackground");
            btn.AddManipulator(new BaseCapturingPointerManipulator(MouseButton.LeftMouse)
            {
                OnClick = _ => KeyPointClicked(obj),
                OnDoubleClick = _ => JumpToModel(obj.Id),
            });

            UpdateListItem(item, obj);

            return item;
        }

        private void UpdateListItem(VisualElement listItem, ARModelEditor obj)
        {
            if (listItem == null || obj == null) return;

            var distanceFromStart = controller.SceneController.GetDistance(obj.Frame);
            var store = controller.GetDistanceFromStart(distanceFromStart);

            var btn = listItem.Q("ItemBackground");
            btn.Q<Label>("Name").text = obj.Name;
            // Distances of 2000 or more switch to kilometres with up to three decimals, e.g.
            // 12345.678 becomes "12.346 km", while 350.2 stays "350.2 m".
            btn.Q<Label>("Distance").text = store >= 2000 ? $"{store / 1000:0.###} km" : $"{store:0.#} m";
        }

        private void RemoveUnusedListItems()
        {
            var modelIds = controller.SceneController.GetModels().Select(x => x.Id).ToHashSet();
            foreach (var key in listItems.Keys.Where(key => !modelIds.Contains(key)).ToList())
            {
                listItems[key].RemoveFromHierarchy();
                listItems.Remove(key);
            }
        }

        public void UpdateItemListSelection()
        {
            // Holds the last row in dictionary order that turned selected during this pass; only
            // that row is scrolled into view.
            VisualElement? lastChanged = null;

            listItems.ForEach(x =>
            {
                var btn = x.Value.Q("ItemBackground");
                var style = btn.ClassListContains("selected");

                var active = controller.ModelsController.SelectedModelIds.Contains(x.Key);

                if (active)
                    btn.AddToClassList("selected");
                else
                    btn.RemoveFromClassList("selected");

                if (active && !style) lastChanged = x.Value;
            });

            // Scrolling is skipped while the scroll view is not attached to a panel.
            if (lastChanged != null && modelsScrollView.panel != null)
                modelsScrollView.ScrollTo(lastChanged);
        }

        #endregion

        #region Gallery Items

        public void LoadGalleryModels(List<ARAssetData> items)
        {
            galleryList.Clear();
            galleryModels.Clear();

            var tags = controller.GetPrimaryTagList();
            // Assets are ordered by the position of their first tag in the primary tag list, with
            // unlisted or missing tags last, then by name ignoring case; e.g. with tags [A, B], a
            // B asset comes before one tagged C.
            items = items
                .OrderBy(x =>
                {
                    var index = tags.IndexOf(x.Tags.FirstOrDefault());
                    return index != -1 ? index : int.MaxValue;
                })
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (var i = 0; i < items.Count; i++)
            {
                var data = items[i];

                var item = galleryObjectAsset!.Instantiate();
                galleryList.Add(item);

                var galleryItem = new GalleryItem(item, data, i, true);
                // A click toggles this asset as the selected gallery object, and favorite changes
                // are sent with the asset's URL.
                galleryItem.Clicked += () => { controller.ToggleSelectedGalleryObject(data); };
                galleryItem.Favorite = controller.IsFavorite(data);
                galleryItem.FavoriteChanged += isFavorite => controller.SetFavorite(isFavorite, data.AssetUrl);
                galleryItem.ShowFavorite = true;
                galleryModels.Add(galleryItem);
            }

            TooltipCreation(galleryList);

            // Newly built items get the current selection and replacement state right away.
            UpdateGalleryModels();
            ShowReplaceGalleryModels(replacementActive);
        }

        public void UpdateGalleryModels()
        {
            // Marks only the item whose data equals the controller's selected gallery model; every
            // other item is cleared.
            galleryModels.ForEach(x => x.Selected = x.Data == controller.SelectedGalleryModel);
        }

        public void ShowReplaceGalleryModels(bool value)
        {
            replacementActive = value;
            galleryModels.ForEach(x => x.Replacement = value);
        }

        #endregion

        #region AR Controls

        public override ArManipulator AttachARManipulator(IArControl control)
        {
            var manipulator = new ArManipulator(control);
            manipulator.OnDown += (_, button) =>
            {
                // A right mouse press on the video clears the selected gallery object.
                if (button == MouseButton.RightMouse) controller.ToggleSelectedGalleryObject(null);
            };
            
            videoTexture.AddManipulator(manipulator);
            
            return manipulator;
        }

        protected override void GlobalKeyHandling()
        {
            base.GlobalKeyHandling();

            var shc = ShortcutController.Instance;
            shc.CheckInput(ShortcutActionType.VideoPlayToggle, () => controller.ScenePositionController.TogglePlay());
            // The shortcut's precise flag chooses a step of 1 instead of 10; backward uses the
            // negative values.
            shc.CheckInput(ShortcutActionType.VideoForward, precise => controller.ScenePositionController.JumpDistance(precise ? 1 : 10));
            shc.CheckInput(ShortcutActionType.VideoBackward, precise => controller.ScenePositionController.JumpDistance(precise ? -1 : -10));

            shc.CheckInput(ShortcutActionType.HistoryUndo, controller.Undo);
            shc.CheckInput(ShortcutActionType.HistoryRedo, controller.Redo);

            shc.CheckInput(ShortcutActionType.ModelToolsMove, () => floatControl.SetTool(Tool.Move));
            shc.CheckInput(ShortcutActionType.ModelToolsRotate, () => floatControl.SetTool(Tool.Rotate));
            shc.CheckInput(ShortcutActionType.ModelToolsScale, () => floatControl.SetTool(Tool.Scale));
            shc.CheckInput(ShortcutActionType.ModelToolsFlip, controller.ModelsController.FlipSelectedModels);
            shc.CheckInput(ShortcutActionType.ModelToolsClone, controller.ModelsController.CloneSelectedModels);
            shc.CheckInput(ShortcutActionType.ModelToolsCloneReverse, controller.ModelsController.CloneSelectedModelsReverse);
            shc.CheckInput(ShortcutActionType.ModelToolsFall, controller.ModelsController.FallSelectedModels);
            shc.CheckInput(ShortcutActionType.ModelToolsAlign, controller.ModelsController.AlignSelectedModels);
            shc.CheckInput(ShortcutActionType.ModelToolReplace, controller.ModelsController.ChangeReplaceMode);
            shc.CheckInput(ShortcutActionType.ModelToolsRemove, controller.ModelsController.RemoveSelectedModels);

            shc.CheckInput(ShortcutActionType.ModelDeselect, controller.DeselectAll);
            shc.CheckInput(ShortcutActionType.ModelCopyToClipboard, controller.ModelsController.CopySelectionToClipboard);
            shc.CheckInput(ShortcutActionType.ModelPasteFromClipboard, controller.PasteFromClipboard);
            shc.CheckInput(ShortcutActionType.ModelCutToClipboard, controller.CutToClipboard);
        }

        protected override void UpdateToolbox()
        {
            // not needed
        }

        #endregion

        #region Timeline Controls

        protected override void JumpToPreviousKeyframe()
        {
            // Guid.Empty is passed when there is no previous model, and JumpToModel returns
            // without seeking when no model is found.
            JumpToModel(controller.ModelsController.GetPreviousModel()?.Id ?? Guid.Empty);
        }

        protected override void JumpToNextKeyframe()
        {
            JumpToModel(controller.ModelsController.GetNextModel()?.Id ?? Guid.Empty);
        }

        protected override void ToggleKeyframe()
        {
            // not needed
        }

        private void JumpToModel(Guid modelId)
        {
            var model = controller.SceneController.GetModel(modelId);
            if (model == null) return;

            // Seeks to the frame GetFrame returns for the model's frame with an offset of -8,
            // rather than to the model's own frame.
            var frame = controller.SceneController.GetFrame(model.Frame, -8);
            controller.ScenePositionController.SeekFrame(frame);
        }

        #endregion

        #region Lifetime

        protected override void UnloadViews()
        {
            base.UnloadViews();

            DisposeItems();
        }

        private void DisposeItems()
        {
            // Gallery items are disposed when the views unload.
            galleryModels.ForEach(item => item.Dispose());
        }

        #endregion
    }
}
