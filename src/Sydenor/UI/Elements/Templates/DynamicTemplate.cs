/*
 * Collects style sheets from the element's own UXML source and from its USS attribute into a map
 * keyed by content hash, then pushes every collected sheet onto the element and its direct
 * children. Init, run by Template.Create, seeds the map. Each AddChild merges the child's UXML
 * sheets into the map, marks the new last child with the last-child class and redistributes all
 * sheets. As a result, earlier children receive sheets brought in by later ones and vice versa.
 * Subclasses can react to each sheet through OnDistributeStyle.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.Templates
{
    [UxmlElement]
    public partial class DynamicTemplate : Template
    {
        /// <summary>
        /// Keyed by StyleSheet.contentHash, so a sheet seen twice is stored once, and a later sheet
        /// with the same hash replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<int, StyleSheet> styles = new();

        /// <summary>
        /// A negative index appends at the end; a non-negative index goes straight to Insert.
        /// </summary>
        public virtual void AddChild(VisualElement item, int index = -1)
        {
            AddStyles(item);
            this.Insert(index < 0 ? childCount : index, item);
            UpdatePseudoClasses();
            DistributeStyles();
        }

        protected override void Init()
        {
            base.Init();
            AddStyles(this);
            AddStyles(StyleSheetFromAttribute);
        }

        /// <summary>
        /// With an element, only that element receives the missing sheets and OnDistributeStyle is
        /// skipped. With null, this element and each direct child receive them and
        /// OnDistributeStyle runs once per sheet. The Contains checks keep a sheet from being
        /// attached twice.
        /// </summary>
        protected void DistributeStyles(VisualElement element = null)
        {
            foreach (var (_, sheet) in styles)
            {
                if (element != null)
                {
                    if (!element.styleSheets.Contains(sheet))
                    {
                        element.styleSheets.Add(sheet);
                    }
                    continue;
                }
                    
                if (!styleSheets.Contains(sheet))
                {
                    styleSheets.Add(sheet);
                }

                foreach (var child in this.Children())
                {
                    if (!child.styleSheets.Contains(sheet))
                    {
                        child.styleSheets.Add(sheet);
                    }
                }
                OnDistributeStyle(sheet);
            }
        }
        private void AddStyles(StyleSheet sheet)
        {
            if (sheet == null)
            {
                return;
            }
            styles[sheet.contentHash] = sheet;
        }
        
        private void AddStyles(VisualElement element)
        {
            if (element.visualTreeAssetSource == null)
            {
                return;
            }

            foreach (var sheet in element.visualTreeAssetSource.stylesheets)
            {
                styles[sheet.contentHash] = sheet;
            }
        }

        protected virtual void OnDistributeStyle(StyleSheet sheet)
        {
        }
        
        private void UpdatePseudoClasses()
        {
            var childList = this.Children().ToList();
            childList.ForEach(child => child.RemoveFromClassList("last-child"));
            // Last() throws on an empty list, so this must run after a child has been inserted, as
            // AddChild does.
            childList.Last().AddToClassList("last-child");
        }
    }
}
