/*
 * Drives editing of lighting key points along an AR route. Once Init wires it to a scene editor
 * and a position controller, this MonoBehaviour turns pointer input into hover previews, new
 * points, drags and quick intensity edits. Three typed subcontrollers (intensity, shading,
 * direction) are configured with delegates into the scene controller and combined under AllPoints,
 * and the changes they and this class make are recorded in one History so they can be undone.
 * Input arrives as events from ARControllerInputHandler, while hover and drag work is deferred to
 * Update, which acts only when the handler flags that a manipulation update is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.KeyPoints;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Controller;
using NLog;
using SydenorLib.AR;
using SydenorLib.Logging;
using SydenorLib.Utils.Threading;
using Sydenor.UI;
using Sydenor.UI.Analytics;
using Sydenor.UI.Screens;
using SydenorLib.Utils;
using UnityEngine;
using UnityEngine.UIElements;

using MouseButton = UnityEngine.UIElements.MouseButton;
using UIElementsMouseButton = UnityEngine.UIElements.MouseButton;

using Vector2 = UnityEngine.Vector2;

namespace Sydenor.Backend.AR
{
    public class ARLightingController : MonoBehaviour
    {
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();
        
        /// <summary>
        /// Maximum ray length used both for picking key-point models and for hitting the
        /// environment under the cursor.
        /// </summary>
        private const float RaycastDistance = 100.0f;
        /// <summary>
        /// Layer mask for the picking ray in ObjectAtPosition, which must hit the colliders of
        /// key-point models.
        /// </summary>
        private const int RaycastMask = 2048;
        /// <summary>
        /// Layer mask for the environment ray in OnHover, whose hit point is projected onto the
        /// route to place a new temporary point.
        /// </summary>
        private const int RaycastEnvironmentMask = 512;

        /// <summary>
        /// Static, so the same list object outlives any single controller and is handed to
        /// AllPoints.LoadClipboard on every Init.
        /// </summary>
        private static List<(ARPositionedObject guid, float distance)> persistentClipboard =
            new List<(ARPositionedObject guid, float distance)>();

        /// <summary>
        /// Ends of the Kelvin range used by the temperature conversions below, whose piecewise
        /// mapping puts 4200 K at the relative midpoint 0.5.
        /// </summary>
        public const float TemperatureKelvinMin = 2700;
        public const float TemperatureKelvinMax = 6000;

        public ARControllerInputHandler ARInputHandler { get; private set; }
        private ARSceneControllerEditor sceneController;
        private History<ARSceneControllerEditor> history;

        public bool ShadowMode = false;
        /// <summary>
        /// Point currently under the cursor. Set it through HoverObject so the outline highlight
        /// stays in step.
        /// </summary>
        private ARPositionedObject hoverObject;
        private bool isQuickChangeDraggingOn = false;
        private IUiAnalyticsManager analytics;

        public ARPositionedObject HoverObject
        {
            get => hoverObject;
            // Besides storing the value, the setter passes it to the outline controller, so
            // assigning null also clears the highlight.
            set
            {
                hoverObject = value;
                TransformationTools.ObjectOutlineController.SetHover(hoverObject);
            }
        }

        public KeyPointSubcontroller<ARShadingModel, ARShadingData> ShadingPoints { get; private set; }
        public KeyPointSubcontroller<ARLightingModel, ARLightingData> IntensityPoints { get; private set; }
        public KeyPointSubcontroller<ARLightDirectionModel, (float height, float azimuth)> DirectionPoints { get; private set; }
        public MetaKeyPointSubcontroller AllPoints { get; private set; }
        private ARScenePositionController positioningController;

        public event Action HistoryChanged;
        public event Action PointsChanged;
        public event Action ShadowAreaChanged;
        public event Action<CursorStyle> PointerManipulation;
        public ScreenInputHandler ScreenInput { get; private set; }

        public bool IsQuickChangeDraggingOn
        {
            get => isQuickChangeDraggingOn;
            // Raises PointsChanged on every assignment, even when the value does not change, so
            // listeners can redraw while a left-button quick edit is running.
            private set
            {
                isQuickChangeDraggingOn = value;
                PointsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Evaluated at the cursor distance reported by AllPoints, so the value follows the cursor
        /// and not the target frame used by UnityTrajectoryAzimuth.
        /// </summary>
        public float NorthAzimuth => sceneController.GetCameraAzimuthAt(AllPoints.CurrentDistance());
        public float RouteCameraAzimuth => sceneController.GetCameraAzimuthAt(AllPoints.CurrentDistance());
        public float GpsTrajectoryAzimuth => sceneController.GetSmoothGpsBearingAt(AllPoints.CurrentDistance());
        public float UnityTrajectoryAzimuth => sceneController.GetUnityTrajectoryAzimuthAt(sceneController.TargetFrame);
        /// <summary>
        /// Corrects an azimuth using the scene controller's compensation at the current cursor
        /// distance.
        /// </summary>
        public float CompensateAzimuth(float azimuth) => sceneController.CompensateAzimuthAt(azimuth, AllPoints.CurrentDistance());

        /// <summary>
        /// Must run before the first Update, because Update reads ARInputHandler, which is created
        /// here. The history is built first because each subcontroller's HistoryPush closure
        /// records into it. AllPoints can only be assembled after the three typed subcontrollers
        /// exist.
        /// </summary>
        public void Init(ARSceneControllerEditor sceneController, ARScenePositionController positioningController, IUiAnalyticsManager analytics)
        {
            this.analytics = analytics;
            this.sceneController = sceneController;
            this.positioningController = positioningController;
            history = new History<ARSceneControllerEditor>(sceneController, analytics);
            
            // Re-raises the history's change event so UI can refresh undo and redo availability
            // through this controller.
            history.HistoryChanged += () => HistoryChanged?.Invoke();
            // After an undo or redo step the selection may name points that no longer exist, so it
            // is sanitized before listeners are told the points changed.
            history.OnStepAction += () =>
            {
                AllPoints.SanitizeSelection();
                PointsChanged?.Invoke();
            };
            
            // Intensity key points read their state from GetLightData at the frame for a given
            // distance. They edit intensity, shadow strength, temperature and ambient, and go
            // through the *Internal methods below so analytics are sent with each change.
            IntensityPoints = new KeyPointSubcontroller<ARLightingModel, ARLightingData>()
            {
                FrameToDistance = sceneController.GetDistance,
                DistanceToFrame = sceneController.GetFrame,
                GetPoints = () => sceneController.GetLightIntensityPoints().ToList(),
                CurrentDistance = () => sceneController.CursorDistance,
                CurrentState = (distance) => sceneController.GetLightData(sceneController.GetFrame(distance)),
                PointParams = (point) => point.CreateLightingData(),
                JumpToDistance = positioningController.SeekDistance,
                PointAdd = AddIntensityPointInternal,
                PointModify = ModifyIntensityPointInternal,
                PointCreation = (data) => new ARLightingModel
                {
                    Intensity = data.Intensity,
                    ShadowStrength = data.ShadowStrength,
                    Temperature = data.Temperature,
                    Ambient = data.Ambient,
                },
                PointModification = (data, point) =>
                {
                    // Writes the fields onto the existing model object instead of replacing it, so
                    // references held elsewhere keep seeing the same point.
                    point.Intensity = data.Intensity;
                    point.ShadowStrength = data.ShadowStrength;
                    point.Temperature = data.Temperature;
                    point.Ambient = data.Ambient;
                },
                PointRemove = RemoveIntensityPointInternal,
                HistoryAdd = point => new HistoryAddIntensityStep(point),
                HistoryRemove = point => new HistoryRemoveIntensityStep(point),
                HistoryModify = (before, after) => new HistoryModifyIntensityStep(before, after),
                HistoryPush = step => history.Record(step)
            };

            // Shading key points work like intensity points but carry the extra nullable InShadow
            // flag, which is copied on creation and modification.
            ShadingPoints = new KeyPointSubcontroller<ARShadingModel, ARShadingData>()
            {
                FrameToDistance = sceneController.GetDistance,
                DistanceToFrame = sceneController.GetFrame,
                GetPoints = () => sceneController.GetShadingPoints().ToList(),
                CurrentDistance = () => sceneController.CursorDistance,
                CurrentState = (distance) => sceneController.GetShadeData(sceneController.GetFrame(distance)),
                PointParams = (point) => point.CreateShadingData(),
                JumpToDistance = positioningController.SeekDistance,
                PointAdd = AddShadingPointInternal,
                PointModify = ModifyShadingPointInternal,
                PointCreation = (data) => new ARShadingModel
                {
                    Intensity = data.Intensity,
                    ShadowStrength = data.ShadowStrength,
                    Temperature = data.Temperature,
                    Ambient = data.Ambient,
                    InShadow = data.InShadow
                },
                PointModification = (data, point) =>
                {
                    // Same in-place copy as for intensity points, plus InShadow, so a modification
                    // can also change or clear the shadow state.
                    point.Intensity = data.Intensity;
                    point.ShadowStrength = data.ShadowStrength;
                    point.Temperature = data.Temperature;
                    point.Ambient = data.Ambient;
                    point.InShadow = data.InShadow;
                },
                PointRemove = RemoveShadingPointInternal,
                HistoryAdd = point => new HistoryAddShadowStep(point),
                HistoryRemove = point => new HistoryRemoveShadowStep(point),
                HistoryModify = (before, after) => new HistoryModifyShadowStep(before, after),
                HistoryPush = step => history.Record(step)
            };
            
            // Direction key points carry a (height, azimuth) tuple rather than a data class.
            // PointParams builds that tuple from the model, so copy and compare work on these two
            // values only.
            DirectionPoints = new KeyPointSubcontroller<ARLightDirectionModel, (float height, float azimuth)>()
            {
                FrameToDistance = sceneController.GetDistance,
                DistanceToFrame = sceneController.GetFrame,
                
                GetPoints = () => sceneController.GetLightDirectionPoints().ToList(),
                CurrentDistance = () => sceneController.CursorDistance,
                CurrentState = (distance) => sceneController.GetLightDirection(sceneController.GetFrame(distance)),
                PointParams = (point) => (point.Height, point.Azimuth),
                
                JumpToDistance = positioningController.SeekDistance,
                
                PointAdd = AddDirectionPointInternal,
                PointModify = ModifyDirectionPointInternal,
                PointCreation = (data) => new ARLightDirectionModel
                {
                    Height = data.height,
                    Azimuth = data.azimuth,
                },
                PointModification = (data, point) =>
                {
                    // Only the two angles are copied, so the frame and identity of the point stay
                    // unchanged.
                    point.Height = data.height;
                    point.Azimuth = data.azimuth;
                },
                PointRemove = RemoveDirectionPointInternal,
                HistoryAdd = point => new HistoryAddDirectionStep(point),
                HistoryRemove = point => new HistoryRemoveDirectionStep(point),
                HistoryModify = (before, after) => new HistoryModifyDirectionStep(before, after),
                HistoryPush = step => history.Record(step)
            };
            
            // Wraps the three subcontrollers so selection, jumping, clipboard and history work
            // across point types. It gets its own frame and distance delegates for operations that
            // span all types.
            AllPoints = new MetaKeyPointSubcontroller(new BaseKeyPointSubcontroller[] { IntensityPoints, DirectionPoints, ShadingPoints })
            {
                FrameCount = () => sceneController.FrameCount,
                FrameToDistance = sceneController.GetDistance,
                DistanceToFrame = sceneController.GetFrame,
                CurrentDistance = () => sceneController.CursorDistance,
                JumpToDistance = positioningController.SeekDistance,
                HistoryPush = step => history.Record(step)
            };
            // Forwards any change from the combined subcontroller to this controller's
            // PointsChanged subscribers.
            AllPoints.Changed += () => PointsChanged?.Invoke();
            AllPoints.LoadClipboard(persistentClipboard);

            // Adds a new ScreenInputHandler component to this GameObject on each Init call.
            ScreenInput = gameObject.AddComponent<ScreenInputHandler>();
            ARInputHandler = new ARControllerInputHandler();

            // Pointer events are handled right away, while hover and drag movement go through the
            // handler's flags and are processed in Update.
            ARInputHandler.OnDownAction += OnDown;
            ARInputHandler.OnDoubleClickAction += OnDoubleClick;
            ARInputHandler.OnLeaveAction += OnLeave;
            ARInputHandler.OnDragEndAction += (_, _) => OnDragEnd();

            // Lets the scene controller record shading edits it performs itself into this
            // controller's undo history.
            sceneController.PassHistoryActionReferenceToLightingScene(PushHistoryModify);
            
            // Subscribes to target-distance changes. Only OnDisable removes this subscription.
            RegisterCallbacks();
        }

        private void OnDisable()
        {
            UnregisterCallbacks();
        }

        /// <summary>
        /// Jumps the view to the point under the cursor. A double click on empty space does
        /// nothing.
        /// </summary>
        public void OnDoubleClick(Vector2 relativePos, UIElementsMouseButton button)
        {
            var point = ObjectAtPosition(relativePos);
            if (point == null)
            {
                return;
            }

            AllPoints.JumpToPoint(point);
        }
        
        /// <summary>
        /// First updates the selection: the hovered point alone, or nothing when no point is
        /// hovered. If a temporary preview point exists for the current mode, it is committed as a
        /// real point and becomes the hovered and only selected point.
        /// </summary>
        public void OnDown(Vector2 relativePos, UIElementsMouseButton button)
        {
            if (HoverObject != null)
            {
                AllPoints.SelectPoints(HoverObject.Id);
            }
            else
            {
                AllPoints.SelectPoints();
            }

            if (ShadowMode)
            {
                var tempPoint = sceneController.TempShadingPoint;
                if (tempPoint != null)
                {
                    // Commits a copy from Backup and clears the temporary slot first, so the
                    // preview and the stored point are separate objects.
                    var point = tempPoint.Backup();
                    sceneController.TempShadingPoint = null;
                    sceneController.AddShadingPoint(point);
                    analytics.SendLightningAddShadingKeyInteractionEventAsync((int)sceneController.Route.GetDistanceForFrame(point.Frame)).AsyncCall();
                    // Recorded directly rather than through ShadingPoints, so the add is pushed
                    // here alongside the analytics event.
                    history.Record(new HistoryAddShadowStep(point));
                    HoverObject = point;
                    AllPoints.SelectPoints(point.Id);
                    // Only the shadow branch raises this event, because adding a shading point can
                    // move the boundaries of shadow sections.
                    ShadowAreaChanged?.Invoke();
                }
            }
            else
            {
                var tempPoint = sceneController.TempLightingPoint;
                if (tempPoint != null)
                {
                    var point = tempPoint.Backup();
                    sceneController.TempLightingPoint = null;
                    sceneController.AddLightingPoint(point);
                    analytics.SendLightningAddMainKeyInteractionEventAsync((int)sceneController.Route.GetDistanceForFrame(point.Frame)).AsyncCall();
                    history.Record(new HistoryAddIntensityStep(point));
                    HoverObject = point;
                    AllPoints.SelectPoints(point.Id);
                }
            }

            // Each selected point's TemporaryFrame is set to its current frame, so a drag that
            // follows starts from the committed position. The point is searched for as intensity,
            // then shading, then direction, stopping at the first match.
            foreach (var guid in AllPoints.SelectedPoints)
            {
                var point = sceneController.GetLightIntensityPoint(guid);
                if (point != null)
                {
                    point.TemporaryFrame = point.Frame;
                    var handle = point.Instance;
                }
                else
                {
                    var pointSh = sceneController.GetShadingPoint(guid);
                    if (pointSh != null)
                    {
                        pointSh.TemporaryFrame = pointSh.Frame;
                        var handle = pointSh.Instance;
                    }
                    else
                    {
                        var pointDir = sceneController.GetLightDirectionPoint(guid);
                        if (pointDir != null)
                        {
                            pointDir.TemporaryFrame = pointDir.Frame;
                            var handle = pointDir.Instance;
                        }
                    }
                }
            }

            PointerManipulation?.Invoke(HoverObject != null ? CursorStyle.Link : CursorStyle.Add);
        }

        /// <summary>
        /// Processes at most one pending manipulation per frame. The flag is cleared before acting,
        /// so repeated input events between frames collapse into a single hover or drag update.
        /// </summary>
        private void Update()
        {
            if (!ARInputHandler.NeedsManipulationUpdate) return;
            ARInputHandler.NeedsManipulationUpdate = false;
            if (ARInputHandler.State == ARControllerInputHandler.ManipulationState.Hovering)
            {
                if (!ARInputHandler.CursorPosition.HasValue) return;
                OnHover(ARInputHandler.CursorPosition.Value);
            }
            else if (ARInputHandler.State == ARControllerInputHandler.ManipulationState.Dragging)
            {
                if (!ARInputHandler.CursorPosition.HasValue || !ARInputHandler.CursorDelta.HasValue || !ARInputHandler.MouseButton.HasValue) return;
                var drag = ARInputHandler.CursorDelta.Value;
                // Consumes the accumulated delta, so the next frame only sees movement that
                // happened after this one.
                ARInputHandler.CursorDelta = Vector2.zero;
                OnDrag(drag, ARInputHandler.MouseButton.Value);
            }
        }
        
        /// <summary>
        /// Scans forward from start, in the order GetShadingPoints returns, including start itself.
        /// Returns the first point whose InShadow is explicitly false, or null if none follows.
        /// Points with a null flag are skipped.
        /// </summary>
        public ARShadingModel GetEndingToTheShadingPoint(ARShadingModel start)
        {
            var array = sceneController.GetShadingPoints().ToList();
            for (int i = array.IndexOf(start); i < array.Count; i++)
            {
                if (array[i].InShadow.HasValue)
                {
                    if (!array[i].InShadow.Value)
                    {
                        return array[i]; 
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks for the first point after frame that has an InShadow value and returns it only if
        /// that value is false, meaning a shadow-ending point closes the section around frame.
        /// Example with points at frames 10 (true) and 30 (false): frame 20 returns the point at
        /// 30, frame 5 returns null because the first flagged point starts a shadow, and frame 40
        /// returns null because nothing follows.
        /// </summary>
        public ARShadingModel GetEnclosurePoint(float frame)
        {
            var array = sceneController.GetShadingPoints().ToList();

            int startIndex = array.Count;
            for (int i = 0; i < array.Count; ++i)
            {
                if (array[i].InShadow.HasValue && array[i].Frame > frame)
                {
                    startIndex = i;
                    break;
                }
            }

            // startIndex already points at a flagged entry, so this loop decides on its first
            // iteration. When no flagged point lies after frame, startIndex equals Count and the
            // loop is skipped.
            for (int i = startIndex; i < array.Count; i++)
            {
                if (array[i].InShadow.HasValue)
                {
                    if (!array[i].InShadow.Value)
                    {
                        return array[i];
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// An existing point under the cursor takes priority and clears both previews. Otherwise
        /// the environment under the cursor is projected onto the route and either snaps to a
        /// nearby existing point or becomes a temporary preview point of the current mode's type,
        /// which OnDown can commit.
        /// </summary>
        public void OnHover(Vector2 relativePos)
        {
            var objHover = ObjectAtPosition(relativePos);
            PointerManipulation?.Invoke(objHover != null ? CursorStyle.Link : CursorStyle.Add);
            if (objHover != null)
            {
                HoverObject = objHover;
                sceneController.TempLightingPoint = null;
                sceneController.TempShadingPoint = null;
            }
            else
            {
                if (ShadowMode)
                {
                    var ray = sceneController.ARCamera.ViewportPointToRay((Vector3)relativePos);
                    // The ray origin is lowered by 0.25 units before casting against the
                    // environment layer. The picking ray in ObjectAtPosition is not shifted.
                    ray.origin -= new Vector3(0, 0.25f, 0);
                    if (!Physics.Raycast(ray, out var info, RaycastDistance, RaycastEnvironmentMask))
                    {
                        sceneController.TempShadingPoint = null;
                        HoverObject = null;
                        return;
                    }
                    var (framePos, perDist, azDist) = sceneController.GetRoutePosition(info.point);

                    // Rejects positions more than 0.6 units to either side of the route, so a
                    // preview appears only close to the path.
                    if (Mathf.Abs(perDist) > 0.6f)
                    {
                        sceneController.TempShadingPoint = null;
                        HoverObject = null;
                        return;
                    }

                    // Rejects positions more than 50 distance units ahead of the target distance.
                    // Positions behind the target have no limit here.
                    if (sceneController.GetDistance(framePos) - sceneController.TargetDistance > 50.0f)
                    {
                        sceneController.TempShadingPoint = null;
                        HoverObject = null;
                        return;
                    }

                    var array = sceneController.GetShadingPoints().ToList();
                    // Snaps to an existing shading point less than 1.0 distance unit away, so
                    // hovering near a point targets it instead of creating a duplicate. MinBy
                    // returns null on an empty list, which the next line checks.
                    var target = array.MinBy(x => Mathf.Abs(sceneController.GetDistance(x.Frame) - sceneController.GetDistance(framePos)));
                    if ((target != null) && (Mathf.Abs(sceneController.GetDistance(target.Frame) - sceneController.GetDistance(framePos)) < 1.0f))
                    {
                        sceneController.TempShadingPoint = null;
                        HoverObject = target;
                        PointerManipulation?.Invoke(CursorStyle.Link);
                        return;
                    }

                    HoverObject = null;

                    var data = sceneController.GetShadeData(framePos);
                    // The preview's flag is chosen from the shade state at that frame. When the
                    // state is unset, a new point starts a shadow (true). When it is set, the new
                    // point flips it, except inside a shadow that a later point already closes,
                    // where it gets null, a flag that the enclosure searches skip.
                    bool? inShadow;
                    if (data.InShadow.HasValue)
                    {
                        var enclosurePoint = GetEnclosurePoint(framePos);
                        if (data.InShadow.Value && enclosurePoint != null)
                        {
                            inShadow = null;
                        }
                        else
                        {
                            inShadow = !data.InShadow.Value;
                        }
                    }
                    else
                    {
                        inShadow = true;
                    }
                    sceneController.TempShadingPoint = new ARShadingModel()
                    {
                        Frame = framePos,
                        Intensity = data.Intensity,
                        ShadowStrength = data.ShadowStrength,
                        Temperature = data.Temperature,
                        Ambient = data.Ambient,
                        InShadow = inShadow,
                    };
                }
                else
                {
                    var ray = sceneController.ARCamera.ViewportPointToRay((Vector3)relativePos);
                    ray.origin -= new Vector3(0, 0.25f, 0);
                    if (!Physics.Raycast(ray, out var info, RaycastDistance, RaycastEnvironmentMask))
                    {
                        sceneController.TempLightingPoint = null;
                        HoverObject = null;
                        return;
                    }
                    var (framePos, perDist, azDist) = sceneController.GetRoutePosition(info.point);

                    if (Mathf.Abs(perDist) > 0.6f)
                    {
                        sceneController.TempLightingPoint = null;
                        HoverObject = null;
                        return;
                    }

                    if (sceneController.GetDistance(framePos) - sceneController.TargetDistance > 50.0f)
                    {
                        sceneController.TempLightingPoint = null;
                        HoverObject = null;
                        return;
                    }

                    var array = sceneController.GetLightIntensityPoints().ToList();
                    // Same 1.0-unit snap as for shading points, over intensity points only.
                    var target = array.MinBy(x => Mathf.Abs(sceneController.GetDistance(x.Frame) - sceneController.GetDistance(framePos)));
                    if ((target != null) && (Mathf.Abs(sceneController.GetDistance(target.Frame) - sceneController.GetDistance(framePos)) < 1.0f))
                    {
                        sceneController.TempLightingPoint = null;
                        HoverObject = target;
                        PointerManipulation?.Invoke(CursorStyle.Link);
                        return;
                    }
                    HoverObject = null;

                    // The preview copies the interpolated lighting at that frame, so committing it
                    // keeps the look of the route unchanged until the point is edited.
                    var data = sceneController.GetLightData(framePos);
                    sceneController.TempLightingPoint = new ARLightingModel()
                    {
                        Frame = framePos,
                        Intensity = data.Intensity,
                        ShadowStrength = data.ShadowStrength,
                        Temperature = data.Temperature,
                        Ambient = data.Ambient,
                    };
                }
                
                // Reached only after a preview point was created. Every earlier exit path has
                // already set the cursor style.
                PointerManipulation?.Invoke(CursorStyle.Add);
            }
        }
        
        /// <summary>
        /// Called by the scene controller through the reference passed in Init. It builds the
        /// shading modify step with the subcontroller's factory and records it through AllPoints.
        /// </summary>
        public void PushHistoryModify(ARShadingModel modelOld, ARShadingModel modelNew)
        {
            var step = ShadingPoints.HistoryModify(modelOld, modelNew);
            AllPoints.AddPointToHistory(step);
        }

        /// <summary>
        /// Clears both previews when the pointer leaves, so no stale temporary point remains to be
        /// committed by a later press.
        /// </summary>
        public void OnLeave()
        {
            sceneController.TempLightingPoint = null;
            sceneController.TempShadingPoint = null;
        }

        /// <summary>
        /// Right drag rescales the selected points' distances around the current distance. Left
        /// drag on a hovered intensity point adjusts its intensity and shadow strength.
        /// </summary>
        public void OnDrag(Vector2 relativeDelta, UIElementsMouseButton button)
        {
            if (ARInputHandler.MouseButton == UIElementsMouseButton.RightMouse)
            {
                if (AllPoints.SelectedPoints.Count == 0) return;

                // Refreshes temporary points before any of them are moved.
                AllPoints.RefreshTempPoints();
                
                var scale = relativeDelta.y * 5f;
                // Vertical movement becomes a positive multiplicative factor that is symmetric for
                // up and down. A delta y of 0.1 gives scale 0.5 and factor 1.5, while -0.1 gives
                // 1/1.5, about 0.667. A point 20 units ahead of the current distance then moves to
                // 30 or about 13.3 units ahead.
                var rescaled = scale >= 0.0f ? (1.0f + scale) : 1.0f / (1.0f - scale);

                var distance = sceneController.CurrentDistance;
                foreach (var guid in AllPoints.SelectedPoints)
                {
                    var point = sceneController.GetLightIntensityPoint(guid);
                    if (point != null)
                    {
                        // The offset is taken from GetCorrectFrame, and only TemporaryFrame is
                        // written, so the committed frame stays unchanged until OnDragEnd confirms
                        // it.
                        var originalDistanceOffset = sceneController.GetDistance(point.GetCorrectFrame()) - distance;
                        point.TemporaryFrame = sceneController.GetFrame(distance + originalDistanceOffset * rescaled);
                        point.NeedsUpdateTransform = true;
                        AllPoints.OnPointDragSetPreview(point.TemporaryFrame);
                    }
                    else
                    {
                        var dirPoint = sceneController.GetLightDirectionPoint(guid);
                        if (dirPoint != null)
                        {
                            var originalDistanceOffset = sceneController.GetDistance(dirPoint.GetCorrectFrame()) - distance;
                            dirPoint.TemporaryFrame = sceneController.GetFrame(distance + originalDistanceOffset * rescaled);
                            dirPoint.NeedsUpdateTransform = true;
                            AllPoints.OnPointDragSetPreview(dirPoint.TemporaryFrame);
                        }
                        else
                        {
                            var point2 = sceneController.GetShadingPoint(guid);
                            if (point2 != null)
                            {
                                var originalDistanceOffset = sceneController.GetDistance(point2.GetCorrectFrame()) - distance;
                                point2.TemporaryFrame = sceneController.GetFrame(distance + originalDistanceOffset * rescaled);
                                point2.NeedsUpdateTransform = true;
                                AllPoints.OnPointDragSetPreview(point2.TemporaryFrame);
                            }
                        }
                    }
                }
            }
            else if (ARInputHandler.MouseButton == UIElementsMouseButton.LeftMouse)
            {
                // A left drag without a hovered point does nothing.
                if (HoverObject == null) return;
                
                IsQuickChangeDraggingOn = true;
                
                if (HoverObject is ARLightingModel point)
                {
                    var backup = point.Backup();
                    // Horizontal movement drives both values. A delta x of 0.05 gives a shift of
                    // 0.2, raising intensity by 0.3 (clamped to 0 to 1.5) and shadow strength by
                    // 0.2 (clamped to 0 to 1).
                    var intensityShift = relativeDelta.x * 4.0f;
                    point.Intensity = Mathf.Clamp(point.Intensity + intensityShift * 1.5f, 0.0f, 1.5f);
                    point.ShadowStrength = Mathf.Clamp(point.ShadowStrength + intensityShift, 0.0f, 1.0f);
                    
                    // A step is recorded on every drag update. OnDragEnd later calls SealLastStep
                    // on the history.
                    history.Record(new HistoryModifyIntensityStep(backup, point));
                    if (HoverObject?.GetType() == typeof(ARLightingModel))
                    {
                        analytics.SendLightningEditMainKeyInteractionEventAsync((int)sceneController.Route.GetDistanceForFrame(point.Frame)).AsyncCall();
                    }
                    else if (HoverObject?.GetType() == typeof(ARShadingModel))
                    {
                        analytics.SendLightningEditShadingKeyInteractionEventAsync((int)sceneController.Route.GetDistanceForFrame(point.Frame)).AsyncCall();
                    }
                }
            }
        }

        /// <summary>
        /// Confirms each selected point's temporary frame through AllPoints and clears it, so the
        /// preview frame no longer overrides the stored one. All resulting steps go into one
        /// composite step, so a single undo reverts a multi-point move. The selection is cleared
        /// afterwards.
        /// </summary>
        public void OnDragEnd()
        {
            IsQuickChangeDraggingOn = false;
            var steps = new List<HistoryStep<ARSceneControllerEditor>>();
            foreach (var guid in AllPoints.SelectedPoints)
            {
                var point = sceneController.GetLightIntensityPoint(guid);
                if (point != null)
                {
                    steps.AddRange(AllPoints.ConfirmTemporaryChange(point));
                    point.TemporaryFrame = null;
                }
                else
                {
                    var pointSh = sceneController.GetShadingPoint(guid);
                    if (pointSh != null)
                    {
                        steps.AddRange(AllPoints.ConfirmTemporaryChange(pointSh));
                        pointSh.TemporaryFrame = null;
                    }
                    else
                    {
                        var pointDir = sceneController.GetLightDirectionPoint(guid);
                        if (pointDir != null)
                        {
                            steps.AddRange(AllPoints.ConfirmTemporaryChange(pointDir));
                            pointDir.TemporaryFrame = null;
                        }
                    }
                }
            }

            // A drag that changed nothing records no composite step, but the last step is still
            // sealed.
            if (steps.Count > 0)
            {
                history.Record(new HistoryCompositeStep(steps));
            }
            
            history.SealLastStep();
            AllPoints.SelectPoints();
        }

        /// <summary>
        /// Casts through the viewport position against the key-point layer. The hit collider's
        /// ARModelScript, searched up its parents, supplies the ObjectId matched against every
        /// point known to AllPoints. Returns null for no hit, no script, or an id not found.
        /// </summary>
        private ARPositionedObject ObjectAtPosition(Vector2 relativePos)
        {
            var ray = sceneController.ARCamera.ViewportPointToRay((Vector3)relativePos);
            if (Physics.Raycast(ray, out var info, RaycastDistance, RaycastMask))
            {
                var instance = info.collider.gameObject.GetComponentInParent<ARModelScript>();
                if (instance == null)
                {
                    return null;
                }

                return AllPoints.AllObjects().FirstOrDefault(x => x.Id == instance.ObjectId);
            }

            return null;
        }

        /// <summary>
        /// Piecewise linear mapping with 0.5 at 4200 K. For example, 0.25 gives 3450 K and 0.75
        /// gives 5100 K. Mathf.Lerp clamps its factor, so inputs below 0 or above 1 give 2700 K or
        /// 6000 K.
        /// </summary>
        public static float TemperatureRelativeToKelvin(float relative)
        {
            if (relative >= 0.5f)
            {
                return Mathf.Lerp(4200.0f, ARLightingController.TemperatureKelvinMax, relative * 2.0f - 1.0f);
            }

            return Mathf.Lerp(ARLightingController.TemperatureKelvinMin, 4200.0f, relative * 2.0f);
        }

        /// <summary>
        /// Inverse of TemperatureRelativeToKelvin: 5100 K gives 0.5 within the upper half, mapped
        /// to 0.75. Mathf.InverseLerp clamps, so values outside the Kelvin range return 0 or 1.
        /// </summary>
        public static float TemperatureKelvinToRelative(float kelvin)
        {
            if (kelvin >= 4200.0f)
            {
                return Mathf.InverseLerp(4200.0f, ARLightingController.TemperatureKelvinMax, kelvin) * 0.5f + 0.5f;
            }

            return Mathf.InverseLerp(ARLightingController.TemperatureKelvinMin, 4200.0f, kelvin) * 0.5f;
        }

        public bool CanUndo() => history.CanUndo;
        public bool CanRedo() => history.CanRedo;
        
        public void Undo() => history.Undo();
        public void Redo() => history.Redo();

        /// <summary>
        /// Used by IntensityPoints as PointAdd. It stores the point in the scene and reports the
        /// route distance, truncated to an int (123.9 becomes 123), to analytics.
        /// </summary>
        private void AddIntensityPointInternal(ARLightingModel point)
        {
            sceneController.AddLightingPoint(point);
            analytics.SendLightningAddMainKeyInteractionEventAsync(
                (int)sceneController.Route.GetDistanceForFrame(point.Frame)).AsyncCall();
        }

        /// <summary>
        /// Removal is by id through the generic RemoveObject, and the same call serves all three
        /// point types.
        /// </summary>
        private void RemoveIntensityPointInternal(ARLightingModel point)
        {
            sceneController.RemoveObject(point.Id);
            analytics.SendLightningDeleteMainKeyInteractionEventAsync(
                (int)sceneController.Route.GetDistanceForFrame(point.Frame)).AsyncCall();
        }

        /// <summary>
        /// Applies the new state to the point with this guid. pointBefore is not used here, because
        /// the history step is built separately from HistoryModify.
        /// </summary>
        private void ModifyIntensityPointInternal(Guid guid, ARLightingModel pointNow, ARLightingModel pointBefore)
        {
            sceneController.ModifyLightIntensityPoint(guid, pointNow);
            analytics.SendLightningEditMainKeyInteractionEventAsync(
                (int)sceneController.Route.GetDistanceForFrame(pointNow.Frame)).AsyncCall();
        }

        /// <summary>
        /// Shading counterpart of AddIntensityPointInternal, reporting a shading-key analytics
        /// event.
        /// </summary>
        private void AddShadingPointInternal(ARShadingModel point)
        {
            sceneController.AddShadingPoint(point);
            analytics.SendLightningAddShadingKeyInteractionEventAsync((int)sceneController.Route.GetDistanceForFrame(point.Frame))
                .AsyncCall();
        }

        private void RemoveShadingPointInternal(ARShadingModel point)
        {
            sceneController.RemoveObject(point.Id);
            analytics.SendLightningDeleteShadingKeyInteractionEventAsync((int)
                sceneController.Route.GetDistanceForFrame(point.Frame)).AsyncCall();
        }

        private void ModifyShadingPointInternal(Guid guid, ARShadingModel pointNow, ARShadingModel pointBefore)
        {
            sceneController.ModifyShadingPoint(guid, pointNow);
            analytics.SendLightningEditShadingKeyInteractionEventAsync((int)
                    sceneController.Route.GetDistanceForFrame(pointNow.Frame))
                .AsyncCall();
        }
        
        /// <summary>
        /// Direction counterpart of the add methods, called by DirectionPoints through PointAdd.
        /// </summary>
        private void AddDirectionPointInternal(ARLightDirectionModel point)
        {
            sceneController.AddLightDirectionPoint(point);
            analytics.SendLightningAddDirectionKeyInteractionEventAsync((int)sceneController.Route.GetDistanceForFrame(point.Frame))
                .AsyncCall();
        }

        private void RemoveDirectionPointInternal(ARLightDirectionModel point)
        {
            sceneController.RemoveObject(point.Id);
            analytics.SendLightningDeleteDirectionKeyInteractionEventAsync((int)
                sceneController.Route.GetDistanceForFrame(point.Frame)).AsyncCall();
        }

        /// <summary>
        /// Analytics report the distance of the new frame, so moving a point reports where it ended
        /// up.
        /// </summary>
        private void ModifyDirectionPointInternal(Guid guid, ARLightDirectionModel pointNew, ARLightDirectionModel pointBefore)
        {
            sceneController.ModifyLightDirectionPoint(guid, pointNew);
            analytics.SendLightningEditDirectionKeyInteractionEventAsync((int)
                    sceneController.Route.GetDistanceForFrame(pointNew.Frame))
                .AsyncCall();
        }

        private void RegisterCallbacks()
        {
            positioningController.TargetDistanceChanged += OnTargetDistanceChanged;
        }

        private void UnregisterCallbacks()
        {
            positioningController.TargetDistanceChanged -= OnTargetDistanceChanged;
        }

        /// <summary>
        /// A target-distance change flags a manipulation update, so Update re-runs hover detection
        /// under the unchanged cursor as the view moves.
        /// </summary>
        private void OnTargetDistanceChanged(float f, bool b)
        {
            ARInputHandler.NeedsManipulationUpdate = true;
        }
    }
}
