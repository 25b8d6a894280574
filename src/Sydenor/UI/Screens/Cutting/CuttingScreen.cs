/*
 * Runs the cutting step's screen. It connects UI Toolkit elements to a CuttingScreenController,
 * which holds the project's cut data, crop and edit history, and to the PlaybackController
 * singleton, which plays and seeks the video. Buttons, keyboard shortcuts and timeline
 * manipulators send user actions to the controller or to playback. The controller then calls back
 * the public methods (Set, SetVideo, UpdateTimelinePoints, CurrentFrameUpdate, PlayModeUpdate and
 * the dialog methods) so the screen can redraw. On each change the timeline is rebuilt from
 * controller data: the selected range, cut and standing-area elements, a start-lock area, and two
 * 1024-pixel colour bars. An inline cropper edits a rect in 0–1 video units and passes it to the
 * controller only when the user applies it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.Project.VideoEditing;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements.Dropdown;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Player;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Cutting.Widgets;
using Sydenor.UI.Screens.Common.ContentMenu;
using SydenorLib.Maths;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace Sydenor.UI.Screens.Cutting
{
    public class CuttingScreen : UIScreen
    {
        /// <summary>
        /// None means no crop drag is active. DecideDragAction sets Move or Scale from where the
        /// pointer went down, and Update or OnApplicationFocus resets the state to None.
        /// </summary>
        enum DragState { None, Move, Scale }
        private const string PlayIconPath = "Icons/video/icon-play";
        private const string StopIconPath = "Icons/video/icon-pause";
        
        private const float DefaultPlaybackRatio = 1.0f;
        
        /// <summary>
        /// The 1-frame step is used by the shortcut handlers when the precise variant fires. The
        /// 10-frame step is used by the jump buttons and by the non-precise shortcuts.
        /// </summary>
        private const int JumpFrames1 = 1;
        private const int JumpFrames2 = 10;

        /// <summary>
        /// Lower bound for the crop width in normalized units, applied only while scaling by drag.
        /// Scaling also forces the height to match the width, so a dragged crop can never be
        /// smaller than 75% of the frame on either axis.
        /// </summary>
        private const float MinCropSize = 0.75f;

        /// <summary>
        /// Holds the cut elements added by the last UpdateCuts call, so the next rebuild can remove
        /// exactly those before adding new ones.
        /// </summary>
        private readonly List<VisualElement> cuts = new ();
        /// <summary>
        /// Holds the transient cut shown by ShowPreviewCut. HidePreviewCuts empties it before any
        /// new preview and on every UpdateCuts.
        /// </summary>
        private readonly List<VisualElement> previewCuts = new ();
        /// <summary>
        /// Holds the markers placed by UpdateInterVideoDiscontinuityWarnings, removed and recreated
        /// on each timeline update.
        /// </summary>
        private readonly List<VisualElement> interVideoGaps = new ();
        
        [SerializeField] private VisualTreeAsset timelineCutAsset;
        /// <summary>
        /// Maps each per-frame precision value to a pixel colour of the precision bar texture.
        /// </summary>
        [SerializeField] private ColorGradient precisionColorGradient;
        /// <summary>
        /// Maps sampled stability values to pixel colours of the stability bar texture.
        /// </summary>
        [SerializeField] private ColorGradient stabilityColorGradient;
        
        private CuttingScreenController controller;

        private Label projectName;
        private Label projectParams;
        private Label currentTimeLabel;

        private Button continueButton;
        
        private TimelineRuler timelineRuler;
        private TimelineCursor timelineCursor;
        private TimelineCursor timelineGhostCursor;
        private VisualElement playbackSurface;
        private VisualElement playbackInvalidBorder;
        private VisualElement cropParent;

        private Button playButton;
        private Slider slider;
        private Label sliderLabel;
        private Button jumpButtonRW1;
        private Button jumpButtonRW2;
        private Button jumpButtonFF1;
        private Button jumpButtonFF2;

        private Button trashButton;
        private Button undoButton;
        private Button redoButton;
        
        private Button startButton;
        private Button finishButton;
        private Button cutInButton;
        private Button cutOutButton;
        private Slider magnificationSlider;
        private Button zoomInButton;
        private Button zoomOutButton;
        private Button applyCropButton;
        private Button cancelCropButton;

        private VisualElement cropCenter;
        private VisualElement cropLeft;
        private VisualElement cropRight;
        private VisualElement cropTop;
        private VisualElement cropBottom;
        private VisualElement cropCorners;
        private VisualElement timelineView;
        private VisualElement videoSelection;
        private VisualElement startLock;
        private VisualElement precisionBarContainer;
        private VisualElement precisionBar;
        
        private Texture2D precisionBarTexture;
        
        private VisualElement stabilityBarContainer;
        private VisualElement stabilityBar;

        private Texture2D stabilityBarTexture;

        private ComboBox videoQualityDropbox;

        private Button jumpCutPrevButton;
        private Button jumpCutNextButton;

        /// <summary>
        /// Pointer position from the previous down or move event. CheckEdgeProximity uses it to
        /// compute the incremental drag delta.
        /// </summary>
        private Vector2 lastPointerPos;
        /// <summary>
        /// Video width divided by height, taken from the render texture in SetVideo. It stays 0
        /// until a video is set, and ResizeCrop does nothing while it is 0.
        /// </summary>
        private float textureRatio;
        private bool isDragging;

        /// <summary>
        /// Crop being edited, in normalized video units: x and y are offsets and width and height
        /// are sizes, all within 0..1. It only reaches the controller through ApplyCrop or
        /// RemoveCrop.
        /// </summary>
        Rect cropRect;
        DragState currentCropState;
        /// <summary>
        /// True while the cropper is open. Pointer-down handling only starts a crop drag when this
        /// is set.
        /// </summary>
        private bool isCropping;

        protected override void OnDisable()
        {
            base.OnDisable();
            // Lets the controller release its own resources or subscriptions when the screen is
            // disabled.
            controller.OnDisable();
        }

        // 1. Inicjalizeaja controllera i obiektów takich jak paski
        protected override void Initialize()
        {
            base.Initialize();
            // The controller receives this screen so it can call the public update and dialog
            // methods back.
            controller = new CuttingScreenController(this);
            
            // The bar textures are created here because LoadViews assigns them as background
            // images. Later redraws only change their pixels, so the elements show the new data
            // without being reassigned.
            InitPrecisionBar();
            InitStabilityBar();
        }
        
        public void LoadProject(int projectId)
        {
            controller.LoadProject(projectId);
        }

        // 2. Inicjalizacja UI
        protected override void LoadViews()
        {
            base.LoadViews();

            // The menu object is created for its effect on the ContentMenu element and is not
            // kept.
            new ContentMenu(root.Q("ContentMenu"), ScreenStep.Cutting);
            
            // Header
            projectName = root.Q<Label>("ProjectName");
            projectParams = root.Q<Label>("ProjectParams");
            continueButton = root.Q<Button>("ContinueButton");
            currentTimeLabel = root.Q<Label>("CurrentTimeLabel");

            timelineRuler = root.Q<TimelineRuler>();
            timelineCursor = new TimelineCursor(root.Q("Cursor"), timelineRuler);
            timelineGhostCursor = new TimelineCursor(root.Q("GhostCursor"), timelineRuler, true);
            playbackSurface = root.Q("VideoPreview").Q("Texture");
            playbackInvalidBorder = root.Q("VideoPreview").Q("InvalidBorder");
            cropParent = root.Q("Crop");
            cropCenter = cropParent.Q("Empty");
            cropLeft = cropParent.Q("Left");
            cropRight = cropParent.Q("Right");
            cropTop = cropParent.Q("Top");
            cropBottom = cropParent.Q("Bottom");
            cropCorners = cropParent.Q("Corners");
            applyCropButton = root.Q<Button>("ApplyCrop");
            cancelCropButton = root.Q<Button>("CancelCrop");

            VisualElement playbackControlsGroup = root.Q("PlaybackControls");

            slider = playbackControlsGroup.Q<Slider>("Slider");
            playButton = playbackControlsGroup.Q<Button>("Play");
            sliderLabel = playbackControlsGroup.Q<Label>("SliderLabel");
            jumpButtonRW1 = playbackControlsGroup.Q<Button>("JumpRW1");
            jumpButtonRW2 = playbackControlsGroup.Q<Button>("JumpRW2");
            jumpButtonFF1 = playbackControlsGroup.Q<Button>("JumpFF1");
            jumpButtonFF2 = playbackControlsGroup.Q<Button>("JumpFF2");

            VisualElement timelineControlsGroup = root.Q("TimelineControls");

            trashButton = timelineControlsGroup.Q<Button>("Trash");
            undoButton = timelineControlsGroup.Q<Button>("Undo");
            redoButton = timelineControlsGroup.Q<Button>("Redo");

            startButton = timelineControlsGroup.Q<Button>("Start");
            finishButton = timelineControlsGroup.Q<Button>("Finish");
            cutInButton = timelineControlsGroup.Q<Button>("CutIn");
            cutOutButton = timelineControlsGroup.Q<Button>("CutOut");
            magnificationSlider = timelineControlsGroup.Q<Slider>("MagnificationSlider");
            zoomInButton = timelineControlsGroup.Q<Button>("ZoomInButton");
            zoomOutButton = timelineControlsGroup.Q<Button>("ZoomOutButton");
            
            VisualElement timelinePreview = root.Q("TimelinePreview");
            timelineView = root.Q("TimelineView");
            
            precisionBarContainer = timelineView.Q<VisualElement>("PrecisionBarContainer");
            precisionBar = precisionBarContainer.Q<VisualElement>("PrecisionBar");
            // Both bars are inset by 35 pixels on each side inside their containers.
            precisionBar.style.left = precisionBar.style.right = 35;
            precisionBar.style.backgroundImage = new StyleBackground(precisionBarTexture);
            
            stabilityBarContainer = timelineView.Q<VisualElement>("StabilityBarContainer");
            stabilityBar = stabilityBarContainer.Q<VisualElement>("StabilityBar");
            stabilityBar.style.left = stabilityBar.style.right = 35;
            stabilityBar.style.backgroundImage = new StyleBackground(stabilityBarTexture);

            videoSelection = timelineView.Q("VideoSelection");
            videoQualityDropbox = root.Q<ComboBox>("VideoQualitySwitch");
            


            // ContinueButton
            continueButton.clicked += controller.ContinueToNextScreen;

            // TimelineRuler
            timelineRuler.NavigateToFrame += OnTimelineCursorMove;
            // The ruler raises this when its visible range or zoom changes. OnTimelineChanged then
            // syncs the zoom slider and redraws everything placed on the timeline.
            timelineRuler.TimelineChanged += OnTimelineChanged;
            
            // Playback
            playButton.clicked += PlaybackController.Instance.TogglePlay;
            // The speed slider runs from 0 to 1 and maps linearly onto playback rates 0.5–8.
            // InverseLerp(0.5, 8, 1.0) gives 0.5 / 7.5 ≈ 0.067, so normal speed sits near the left
            // end. Pressing the label puts the slider back there.
            slider.value = Mathf.InverseLerp(0.5f, 8, DefaultPlaybackRatio);
            slider.RegisterValueChangedCallback(evt => OnSpeedSliderValueChanged(evt.newValue));
            sliderLabel.RegisterCallback<PointerDownEvent>(_ => { slider.value = Mathf.InverseLerp(0.5f, 8, DefaultPlaybackRatio); });
            // RW1 and FF1 step 10 frames back or forward. RW2 and FF2 jump to the first or last
            // frame.
            jumpButtonRW1.clicked += () => PlaybackController.Instance.JumpFrames(-JumpFrames2);
            jumpButtonRW2.clicked += PlaybackController.Instance.JumpToStart;
            jumpButtonFF1.clicked += () => PlaybackController.Instance.JumpFrames(JumpFrames2);
            jumpButtonFF2.clicked += PlaybackController.Instance.JumpToEnd;

            // Cut
            startButton.clicked += () => controller.SetStartPoint(PlaybackController.Instance.CurrentRoundedFrame);
            finishButton.clicked += () => controller.SetEndPoint(PlaybackController.Instance.CurrentRoundedFrame);
            cutInButton.clicked += () => controller.SetCutIn(PlaybackController.Instance.CurrentRoundedFrame);
            // PreviewButton gets one callback that draws the cut a CutIn at the current frame
            // would produce and one that removes it. The CutOut button below is wired the same
            // way.
            new PreviewButton(cutInButton, 
                () => ShowPreviewCut(PlaybackController.Instance.CurrentRoundedFrame, true),
                HidePreviewCuts);
            cutOutButton.clicked += () => controller.SetCutOut(PlaybackController.Instance.CurrentRoundedFrame);
            new PreviewButton(cutOutButton, 
                () => ShowPreviewCut(PlaybackController.Instance.CurrentRoundedFrame, false),
                HidePreviewCuts);

            // Timeline editing
            trashButton.clicked += controller.TrashCut;
            undoButton.clicked += controller.Undo;
            redoButton.clicked += controller.Redo;
            
            // Magnification
            magnificationSlider.value = 0;
            magnificationSlider.RegisterValueChangedCallback(OnMagnificationSliderValueChanged);
            // The zoom buttons step the magnification by 0.1, anchored on the current frame. The
            // slider itself is updated in OnTimelineChanged from timelineRuler.Magnification.
            zoomInButton.clicked += () => timelineRuler.SetMagnification(magnificationSlider.value + 0.1f, PlaybackController.Instance.CurrentRoundedFrame);
            zoomOutButton.clicked += () => timelineRuler.SetMagnification(magnificationSlider.value - 0.1f, PlaybackController.Instance.CurrentRoundedFrame);
            
            // Crop
            applyCropButton.clicked += () => ApplyCrop();
            cancelCropButton.clicked += () => CancelCrop();

            // TimelinePreview manipulator
            timelinePreview.AddManipulator(new TimelineManipulator(timelineRuler)
            {
                OnFrameSelected = controller.TrySelectCuts,
            });

            // The selection overlay ignores picking, so pointer events reach the elements behind
            // it, including the TimelineManipulator on the preview area.
            videoSelection.pickingMode = PickingMode.Ignore;

            timelineGhostCursor.Hidden = true;

            // Any cut or standing elements already in the timeline view are removed so that only
            // controller-generated elements remain. ToArray copies the list first so the hierarchy
            // is not changed while Children() is being enumerated.
            timelineView.Children()
                .Where(x => x.ClassListContains("timeline-cut") || x.ClassListContains("timeline-standing"))
                .ToArray()
                .ForEach(x => x.RemoveFromHierarchy());

            ShowFullScreenLoading();

            // Lets the controller reload project state and push it to the freshly queried views.
            // The loading overlay shown just before covers the screen while this happens.
            controller.OnScreenReloaded();

            // The option order must match the VideoQuality enum: the selected index is cast
            // directly to VideoQuality here, and SetVideoQuality casts the enum back to an index.
            // High resolution is index 0 and low resolution is index 1.
            videoQualityDropbox.Options = new List<string>
            {
                I18n.Ugc.Get("cuttingScreenHighResolution"),
                I18n.Ugc.Get("cuttingScreenLowResolution"),
            };
            // The quality switch is started asynchronously and not awaited, so the dropdown
            // handler returns at once.
            videoQualityDropbox.SelectedIndexChanged += (i) => 
                controller.SetVideoQuality((VideoQuality)i).AsyncCall();
            
            jumpCutPrevButton = playbackControlsGroup.Q<Button>("CutPrev");
            jumpCutNextButton = playbackControlsGroup.Q<Button>("CutNext");
            jumpCutPrevButton.clicked += GoToPreviousCutPosition;
            jumpCutNextButton.clicked += GoToNextCutPosition;
            UpdateCutJumpArrows();
            
            // The crop frame follows the video surface's layout. Each geometry change recomputes
            // its size from the surface height and the video aspect.
            playbackSurface.RegisterCallback<GeometryChangedEvent>(e =>
            {
                ResizeCrop();
            });

            // A press anywhere on the root starts a crop drag while cropping. DecideDragAction
            // then picks Move or Scale from where the press lands relative to the crop's inner
            // element.
            root.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (isCropping)
                {
                    isDragging = true;
                    lastPointerPos = evt.position;
                    DecideDragAction(cropCenter, lastPointerPos);
                }
            });

            // Moves are ignored until a drag has started. Each move applies only the change since
            // the previous event, because CheckEdgeProximity then stores the new position.
            root.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!isDragging) return;

                var pointerPos = evt.position;
                CheckEdgeProximity(cropCenter, pointerPos);
            });
        }

        protected override void Update()
        {
            base.Update();
            
            // The end of a crop drag comes from polling the left mouse button in Update, not from
            // a UI Toolkit pointer-up event. Releasing the button therefore ends the drag wherever
            // the pointer is.
            if (isCropping && isDragging && Input.GetMouseButtonUp(0))
            {
                isDragging = false;
                currentCropState = DragState.None;
            }
        }

        /// <summary>
        /// Losing application focus mid-drag ends the drag, because the button release may happen
        /// where Update never sees it.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus && isDragging)
            {
                isDragging = false;
                currentCropState = DragState.None;
            }
        }

        /// <summary>
        /// Gives the crop frame the surface's height and a width of height × textureRatio. For
        /// example, a 540-pixel-tall surface showing 1920×1080 video (ratio ≈ 1.778) gets a 960×540
        /// crop frame, so crop percentages line up with the video image.
        /// </summary>
        private void ResizeCrop()
        {
            if (textureRatio == 0) return;
            
            var resolvedStyle = playbackSurface.worldBound.size;
            cropParent.style.width = resolvedStyle.y * textureRatio;
            cropParent.style.height = resolvedStyle.y;
        }

        private void GoToPreviousCutPosition()
        {
            controller.GoToPreviousCutPosition();
            UpdateCutJumpArrows();
        }
        
        private void GoToNextCutPosition()
        {
            controller.GoToNextCutPosition();
            UpdateCutJumpArrows();
        }
        
        /// <summary>
        /// Both cut-jump arrows are enabled together, based only on whether the controller has any
        /// cut data.
        /// </summary>
        private void UpdateCutJumpArrows()
        {
            var hasCutData = controller.HasCutData;
            jumpCutPrevButton.SetEnabled(hasCutData);
            jumpCutNextButton.SetEnabled(hasCutData);
        }

        public void OnVideoLoaded()
        {
            // The quality dropdown is shown only when a low-resolution version of the project is
            // ready. Its selection is then synced to the quality playback is actually using.
            videoQualityDropbox.visible = controller.IsProjectLowResReady;
            SetVideoQuality(PlaybackController.Instance.VideoQuality);
            UpdateCutJumpArrows();
        }
        
        /// <summary>
        /// Czy podano crop projektu
        /// </summary>
        public bool HasCrop()
        {
            // A crop counts as set only when its width is strictly between 0 and 1. Both the
            // all-zero rect and the full-frame rect written by RemoveCrop count as no crop. The
            // height is not checked.
            var cropRect = controller.GetCrop();
            return cropRect.width > 0 && cropRect.width < 1;
        }

        /// <summary>
        /// Pojawienie/ukrycie croppera
        /// </summary>
        public void ChangeDisplayCrop()
        {
            // Toggles the cropper. When opening with no local width yet, it starts from a centred
            // 80% square: offset (1 − 0.8) / 2 = 0.1 gives Rect(0.1, 0.1, 0.8, 0.8). When closing,
            // only the flag flips and DisplayCrop decides what stays visible.
            var isCrop = !isCropping;
            if (isCrop)
            {
                if (cropRect.width <= 0)
                {
                    float size = 0.8f;
                    float offset = (1 - size) / 2;
                    cropRect = new Rect(offset, offset, size, size);
                }
                ResizeCrop();
                RepaintCrop();
            }

            isCropping = isCrop;
            DisplayCrop();
        }

        /// <summary>
        /// Pojawienie/ukrycie croppera
        /// </summary>
        private void DisplayCrop()
        {
            // While cropping, the apply and cancel buttons and the corner handles are shown and
            // Continue is hidden. Continue comes back when cropping ends.
            applyCropButton.SetDisplay(isCropping);
            cancelCropButton.SetDisplay(isCropping);
            continueButton.SetDisplay(!isCropping);
            cropCorners.SetDisplay(isCropping);

            // While editing, the frame is always shown with its full outline. Outside editing it
            // stays visible only as a subdued outline, and only if the project has a crop.
            if (isCropping)
            {
                cropParent.SetDisplay(isCropping);
                cropCenter.RemoveFromClassList("outline-decent");
                return;
            }
            
            var hasCrop = HasCrop();
            cropParent.SetDisplay(hasCrop);
            if (hasCrop)
            {
                cropCenter.AddToClassList("outline-decent");
            }
        }
        
        /// <summary>
        /// Copies the controller's crop into the local rect and shows it, but only when the project
        /// has a crop. Otherwise the local rect is left unchanged.
        /// </summary>
        public void LoadCrop()
        {
            if (HasCrop())
            {
                cropRect = controller.GetCrop();
                ResizeCrop();
                RepaintCrop();
                DisplayCrop();
            }
        }

        public void CancelCrop()
        {
            // Discards local edits by reloading the controller's crop before toggling. Called
            // while the cropper is open, the toggle closes it.
            cropRect = controller.GetCrop();
            RepaintCrop();
            ChangeDisplayCrop();
        }
        
        public void ApplyCrop()
        {
            // Saves the edited rect to the controller first, so DisplayCrop in the toggle checks
            // the new crop through HasCrop.
            controller.ApplyCrop(cropRect);
            ChangeDisplayCrop();
        }
        
        public void RemoveCrop()
        {
            // The full-frame rect (0, 0, 1, 1) is what HasCrop treats as no crop, so storing it
            // removes the project's crop.
            cropRect = new Rect(0, 0, 1, 1);
            controller.ApplyCrop(cropRect);
            RepaintCrop();
            if (isCropping)
            {
                ChangeDisplayCrop();
                isCropping = false;
            }
        }

        public void SetVideoQuality(VideoQuality videoQuality)
        {
            // Updates the shown selection without raising SelectedIndexChanged, so syncing from
            // playback does not start another quality switch through the controller.
            videoQualityDropbox.SetSelectedIndexWithoutNotify((int)videoQuality);
        }
        
        /// <summary>
        /// Resets the cursor to frame 0 after the header name and ruler duration are set.
        /// </summary>
        public void Set(string pName, int frameCount, TimeSpan duration)
        {
            projectName.text = pName;
            SetDuration(duration, frameCount);
            timelineCursor.SetPosition(0);
        }

        /// <summary>
        /// Builds a band extending 5% of the target's size inside and outside its border. For a
        /// 400×300 target the margins are 20 and 15, so the inner rect is 360×270 and the outer
        /// rect is 440×330. A press in the band selects Scale, a press inside the inner rect
        /// selects Move, and a press outside the outer rect leaves the state unchanged.
        /// </summary>
        private void DecideDragAction(VisualElement target, Vector2 pointerPos)
        {
            var bounds = target.worldBound;

            var marginX = bounds.width * 0.05f;
            var marginY = bounds.height * 0.05f;

            var innerRect = new Rect(
            bounds.xMin + marginX,
            bounds.yMin + marginY,
            bounds.width - 2 * marginX,
            bounds.height - 2 * marginY
        );
            var outerRect = new Rect(
            bounds.xMin - marginX,
            bounds.yMin - marginY,
            bounds.width + 2 * marginX,
            bounds.height + 2 * marginY
        );

            if (outerRect.Contains(pointerPos))
            {
                if (!innerRect.Contains(pointerPos))
                {
                    currentCropState = DragState.Scale;
                    return;
                }
                currentCropState = DragState.Move;
            }
        }

        private void CheckEdgeProximity(VisualElement target, Vector2 pointerPos)
        {
            var bounds = target.worldBound;
            // Pointer deltas are divided by the screen size, so the crop moves by the fraction of
            // the screen the pointer travels, not the fraction of the video. For example, 96
            // pixels on a 1920-wide screen gives 0.05.
            float deltaX = (pointerPos.x - lastPointerPos.x) / Screen.width;
            float deltaY = (pointerPos.y - lastPointerPos.y) / Screen.height;

            switch (currentCropState)
            {
                case DragState.Move:
                    // The clamps keep the moved rect entirely inside the 0..1 frame, with its size
                    // unchanged.
                    cropRect.x = Mathf.Clamp(cropRect.x + deltaX, 0f, 1f - cropRect.width);
                    cropRect.y = Mathf.Clamp(cropRect.y + deltaY, 0f, 1f - cropRect.height);
                    break;

                case DragState.Scale:
                    // Scaling grows the crop when the pointer moves away from the crop centre and
                    // shrinks it when the pointer moves toward it. The sign of the dot product
                    // picks the direction, and the larger axis delta times 2 sets the amount. For
                    // example, width 0.8 with deltaX 0.01 moving outward gives diff 0.02, so width
                    // becomes 0.82, height is set to match, and x and y shift by −0.01 to keep the
                    // centre. The shifted values are clamped to stay inside the frame.
                    var toCenter = bounds.center - pointerPos;
                    var toPointer = new Vector2(deltaX, deltaY);
                    var dotProduct = -Vector2.Dot(toCenter.normalized, toPointer.normalized);
                    var diff = Mathf.Max(Mathf.Abs(deltaX), Mathf.Abs(deltaY)) * Mathf.Sign(dotProduct) * 2f;
                    cropRect.width = Mathf.Clamp(cropRect.width + diff, MinCropSize, 1f);
                    if (cropRect.height != cropRect.width)
                    {
                        cropRect.height = cropRect.width;
                        cropRect.x = Mathf.Clamp(cropRect.x - diff * 0.5f, 0f, 1f - cropRect.width);
                        cropRect.y = Mathf.Clamp(cropRect.y - diff * 0.5f, 0f, 1f - cropRect.height);
                    }
                    break;
            }
            
            RepaintCrop();

            // The current position becomes the reference for the next move event.
            lastPointerPos = pointerPos;
        }

        /// <summary>
        /// Draws the crop as four mask elements sized in percent of the crop frame. Rect(0.1, 0.1,
        /// 0.8, 0.8) gives 10% on every side, and the full frame gives 0%. Width or height, min and
        /// max are all set to the same value so flex layout cannot stretch or shrink the masks.
        /// </summary>
        private void RepaintCrop()
        {
            var left = new Length(cropRect.x * 100, LengthUnit.Percent);
            cropLeft.style.width = left;
            cropLeft.style.maxWidth = left;
            cropLeft.style.minWidth = left;

            var right = new Length(100 * (1 - cropRect.x - cropRect.width), LengthUnit.Percent);
            cropRight.style.width = right;
            cropRight.style.maxWidth = right;
            cropRight.style.minWidth = right;

            var top = new Length(cropRect.y * 100, LengthUnit.Percent);
            cropTop.style.height = top;
            cropTop.style.maxHeight = top;
            cropTop.style.minHeight = top;

            var bottom = new Length((1 - cropRect.y - cropRect.height) * 100, LengthUnit.Percent);
            cropBottom.style.height = bottom;
            cropBottom.style.maxHeight = bottom;
            cropBottom.style.minHeight = bottom;
        }

        public void SetDuration(TimeSpan duration, int frameCount)
        {
            timelineRuler.SetDuration(duration, frameCount);
        }

        // Ta funkcja jest po to, żeby updejtować funkcje powiązane z video, mimo że wyręczamy się funkcją z timelineRuler
        public void SetVideo(RenderTexture renderTexture, double frameRate, int frameCount, TimeSpan duration)
        {
            timelineRuler.SetDuration(duration, frameCount);
            playbackSurface.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(renderTexture));

            // The ratio must be set before LoadCrop, because ResizeCrop inside it does nothing
            // while the ratio is 0.
            textureRatio = (float)renderTexture.width / renderTexture.height;

            // The frame-rate format shows at most one decimal, so 59.94 appears as "1920 x 1080
            // 59.9Hz".
            projectParams.text = $"{renderTexture.width} x {renderTexture.height} {frameRate:0.#}Hz";
            
            LoadCrop();
        }

        public void ShowErrorOpeningProjectDialog()
        {
            // Both error dialogs for opening a project or video send the user back to the projects
            // screen. The quality-switch error dialog only closes itself and leaves the user on
            // this screen.
            var dialog = SimpleDialog.Create(
                I18n.Ugc.Get("dialogProjectErrorTitle"),
                null,
                new SimpleDialog.ButtonDefinition(
                    SimpleDialog.ButtonStyle.Neutral,
                    I18n.Ugc.Get("dialogProjectErrorButton"),
                    UIController.Instance.ShowProjectsScreen)
                );
            ShowDialog(dialog);
        }

        public void ShowErrorSwitchingQualityDialog()
        {
            var dialog = SimpleDialog.Create(
                I18n.Ugc.Get("cuttingScreenErrorSwitchingQualityDialog"),
                null,
                new SimpleDialog.ButtonDefinition(
                    SimpleDialog.ButtonStyle.Neutral,
                    I18n.Ugc.Get("dialogProjectErrorButton"),
                    HideDialog)
            );
            ShowDialog(dialog);
        }
        
        public void ShowErrorOpeningVideoDialog()
        {
            var dialog = SimpleDialog.Create(
                I18n.Ugc.Get("dialogVideoErrorTitle"),
                null,
                new SimpleDialog.ButtonDefinition(
                    SimpleDialog.ButtonStyle.Neutral,
                    I18n.Ugc.Get("dialogVideoErrorButton"),
                    UIController.Instance.ShowProjectsScreen)
                );
            ShowDialog(dialog);
        }
        
        public void ShowSafeMarginWarning()
        {
            // The safe-margin and start-precision warnings are information only. Their single
            // button just hides the dialog.
            var dialog = SimpleDialog.Create(
                I18n.Ugc.Get("safeMarginWarningDialogTitle"),
                I18n.Ugc.Get("safeMarginWarningDialogText"),
                new SimpleDialog.ButtonDefinition(
                    SimpleDialog.ButtonStyle.Active,
                    I18n.Ugc.Get("safeMarginWarningDialogOk"),
                    HideDialog)
                );
            ShowDialog(dialog);
        }
        
        public void ShowStartPrecisionWarning()
        {
            var dialog = SimpleDialog.Create(
                I18n.Ugc.Get("startPrecisionDialogTitle"),
                I18n.Ugc.Get("startPrecisionDialogText"),
                new SimpleDialog.ButtonDefinition(
                    SimpleDialog.ButtonStyle.Active,
                    I18n.Ugc.Get("startPrecisionWarningDialogOk"),
                    HideDialog)
                );
            ShowDialog(dialog);
        }

        // Aktualizacja na ekranie stanu Start i End
        public void UpdateTimelinePoints()
        {
            var from = controller.GetStartFrame();
            var to = controller.GetEndFrame();
            
            // The selection overlay is placed with absolute insets. With a 1000-pixel-wide ruler,
            // start at x = 100 and end at x = 700, left becomes 100 and right becomes 300.
            videoSelection.style.left = timelineRuler.LocalPositionFromFrame(from);
            videoSelection.style.right = timelineRuler.resolvedStyle.width - timelineRuler.LocalPositionFromFrame(to);

            // The side classes show whether each end of the selection lies inside the ruler's
            // visible window, so an end scrolled out of view can be styled differently.
            if (timelineRuler.IsFrameVisible(from))
            {
                videoSelection.AddToClassList("left-side-visible");
            }
            else
            {
                videoSelection.RemoveFromClassList("left-side-visible");
            }
            
            if (timelineRuler.IsFrameVisible(to))
            {
                videoSelection.AddToClassList("right-side-visible");
            }
            else
            {
                videoSelection.RemoveFromClassList("right-side-visible");
            }
            
            // The timeline elements are rebuilt first, then the tooltips are created over the
            // timeline view, and then the cursor, buttons and data bars are refreshed for the
            // current frame.
            UpdateCuts();
            UpdateInterVideoDiscontinuityWarnings();
            TooltipCreation(timelineView);

            timelineCursor.SetPosition(PlaybackController.Instance.CurrentRoundedFrame);

            TimelineControlsUpdate(PlaybackController.Instance.CurrentRoundedFrame);

            UpdatePrecisionBar();
            UpdateStabilityBar();
        }
        
        private void InitPrecisionBar()
        {
            // A 1024×1 strip that the bar stretches horizontally. Clamp wrapping stops edge
            // sampling from blending in colour from the opposite end.
            precisionBarTexture = new Texture2D(1024, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
            };
        }
        
        private void InitStabilityBar()
        {
            stabilityBarTexture = new Texture2D(1024, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
            };
        }
        
        private void UpdatePrecisionBar()
        {
            // The precision bar uses the ruler's visible window truncated to whole frames. The
            // stability bar samples with the fractional bounds.
            var successfulRedraw = RedrawPrecisionTexture((int)timelineRuler.FrameLeft, (int)timelineRuler.FrameRight); 
            // A bar is hidden whenever its redraw finds no data.
            precisionBarContainer.style.display = successfulRedraw ? DisplayStyle.Flex : DisplayStyle.None;
        }
        
        private void UpdateStabilityBar()
        {
            var successfulRedraw = RedrawStabilityTexture(timelineRuler.FrameLeft, timelineRuler.FrameRight);
            stabilityBarContainer.style.display = successfulRedraw ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private bool RedrawPrecisionTexture(int startFrame, int endFrame)
        {
            var data = controller.GetPrecisionData();
            if (data == null || data.Count == 0) return false;

            // The clamps keep the window inside the data and at least one frame wide. With 100
            // frames and a window of −5..250, the result is start 0 and end 100, so frames 0..99
            // are sampled.
            startFrame = Mathf.Clamp(startFrame, 0, data.Count - 1);
            endFrame = Mathf.Clamp(endFrame, startFrame + 1, data.Count);

            int texWidth = precisionBarTexture.width;
            Color[] pixels = new Color[texWidth];

            for (int x = 0; x < texWidth; x++)
            {
                // Zamiana pikseli na indeksy klatek
                float frameFloat = (float)x / (texWidth - 1);
                // Each of the 1024 pixels maps linearly onto the frame window and takes the
                // nearest frame. With frames 0..99, pixel 512 gives 512 / 1023 ≈ 0.5005, which
                // lerps to ≈ 49.55 and rounds to frame 50.
                int frameIndex = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(startFrame, endFrame - 1, frameFloat)), startFrame, endFrame - 1);
                float precisionValue = data[frameIndex];
                pixels[x] = precisionColorGradient.Evaluate(precisionValue);
            }

            precisionBarTexture.SetPixels(pixels);
            precisionBarTexture.Apply();
            return true;
        }

        private bool RedrawStabilityTexture(float startFrame, float endFrame)
        {
            var data = controller.GetStabilityData();
            if (data == null || data.Count == 0) return false;

            int texWidth = stabilityBarTexture.width;
            Color[] pixels = new Color[texWidth];

            for (int x = 0; x < texWidth; x++)
            {
                // The stability data is sampled at fractional frame positions across the unclamped
                // visible window, one sample per pixel, without rounding to whole frames.
                double frameFloat = (double)x / (texWidth - 1);
                double frameIndex = VTMath.Lerp(startFrame,endFrame, frameFloat);
                double precisionValue = data.Y(frameIndex);
                pixels[x] = stabilityColorGradient.Evaluate(precisionValue);
            }

            stabilityBarTexture.SetPixels(pixels);
            stabilityBarTexture.Apply();
            return true;
        }
        
        public void OnSpeedSliderValueChanged(float value)
        {
            // The slider's 0..1 value maps linearly onto rates 0.5–8. A value of 0 gives "0.5 x"
            // and a value of 1 gives "8.0 x".
            var playbackRate = Mathf.Lerp(0.5f, 8, value);
            PlaybackController.Instance.SetPlaybackRatio(playbackRate);
            sliderLabel.text = $"{playbackRate:0.0} x";
        }

        private void OnTimelineCursorMove(int frame, bool preview)
        {
            // A preview event shows the ghost cursor only for a valid frame that differs from the
            // playing frame. A non-preview event hides the ghost cursor and seeks playback to the
            // chosen frame.
            if (preview && frame >= 0 && frame != PlaybackController.Instance.CurrentRoundedFrame)
            {
                timelineGhostCursor.Hidden = false;
                timelineGhostCursor.SetPosition(frame);
            }
            else
            {
                timelineGhostCursor.Hidden = true;
                if (!preview)
                {
                    PlaybackController.Instance.Seek(frame);
                }
            }
        }

        private void OnMagnificationSliderValueChanged(ChangeEvent<float> e)
        {
            
            // Zooms around the current frame, so the frame under the playhead is the anchor for
            // the new scale.
            timelineRuler.SetMagnification(e.newValue, PlaybackController.Instance.CurrentRoundedFrame);
        }

        private void OnTimelineChanged()
        {
            timelineGhostCursor.Hidden = true;

            // The callback is detached while the slider is set from the ruler. Otherwise the
            // assignment would call SetMagnification again in response to the ruler's own change.
            magnificationSlider.UnregisterValueChangedCallback(OnMagnificationSliderValueChanged);
            magnificationSlider.value = timelineRuler.Magnification;
            magnificationSlider.RegisterValueChangedCallback(OnMagnificationSliderValueChanged);

            UpdateTimelinePoints();
            timelineCursor.SetPosition(PlaybackController.Instance.CurrentRoundedFrame);
        }

        public void PlayModeUpdate(bool on)
        {
            // Swaps the play button icon each time play mode changes: the pause icon while playing
            // and the play icon otherwise.
            playButton.iconImage = Resources.Load<Texture2D>(on ? StopIconPath : PlayIconPath);
        }

        public void CurrentFrameUpdate(int frame, bool frameValid, bool playMode)
        {
            // Scrolls the ruler if needed so the frame stays in view, passing play mode on to the
            // ruler, then moves the cursor. The time label reads like 00:01:05.40, with hundredths
            // after the dot.
            timelineRuler.EnsureVisible(frame, playMode);
            timelineCursor.SetPosition(frame);
            currentTimeLabel.text = timelineRuler.TimeFromFrame(frame).ToString(@"hh\:mm\:ss\.ff");
            // The invalid-frame border is set from the caller's flag here, then set again in
            // TimelineControlsUpdate from the controller's own check, which decides the final
            // state.
            playbackInvalidBorder.SetDisplay(!frameValid);
            
            TimelineControlsUpdate(frame);
        }
        
        private void TimelineControlsUpdate(int frame)
        {
            playbackInvalidBorder.SetDisplay(!controller.CurrentFrameValid(frame));

            // The tuple is destructured by position, so the order must match GetAllowedActions.
            // The second flag enables the Finish button.
            var (start, finished, trash, cutin, cutout, undo, redo) = controller.GetAllowedActions(frame);
            
            startButton.SetEnabled(start);
            finishButton.SetEnabled(finished);
            cutInButton.SetEnabled(cutin);
            cutOutButton.SetEnabled(cutout);
            trashButton.SetEnabled(trash);
            undoButton.SetEnabled(undo);
            redoButton.SetEnabled(redo);

            UpdateCutJumpArrows();
        }
        
        private void UpdateCuts()
        {
            // Preview cuts and tracked cuts are removed directly. Standing areas are not tracked
            // in a list, so they are found again by their CSS class.
            HidePreviewCuts();
            cuts.ForEach(x => x.RemoveFromHierarchy());
            cuts.Clear();
            
            timelineView.Children()
                .Where(x => x.ClassListContains("timeline-standing"))
                .ToArray()
                .ForEach(x => x.RemoveFromHierarchy());
            
            foreach (var standingArea in controller.GetStandingAreas())
            {
                var element = CreateStandingWarning(standingArea);
                timelineView.Add(element);
            }
            
            var cutoutAreas = controller.GetCutoutAreas();
            
            int cutAreasCount = cutoutAreas.Count;
            for (int i = 0; i < cutAreasCount; i++)
            {
                var (start, end, isSelected, faultedCut, faultedGps) = cutoutAreas[i];
                var leftVisible = timelineRuler.IsFrameVisible(start);
                var rightVisible = timelineRuler.IsFrameVisible(end);
                // Only cuts that overlap the visible window get elements: cuts with either end
                // visible, or spanning the whole window. Cuts fully off-screen are skipped.
                if (leftVisible || rightVisible || timelineRuler.IsAreaInsideVisible(start, end))
                {
                    var element = CreateCut(start, end, isSelected, leftVisible, rightVisible, faultedCut, faultedGps);
                    cuts.Add(element);
                    timelineView.Add(element);
                }
            }
            // The start lock is added after the cuts, then both data bars are brought to the front
            // so they draw above all timeline elements.
            CreateStartLockArea();
            precisionBarContainer.BringToFront();
            stabilityBarContainer.BringToFront();
        }

        private void UpdateInterVideoDiscontinuityWarnings()
        {
            interVideoGaps.ForEach(x => x.RemoveFromHierarchy());
            interVideoGaps.Clear();
            
            var interVideoDiscontinuities = controller.GetInterVideoDiscontinuity();
            // A null list leaves the timeline with no discontinuity markers.
            if (interVideoDiscontinuities == null) return;

            foreach (var discontinuity in interVideoDiscontinuities)
            {
                var element = CreateInterVideoDiscontinuityWarning(discontinuity);
                interVideoGaps.Add(element);
                timelineView.Add(element);
            }
        }

        private void ShowPreviewCut(int frame, bool cutIn)
        {
            HidePreviewCuts();

            var (newStart, newEnd, faultedCut) = cutIn ? controller.PreviewCutIn(frame) : controller.PreviewCutOut(frame);

            // A preview with equal start and end frames is empty, so nothing is drawn.
            if (newStart == newEnd) return;
            
            var leftVisible = timelineRuler.IsFrameVisible(newStart);
            var rightVisible = timelineRuler.IsFrameVisible(newEnd);
            
            var element = CreateCut(newStart, newEnd, faultedCut, leftVisible, rightVisible, false, false);
            element.AddToClassList("preview");
            previewCuts.Add(element);
            timelineView.Add(element);
            precisionBarContainer.BringToFront();
            stabilityBarContainer.BringToFront();
        }

        private void HidePreviewCuts()
        {
            // Each preview element is removed from the timeline view before the list is cleared.
            previewCuts.ForEach(x => timelineView.Remove(x));
            previewCuts.Clear();
        }

        private void CreateStartLockArea()
        {
            // The previous start-lock element is removed before a new one is built, so at most one
            // exists at a time.
            startLock?.RemoveFromHierarchy();
            var allowedFrame = controller.GetAllowedStartFrame();
            var leftVisible = timelineRuler.IsFrameVisible(0);
            var rightVisible = timelineRuler.IsFrameVisible(allowedFrame);
            // The lock covers frames 0 to the controller's allowed start frame. It is drawn as a
            // selected "bad" cut with its drag handles hidden and picking off, and only when some
            // of it is in the visible window.
            if (leftVisible || rightVisible || timelineRuler.IsAreaInsideVisible(0, allowedFrame))
            {
                startLock = timelineCutAsset.CloneTree();
                startLock.AddToClassList("timeline-cut");
                startLock.AddToClassList("bad");
                startLock.AddToClassList("selected");
                startLock.Q("Body").tooltip = "cuttingScreenTooltipStartLock";
                startLock.Q("LeftHandle").SetDisplay(false);
                startLock.Q("RightHandle").SetDisplay(false);
                startLock.pickingMode = PickingMode.Ignore;
                startLock.style.position = Position.Absolute;
                startLock.style.top = 0;
                startLock.style.bottom = 0;
                var left = timelineRuler.LocalPositionFromFrame(0);
                startLock.style.left = left;
                // The width is at least 1 pixel so even a zero-length area stays visible. Widths
                // under 40 pixels get the "compact" style.
                var width = Mathf.Max(1, timelineRuler.LocalPositionFromFrame(allowedFrame) - left);
                startLock.style.width = width;
                if (width < 40) startLock.AddToClassList("compact");
                startLock.SetClass("left-side-visible", leftVisible);
                startLock.SetClass("right-side-visible", rightVisible);
                timelineView.Add(startLock);
            }
        }

        /// <summary>
        /// Clones the cut template and places it with absolute left and width from the ruler's
        /// pixel positions. For example, frames at x = 120 and x = 125 give width 5, so the cut
        /// gets "compact". Widths are floored at 1 pixel.
        /// </summary>
        private VisualElement CreateCut(int start, int end, bool selected, bool leftVisible, bool rightVisible, bool faultedCut, bool faultedGps)
        {
            var element = timelineCutAsset.CloneTree();
            element.AddToClassList("timeline-cut");
            element.SetClass("selected", selected);
            // A GPS fault keeps the normal "cut" class but gets the GPS tooltip. Only a cut fault
            // without a GPS fault gets the "bad" class. Tooltips are set to localization key
            // strings as they stand.
            element.AddToClassList(faultedCut && !faultedGps ? "bad" : "cut");
            if (faultedGps)
            {
                element.Q("Body").tooltip = "cuttingScreenTooltipBadGpsCut";
            }
            else if (faultedCut)
            {
                element.Q("Body").tooltip = "cuttingScreenTooltipBadCut";
            }
            else
            {
                element.Q("Body").tooltip = "cuttingScreenTooltipCut";
            }
            element.pickingMode = PickingMode.Ignore;
            element.style.position = Position.Absolute;
            element.style.top = 0;
            element.style.bottom = 0;
            var left = timelineRuler.LocalPositionFromFrame(start);
            element.style.left = left;
            var width = Mathf.Max(1, timelineRuler.LocalPositionFromFrame(end) - left);
            element.style.width = width;
            if (width < 40) element.AddToClassList("compact");
            element.SetClass("left-side-visible", leftVisible);
            element.SetClass("right-side-visible", rightVisible);
            return element;
        }
        
        /// <summary>
        /// Builds a marker element with a child icon that carries the GPS-fault tooltip key,
        /// positioned from the ruler's pixel position for the discontinuity frame.
        /// </summary>
        private VisualElement CreateInterVideoDiscontinuityWarning(long frame)
        {
            var
                element = new VisualElement();
            
            var icon = new VisualElement();

            element.Add(icon);

            element.AddToClassList("interVideoGap");
            icon.AddToClassList("icon");
            
            icon.tooltip = "cuttingScreenTooltipBadGpsCut";
            
            element.pickingMode = PickingMode.Ignore;
            element.style.left = timelineRuler.LocalPositionFromFrame(frame) - element.style.width.value.value * .5f;
            return element;
        }
        
        private VisualElement CreateStandingWarning(VideoStandingData data)
        {
            var element = timelineCutAsset.CloneTree();
            element.AddToClassList("timeline-standing");
            element.AddToClassList("hint");
            // Standing areas that are also cutouts get "no-icon", so a cut drawn over the same
            // span is not doubled with an icon.
            element.SetClass("no-icon", data.IsCutout);
            element.Q("Body").tooltip = "cuttingScreenTooltipStanding";
            element.pickingMode = PickingMode.Ignore;
            element.style.position = Position.Absolute;
            element.style.top = 0;
            element.style.bottom = 0;
            var left = timelineRuler.LocalPositionFromFrame(data.StartFrame);
            element.style.left = left;
            var width = Mathf.Max(1, timelineRuler.LocalPositionFromFrame(data.EndFrame) - left);
            element.style.width = width;
            if (width < 40) element.AddToClassList("compact");
            return element;
        }
        
        protected override void GlobalKeyHandling()
        {
            base.GlobalKeyHandling();

            var shortcutController = Shortcuts.ShortcutController.Instance;

            // Each CheckInput call runs its action only when the matching shortcut fires this
            // frame. The precise variants of forward and backward step 1 frame, and the plain
            // variants step 10.
            shortcutController.CheckInput(Shortcuts.ShortcutActionType.VideoPlayToggle, () => PlaybackController.Instance.TogglePlay());
            
            shortcutController.CheckInput(Shortcuts.ShortcutActionType.VideoForward, 
                (bool precise) => PlaybackController.Instance.JumpFrames(precise ? JumpFrames1 : JumpFrames2));

            shortcutController.CheckInput(Shortcuts.ShortcutActionType.VideoBackward, 
                (bool precise) => PlaybackController.Instance.JumpFrames(precise ? -JumpFrames1 : -10));

            shortcutController.CheckInput(Shortcuts.ShortcutActionType.HistoryUndo, () => controller.Undo());
            
            shortcutController.CheckInput(Shortcuts.ShortcutActionType.HistoryRedo, () => controller.Redo());
            
            shortcutController.CheckInput(Shortcuts.ShortcutActionType.CutAreaJumpPrevious, 
                () => GoToPreviousCutPosition());
            
            shortcutController.CheckInput(Shortcuts.ShortcutActionType.CutAreaJumpNext, 
                () => controller.GoToNextCutPosition());

            // Delete and Backspace both trash the current cut selection through the controller,
            // without going through the shortcut table.
            if (ScreenInput.GetKeyDown(KeyCode.Delete) || ScreenInput.GetKeyDown(KeyCode.Backspace))
            {
                controller.TrashCut();
            }
        }
    }
}
