/*
 * Keeps one hovered object and a set of selected objects in static state, and paints outlines by
 * setting a colour in each renderer's material property block. Every change to hover or selection
 * refreshes both the objects it leaves and the ones it reaches, so stale outlines are cleared.
 * Refresh derives an object's colour from the current state, and hovering the whole object takes
 * precedence over selection. Nothing is locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Object;
using UnityEngine;

namespace Sydenor.TransformationTools
{
    /// <summary>
    /// Outlines the hovered object (or one part of it) and the selected objects of the AR scene by the outline colour of their materials.
    /// </summary>
    public static class ObjectOutlineController
    {
        public const string OutlineColorProperty = "_OutlineColor";

        public static readonly Color HoverColor = new Color(1f, 0.8f, 0.2f);
        public static readonly Color SelectionColor = new Color(0.2f, 0.6f, 1f);

        /// <summary>
        /// Keyed by Id, so an object passed twice is selected once and identity is by Id rather
        /// than by reference.
        /// </summary>
        private static readonly Dictionary<Guid, ARObject> Selection = new Dictionary<Guid, ARObject>();
        private static ARObject hover;
        private static GameObject hoverPart;

        public static ARSceneControllerEditor SceneController { get; set; }

        public static ARObject Hover => hover;
        public static IReadOnlyCollection<ARObject> Selected => Selection.Values;

        /// <summary>
        /// Hovers the object, or only its part (a handle) when one is given.
        /// </summary>
        public static void SetHover(ARObject obj, GameObject part = null)
        {
            var previous = hover;
            hover = obj;
            hoverPart = part;
            // The previous object is refreshed after hover has changed, so it loses the hover
            // colour; refreshing the same object twice is harmless.
            Refresh(previous);
            Refresh(obj);
        }

        public static void SetSelection(params ARObject[] objects) => SetSelection((IEnumerable<ARObject>)objects);

        public static void SetSelection(IEnumerable<ARObject> objects)
        {
            // Copied before Clear so that objects which lost selection can be repainted without
            // the selection colour.
            var previous = Selection.Values.ToList();
            Selection.Clear();
            foreach (var obj in objects.Where(x => x != null))
            {
                Selection[obj.Id] = obj;
            }

            previous.ForEach(Refresh);
            Selection.Values.ToList().ForEach(Refresh);
        }

        public static void ClearSelection() => SetSelection();

        public static bool IsSelected(ARObject obj) => obj != null && Selection.ContainsKey(obj.Id);

        /// <summary>
        /// Applies the current outline to a freshly instantiated object.
        /// </summary>
        public static void UpdateModel(ARObject model) => Refresh(model);

        public static void Clear()
        {
            var previous = Selection.Values.ToList();
            // hover may be null here; Refresh skips null entries.
            previous.Add(hover);
            Selection.Clear();
            hover = null;
            hoverPart = null;
            previous.ForEach(Refresh);
        }

        private static void Refresh(ARObject obj)
        {
            if (obj?.Instance == null)
            {
                return;
            }

            // Color.clear is the outline of an object that is neither hovered nor selected.
            var baseColor = IsSelected(obj) ? SelectionColor : Color.clear;
            var isHovered = hover != null && hover.Id == obj.Id;
            // Hovering the whole object paints it HoverColor. Hovering only a part paints the
            // object with its selection colour or clear, and then paints the part with HoverColor.
            SetOutline(obj.Instance.gameObject, isHovered && hoverPart == null ? HoverColor : baseColor);
            if (isHovered && hoverPart != null)
            {
                SetOutline(hoverPart, HoverColor);
            }
        }

        private static void SetOutline(GameObject gameObject, Color color)
        {
            foreach (var renderer in gameObject.GetComponentsInChildren<Renderer>(true))
            {
                // A property block sets the colour per renderer without creating material
                // instances. Reading the existing block first keeps its other values.
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                block.SetColor(OutlineColorProperty, color);
                renderer.SetPropertyBlock(block);
            }
        }
    }
}
