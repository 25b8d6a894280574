/*
 * Switches a mask model's first renderer material between two depth materials that are copied from
 * Resources when the class first loads. InitDepthMaskObjects acts only on models that have a live
 * instance and the "mask object" tag. UpdateMaskModelMaterial can also be called directly to
 * toggle the revealed state of any GameObject.
 */
using System;
using Sydenor.Backend.AR.Object;
using UnityEngine;
using UnityEngine.Rendering;


namespace Sydenor.UI.Screens.Common.AR
{
    public static class DepthModelHelper
    {
        /// <summary>
        /// Instantiate makes a copy, so changes to these materials leave the loaded asset
        /// untouched.
        /// </summary>
        private static readonly Material DepthMask = UnityEngine.Object.Instantiate<Material>(
            Resources.Load<Material>("Materials/ModelDepth"));

        private static readonly Material ModelDepthRevealed = UnityEngine.Object.Instantiate<Material>(
            Resources.Load<Material>("Materials/ModelDepthRevealed"));

        public static readonly Material ModelDepthSelectedMac = Resources.Load<Material>("Materials/ModelDepthSelected");

        public static void InitDepthMaskObjects(ARModelEditor model, bool show)
        {
            if (model.Instance == null)
                return;

            if (model.HasTag("mask object"))
            {
                UpdateMaskModelMaterial(model.Instance.gameObject, show);
            }
        }

        public static void UpdateMaskModelMaterial(GameObject gameObject, bool show)
        {
            if (DepthMask == null || ModelDepthRevealed == null)
                return;

            var meshRenderer = gameObject.GetComponent<Renderer>();
            if (meshRenderer == null)
                return;

            // The sharedMaterials getter returns an array copy, so the edited array must be
            // assigned back, as the next lines do.
            var materials = meshRenderer.sharedMaterials;
            if (materials.Length == 0)
                return;

            // Only slot 0 is replaced, and any further material slots keep their current
            // materials.
            materials[0] = show ? ModelDepthRevealed : DepthMask;
            meshRenderer.sharedMaterials = materials;
        }
    }
}
