/*
 * Turns keyboard shortcuts into move, distance, rotate and scale edits on the selected AR models.
 * Every frame Update asks ShortcutController to check each shortcut. Fixed shortcuts go through
 * Single with a set transform kind. The six directional shortcuts go through Multipurpose, whose
 * meaning depends on the controller's ActiveTool. Both paths end in UpdatePosition, which scales a
 * unit direction by the precision factor and the per-tool step and applies it to each selected
 * model. It then records all those changes as one composite history step, reports analytics for
 * the effective tool and raises Change. The analytics manager is fetched in Start, which Unity
 * runs before the first Update.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Sydenor.Backend.AR;
using UnityEngine;
using static Sydenor.Backend.AR.ARModelsController;
using Object = UnityEngine.Object;

namespace Sydenor.UI.Shortcuts
{
    public class ARModelsControls : MonoBehaviour
    {
        /// <summary>
        /// Distance per unit of direction for both Move and Distance edits; with the defaults a
        /// normal step moves 0.1 and a precise one 0.1 × 0.1 = 0.01.
        /// </summary>
        [SerializeField] private float moveStep = 0.1f;
        /// <summary>
        /// Degrees per rotate step; a precise step is 10 × 0.1 = 1 degree with the defaults.
        /// </summary>
        [SerializeField] private float rotateStep = 10;
        /// <summary>
        /// Added to every scale axis per step, not multiplied: a scale of 1 becomes 1.1 or 0.9, or
        /// 1.01 and 0.99 when precise.
        /// </summary>
        [SerializeField] private float scaleStep = 0.1f;
        /// <summary>
        /// Factor applied to the unit direction, before the per-tool step, whenever CheckInput
        /// passes precise as true.
        /// </summary>
        [SerializeField] private float precisionMultiplier = 0.1f;

        /// <summary>
        /// Unit vector for each transform kind; the two reset kinds have no entry, which is why
        /// Single looks up None for them instead.
        /// </summary>
        private readonly Dictionary<TransformTypes, Vector3> directions;
        private ARModelsController modelsController;
        private Sydenor.UI.Analytics.IUiAnalyticsManager analytics;
        /// <summary>
        /// Raised once per edit that changed at least one model, with the effective tool, so a
        /// forward or backward move reports Distance rather than Move.
        /// </summary>
        [CanBeNull] public event Action<Tool> Change;
        /// <summary>
        /// Finds the first ARModelsController in the scene on first use and caches it; Unity's
        /// object bool check also starts a new search if the cached controller was destroyed.
        /// </summary>
        private ARModelsController ModelsController => modelsController ? modelsController : (modelsController = Object.FindFirstObjectByType<ARModelsController>());

        private enum TransformTypes
        {
            None,
            MoveLeft,
            MoveRight,
            MoveForward,
            MoveBackward,
            MoveUp,
            MoveDown,
            RotateX_Cw, // Clockwise
            RotateX_Ccw, // Counter Clockwise 
            RotateY_Cw,
            RotateY_Ccw,
            RotateZ_Cw,
            RotateZ_Ccw,
            RotationReset,
            ScaleUniformPlus,
            ScaleUniformMinus,
            ScaleReset,
        }

        /// <summary>
        /// Builds the direction table at construction so it is ready before any Update runs.
        /// </summary>
        public ARModelsControls()
        {
            directions = new Dictionary<TransformTypes, Vector3>
            {
                { TransformTypes.None, new Vector3(0, 0, 0) },

                { TransformTypes.MoveLeft, new Vector3(-1, 0, 0) },
                { TransformTypes.MoveRight, new Vector3(1, 0, 0) },
                { TransformTypes.MoveForward, new Vector3(0, 0, 1) },
                { TransformTypes.MoveBackward, new Vector3(0, 0, -1) },
                { TransformTypes.MoveUp, new Vector3(0, 1, 0) },
                { TransformTypes.MoveDown, new Vector3(0, -1, 0) },

                { TransformTypes.RotateX_Cw, new Vector3(1, 0, 0) },
                { TransformTypes.RotateX_Ccw, new Vector3(-1, 0, 0) },
                { TransformTypes.RotateY_Cw, new Vector3(0, 1, 0) },
                { TransformTypes.RotateY_Ccw, new Vector3(0, -1, 0) },
                { TransformTypes.RotateZ_Cw, new Vector3(0, 0, 1) },
                { TransformTypes.RotateZ_Ccw, new Vector3(0, 0, -1) },

                { TransformTypes.ScaleUniformPlus, new Vector3(1, 1, 1) },
                { TransformTypes.ScaleUniformMinus, new Vector3(-1, -1, -1) },
            };
        }

        void Start()
        {
            analytics = Caliburn.Micro.IoC.Get<Sydenor.UI.Analytics.IUiAnalyticsManager>();
        }

        /// <summary>
        /// Checks every shortcut each frame; if several fire in the same frame, each one produces
        /// its own history entry and analytics event.
        /// </summary>
        private void Update()
        {
            Multipurpose(ShortcutActionType.ModelLeft);
            Multipurpose(ShortcutActionType.ModelRight);
            Multipurpose(ShortcutActionType.ModelForward);
            Multipurpose(ShortcutActionType.ModelBackward);
            Multipurpose(ShortcutActionType.ModelUp);
            Multipurpose(ShortcutActionType.ModelDown);

            // Move
            Single(ShortcutActionType.ModelMoveLeft, TransformTypes.MoveLeft);
            Single(ShortcutActionType.ModelMoveRight, TransformTypes.MoveRight);
            Single(ShortcutActionType.ModelMoveForward, TransformTypes.MoveForward);
            Single(ShortcutActionType.ModelMoveBackward, TransformTypes.MoveBackward);
            Single(ShortcutActionType.ModelMoveUp, TransformTypes.MoveUp);
            Single(ShortcutActionType.ModelMoveDown, TransformTypes.MoveDown);

            // Rotate
            Single(ShortcutActionType.ModelRotateX_Cw, TransformTypes.RotateX_Cw);
            Single(ShortcutActionType.ModelRotateX_Ccw, TransformTypes.RotateX_Ccw);
            Single(ShortcutActionType.ModelRotateY_Cw, TransformTypes.RotateY_Cw);
            Single(ShortcutActionType.ModelRotateY_Ccw, TransformTypes.RotateY_Ccw);
            Single(ShortcutActionType.ModelRotateZ_Cw, TransformTypes.RotateZ_Cw);
            Single(ShortcutActionType.ModelRotateZ_Ccw, TransformTypes.RotateZ_Ccw);
            Single(ShortcutActionType.ModelRotateReset, TransformTypes.RotationReset);

            // Scale
            Single(ShortcutActionType.ModelScaleUniformPlus, TransformTypes.ScaleUniformPlus);
            Single(ShortcutActionType.ModelScaleUniformMinus, TransformTypes.ScaleUniformMinus);
            Single(ShortcutActionType.ModelScaleReset, TransformTypes.ScaleReset);
        }

        /// <summary>
        /// Handles shortcuts bound to one fixed transform. The tool comes from
        /// MovementTypesMapping; for the two resets the direction is zero and reset is true, so
        /// UpdatePosition restores the stored rotation or scale instead of stepping.
        /// </summary>
        private void Single(ShortcutActionType actionType, TransformTypes movementType)
        {
            ShortcutController.Instance.CheckInput(actionType, precise =>
            {
                bool reset = actionType == ShortcutActionType.ModelRotateReset || actionType == ShortcutActionType.ModelScaleReset;
                UpdatePosition(MovementTypesMapping(movementType), reset ? directions[TransformTypes.None] : directions[movementType], precise, reset);
            });
        }

        /// <summary>
        /// Handles the six directional shortcuts whose effect depends on the active tool. For
        /// Rotate, left and right turn about Y, forward and backward about X, and up and down about
        /// Z; for Scale only left and right act; any other tool yields a zero direction.
        /// </summary>
        private void Multipurpose(ShortcutActionType actionType)
        {
            ShortcutController.Instance.CheckInput(actionType, precise =>
            {
                Tool tool = ModelsController.ActiveTool;
                Vector3 direction = tool switch
                {
                    Tool.Move => actionType switch
                    {
                        ShortcutActionType.ModelLeft => directions[TransformTypes.MoveLeft],
                        ShortcutActionType.ModelRight => directions[TransformTypes.MoveRight],
                        ShortcutActionType.ModelForward => directions[TransformTypes.MoveForward],
                        ShortcutActionType.ModelBackward => directions[TransformTypes.MoveBackward],
                        ShortcutActionType.ModelUp => directions[TransformTypes.MoveUp],
                        ShortcutActionType.ModelDown => directions[TransformTypes.MoveDown],
                        _ => directions[TransformTypes.None]
                    },
                    Tool.Rotate => actionType switch
                    {
                        ShortcutActionType.ModelLeft => directions[TransformTypes.RotateY_Ccw],
                        ShortcutActionType.ModelRight => directions[TransformTypes.RotateY_Cw],
                        ShortcutActionType.ModelForward => directions[TransformTypes.RotateX_Cw],
                        ShortcutActionType.ModelBackward => directions[TransformTypes.RotateX_Ccw],
                        ShortcutActionType.ModelUp => directions[TransformTypes.RotateZ_Cw],
                        ShortcutActionType.ModelDown => directions[TransformTypes.RotateZ_Ccw],
                        _ => directions[TransformTypes.None]
                    },
                    Tool.Scale => actionType switch
                    {
                        ShortcutActionType.ModelLeft => directions[TransformTypes.ScaleUniformMinus],
                        ShortcutActionType.ModelRight => directions[TransformTypes.ScaleUniformPlus],
                        _ => directions[TransformTypes.None]
                    },
                    _ => default
                };
                // Forward and backward under Move are rerouted to Distance, so they change the
                // model's frame through the scene controller instead of adding to PositionOffset
                // along Z.
                if (ModelsController.ActiveTool == Tool.Move)
                {
                    if (actionType == ShortcutActionType.ModelForward || actionType == ShortcutActionType.ModelBackward)
                    {
                        tool = Tool.Distance;
                    }
                }

                UpdatePosition(tool, direction, precise);
            });
        }

        /// <summary>
        /// Applies one step to each selected model. The step is direction × precision factor (if
        /// precise) × per-tool step size; for example, a precise ModelRight under Move gives
        /// (1,0,0) × 0.1 × 0.1 = (0.01,0,0), which is added to PositionOffset.
        /// </summary>
        private void UpdatePosition(Tool tool, Vector3 step, bool precise, bool reset = false)
        {
            if (precise)
            {
                step *= precisionMultiplier;
            }

            var steps = new List<HistoryStep<ARModelsController>>();

            foreach (var model in ModelsController.SelectedModels)
            {
                // Snapshot taken before any change, so the history step can hold both the before
                // and after states.
                var backup = model.Backup();

                switch (tool)
                {
                    case Tool.Move:
                        model.PositionOffset += step * moveStep;
                        break;
                    case Tool.Distance:
                        // map hoisting distance => move forward / backward
                        model.Frame = modelsController.SceneController.GetFrame(model.Frame, step.z * moveStep);
                        break;
                    case Tool.Rotate:
                        if (reset)
                        {
                            // Reset discards the accumulated offset and sets it back to the
                            // rotation stored in the model's data.
                            model.RotationOffset = Quaternion.Euler(model.Data.Rotation.ToUnityVector());
                        }
                        else
                        {
                            // Composed on the right, so the turn is about the model's already
                            // rotated axes; ModelLeft with the defaults multiplies by Euler(0,
                            // -10, 0).
                            model.RotationOffset *= Quaternion.Euler(step * rotateStep);
                        }

                        break;
                    case Tool.Scale:
                        if (reset)
                        {
                            model.Scale = model.Data.Scale.ToUnityVector();
                        }
                        else
                        {
                            model.Scale += step * scaleStep;
                        }

                        break;
                }
                
                // Each model's transform is pushed right after its edit, before the next model is
                // handled.
                ModelsController.SceneController.ModelsController.UpdateTransform(model);
                HistoryModifyStep step1 = new(backup, model);

                steps.Add(step1);
            }

            // With no selected models nothing is recorded, reported or raised.
            if (steps.Count > 0)
            {
                // All models edited by one shortcut press go into a single composite step, so one
                // undo reverts them together.
                ModelsController.History.Record(new ARModelsController.HistoryCompositeStep(steps));
                switch (tool)
                {
                    case Tool.Move:
                        analytics.SendModelMoveInteractionEventAsync(steps.Count);
                        break;
                    case Tool.Distance:
                        analytics.SendModelDistanceInteractionEventAsync(steps.Count);
                        break;
                    case Tool.Rotate:
                        analytics.SendModelRotateInteractionEventAsync(steps.Count);
                        break;
                    case Tool.Scale:
                        analytics.SendModelScaleInteractionEventAsync(steps.Count);
                        break;
                    case Tool.Replace:
                        analytics.SendModelReplaceInteractionEventAsync(steps.Count);
                        break;
                    case Tool.Select:
                        analytics.SendModelSelectionChangedInteractionEventAsync(steps.Count);
                        break;
                    default:
                        // Any tool value not listed above throws.
                        throw new ArgumentOutOfRangeException(nameof(tool), tool, null);
                }
                
                Change?.Invoke(tool);
            }
        }

        /// <summary>
        /// Maps fixed transform kinds to the tool UpdatePosition uses; forward and backward become
        /// Distance as in Multipurpose, and None falls to Move, where its zero direction changes
        /// nothing.
        /// </summary>
        private static Tool MovementTypesMapping(TransformTypes type) => type switch
        {
            TransformTypes.MoveForward or TransformTypes.MoveBackward => Tool.Distance,
            TransformTypes.MoveLeft or TransformTypes.MoveRight or TransformTypes.MoveUp or TransformTypes.MoveDown => Tool.Move,
            TransformTypes.RotateX_Cw or TransformTypes.RotateX_Ccw or TransformTypes.RotateY_Cw or TransformTypes.RotateY_Ccw or TransformTypes.RotateZ_Cw or TransformTypes.RotateZ_Ccw or TransformTypes.RotationReset => Tool.Rotate,
            TransformTypes.ScaleUniformPlus or TransformTypes.ScaleUniformMinus or TransformTypes.ScaleReset => Tool.Scale,
            _ => Tool.Move
        };
    }
}
