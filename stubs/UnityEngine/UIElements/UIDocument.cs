// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements), written because Unity
// cannot run here. UIDocument: on every enable it builds a new root (a TemplateContainer) from its
// VisualTreeAsset and adds it to the panel of its PanelSettings; on disable the root leaves the panel and is
// dropped (rootVisualElement is null while disabled), as Unity does. Setting visualTreeAsset while enabled
// rebuilds at once. If another script's OnEnable on the same GameObject runs first and reads
// rootVisualElement, the tree is built then (Unity runs UIDocument's OnEnable first).
// UIDocument.Active lists the enabled documents, bottom first (the last one added is on top).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        public static readonly List<UIDocument> Active = new List<UIDocument>();

        private PanelSettings settings;
        private VisualTreeAsset sourceAsset;
        private TemplateContainer root;
        // The document the root was built for: a clone made by Instantiate copies the field and must build its own.
        private UIDocument rootOwner;

        public PanelSettings panelSettings
        {
            get => settings;
            set
            {
                settings = value;
                if (root != null && rootOwner == this && root.parent != null)
                {
                    Attach();
                }
            }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set
            {
                sourceAsset = value;
                if (awoken && isActiveAndEnabled)
                {
                    Rebuild();
                }
            }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if ((root == null || rootOwner != this) && awoken && isActiveAndEnabled)
                {
                    Rebuild();
                }
                return rootOwner == this ? root : null;
            }
        }

        // The panel this document's root is in (null while disabled).
        public IPanel panel => rootOwner == this ? root?.panel : null;

        private void OnEnable()
        {
            if (root == null || rootOwner != this)
            {
                Rebuild();
            }
            else if (root.panel == null)
            {
                Attach();
            }
        }

        private void OnDisable()
        {
            if (rootOwner == this)
            {
                root?.RemoveFromHierarchy();
            }
            root = null;
            rootOwner = null;
            Active.Remove(this);
        }

        private void Rebuild()
        {
            if (rootOwner == this)
            {
                root?.RemoveFromHierarchy();
            }
            root = new TemplateContainer(sourceAsset != null ? sourceAsset.name : null)
            {
                name = gameObject.name + "-container", pickingMode = PickingMode.Ignore
            };
            root.style.position = Position.Absolute;
            root.style.left = 0f;
            root.style.top = 0f;
            root.style.width = new Length(100f, LengthUnit.Percent);
            root.style.height = new Length(100f, LengthUnit.Percent);
            rootOwner = this;
            if (sourceAsset != null)
            {
                sourceAsset.CloneTree(root);
                root.visualTreeAssetSource = sourceAsset;
            }
            Attach();
        }

        private void Attach()
        {
            Panel.For(settings).visualTree.Add(root);
            Active.Remove(this);
            Active.Add(this);
        }
    }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }
    }
}
