// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements), written because Unity
// cannot run here. The element tree: hierarchy, class list, callbacks, focus, panel membership
// (AttachToPanelEvent/DetachFromPanelEvent are sent synchronously when an element joins or leaves a panel
// tree) and the stand-in layout: an element takes its parent's rect unless style.width/height/left/top/
// right/bottom (px or %) say otherwise; a panel is 1920x1080. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only FocusOutEvent and FocusInEvent are sent in this stub; Unity's focus change also sends
    /// BlurEvent and FocusEvent. FocusOut is skipped when the old element has already left its
    /// panel.
    /// </summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Registration
        {
            public Type type;
            public Delegate callback;
            public TrickleDown phase;
            public Action<EventBase> invoke;
        }

        private List<Registration> registrations;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null)
            {
                throw new ArgumentException("callback parameter is null");
            }
            registrations ??= new List<Registration>();
            if (registrations.Any(r => r.type == typeof(TEventType) && r.phase == useTrickleDown && Equals(r.callback, callback)))
            {
                return;
            }
            registrations.Add(new Registration
            {
                type = typeof(TEventType), callback = callback, phase = useTrickleDown, invoke = e => callback((TEventType)e)
            });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            registrations?.RemoveAll(r => r.type == typeof(TEventType) && r.phase == useTrickleDown && Equals(r.callback, callback));
        }

        public abstract void SendEvent(EventBase e);

        internal bool HasCallbacks(Type eventType)
        {
            return registrations != null && registrations.Any(r => r.type == eventType);
        }

        internal void InvokeCallbacks(EventBase e, TrickleDown phase)
        {
            if (registrations == null)
            {
                return;
            }
            var type = e.GetType();
            foreach (var r in registrations.Where(r => r.type == type && r.phase == phase).ToList())
            {
                e.currentTarget = this;
                r.invoke(e);
                if (e.isImmediatePropagationStopped)
                {
                    return;
                }
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }

        // A composite control (a text field) whose focus goes to an inner element; focusedElement reports the control.
        internal bool delegatesFocus;

        public virtual FocusController focusController => (this as VisualElement)?.panel?.focusController;

        public virtual void Focus()
        {
            var self = (VisualElement)this;
            if (self.panel == null)
            {
                return;
            }
            if (delegatesFocus)
            {
                var inner = self.Query<VisualElement>().Where(e => e != self && e.focusable).First();
                if (inner != null)
                {
                    inner.Focus();
                    return;
                }
            }
            if (focusable && self.enabledInHierarchy)
            {
                self.panel.focusController.SwitchFocus(this);
            }
        }

        public virtual void Blur()
        {
            var controller = focusController;
            if (controller != null && (controller.leaf == this || controller.focusedElement == this))
            {
                controller.SwitchFocus(null);
            }
        }
    }

    public class FocusController
    {
        // The element that really has focus (for a text field: its inner text element).
        internal Focusable leaf;

        public Focusable focusedElement
        {
            get
            {
                for (var e = leaf as VisualElement; e != null; e = e.parent)
                {
                    if (e.delegatesFocus)
                    {
                        return e;
                    }
                }
                return leaf;
            }
        }

        internal void SwitchFocus(Focusable next)
        {
            var previous = leaf;
            if (previous == next)
            {
                return;
            }
            leaf = next;
            if (previous is VisualElement p && p.panel != null)
            {
                p.SendEvent(new FocusOutEvent { relatedTarget = next });
            }
            if (next is VisualElement n)
            {
                n.SendEvent(new FocusInEvent { relatedTarget = previous });
            }
        }
    }

    /// <summary>
    /// Only rotation is declared in this stub; Unity's ITransform also exposes position, scale and
    /// matrix.
    /// </summary>
    public interface ITransform
    {
        Quaternion rotation { get; set; }
    }

    public interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    // One panel per PanelSettings (UIDocuments sharing settings share a panel, as in Unity), 1920x1080.
    internal sealed class Panel : IPanel
    {
        internal static readonly List<Panel> All = new List<Panel>();

        // The panel of these settings (null settings share one default panel).
        internal static Panel For(PanelSettings settings)
        {
            return All.FirstOrDefault(p => ReferenceEquals(p.settings, settings)) ?? new Panel(settings);
        }

        internal Panel(PanelSettings settings)
        {
            this.settings = settings;
            visualTree = new VisualElement { name = "PanelRoot", pickingMode = PickingMode.Ignore };
            visualTree.SetPanel(this);
            All.Add(this);
            UIElementsHost.Init();
        }

        internal readonly PanelSettings settings;
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();

        public VisualElement Pick(Vector2 point)
        {
            return Pick(visualTree, point);
        }

        private static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None)
            {
                return null;
            }
            var children = e.hierarchyChildren;
            for (var i = children.Count - 1; i >= 0; i--)
            {
                var hit = Pick(children[i], point);
                if (hit != null)
                {
                    return hit;
                }
            }
            return e.pickingMode == PickingMode.Position && e.IsVisibleInHierarchy && e.worldBound.Contains(point) ? e : null;
        }

        public void Dispose()
        {
        }
    }

    public struct VisualElementStyleSheetSet
    {
        private readonly VisualElement element;

        internal VisualElementStyleSheetSet(VisualElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// The sheet is only recorded in the element's list. Layout and visibility in this stub
        /// read inline style alone, whereas Unity applies the sheet's rules to the element.
        /// </summary>
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null)
            {
                throw new ArgumentNullException(nameof(styleSheet));
            }
            if (!element.styleSheetList.Contains(styleSheet))
            {
                element.styleSheetList.Add(styleSheet);
            }
        }

        public bool Contains(StyleSheet styleSheet)
        {
            return element.styleSheetList.Contains(styleSheet);
        }
    }

    public class VisualElement : Focusable, ITransform
    {
        public static readonly string disabledUssClassName = "unity-disabled";

        internal readonly List<VisualElement> hierarchyChildren = new List<VisualElement>();
        internal readonly List<StyleSheet> styleSheetList = new List<StyleSheet>();
        private readonly List<string> classList = new List<string>();
        private readonly InlineStyle inlineStyle = new InlineStyle();
        private VisualElement hierarchyParent;
        private Quaternion rotation = Quaternion.identity;

        // Frame bookkeeping (UIElementsHost): last layout a GeometryChangedEvent reported, repaint request.
        internal Rect? lastGeometry;
        internal bool repaintDirty = true;

        public VisualElement()
        {
            resolvedStyle = new ResolvedStyle(this);
        }

        public string name { get; set; } = string.Empty;
        public object userData { get; set; }
        public string tooltip { get; set; } = string.Empty;
        public PickingMode pickingMode { get; set; }
        public IStyle style => inlineStyle;
        public IResolvedStyle resolvedStyle { get; }
        public ITransform transform => this;
        public IPanel panel { get; private set; }
        public VisualElement parent => hierarchyParent;
        public virtual VisualElement contentContainer => this;
        public VisualTreeAsset visualTreeAssetSource { get; internal set; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public IVisualElementScheduler schedule => new Scheduler(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        Quaternion ITransform.rotation
        {
            get => rotation;
            set => rotation = value;
        }

        // ---- enabled / visible ----

        public bool enabledSelf { get; private set; } = true;

        public bool enabledInHierarchy => enabledSelf && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);

        public void SetEnabled(bool value)
        {
            enabledSelf = value;
            EnableInClassList(disabledUssClassName, !value);
        }

        public bool visible
        {
            get => IsVisibleInHierarchy;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        // Visibility is inherited: the nearest element (self or ancestor) with an inline visibility decides.
        internal bool IsVisibleInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e.hierarchyParent)
                {
                    var v = e.style.visibility;
                    if (v.keyword == StyleKeyword.Undefined)
                    {
                        return v.value == Visibility.Visible;
                    }
                }
                return true;
            }
        }

        // ---- class list ----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !classList.Contains(className))
            {
                classList.Add(className);
            }
        }

        public void RemoveFromClassList(string className)
        {
            classList.Remove(className);
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
            {
                AddToClassList(className);
            }
            else
            {
                RemoveFromClassList(className);
            }
        }

        public bool ClassListContains(string cls)
        {
            return classList.Contains(cls);
        }

        public void ClearClassList()
        {
            classList.Clear();
        }

        public IEnumerable<string> GetClasses()
        {
            return classList.ToList();
        }

        // ---- hierarchy ----

        public int childCount => contentContainer == this ? hierarchyChildren.Count : contentContainer.childCount;

        public VisualElement ElementAt(int index)
        {
            return contentContainer == this ? hierarchyChildren[index] : contentContainer.ElementAt(index);
        }

        public int IndexOf(VisualElement element)
        {
            return contentContainer == this ? hierarchyChildren.IndexOf(element) : contentContainer.IndexOf(element);
        }

        public IEnumerable<VisualElement> Children()
        {
            return contentContainer == this ? hierarchyChildren.ToList() : contentContainer.Children();
        }

        public void Add(VisualElement child)
        {
            Insert(childCount, child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer != this)
            {
                contentContainer.Insert(index, element);
                return;
            }
            HierarchyInsert(index, element);
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer != this)
            {
                contentContainer.Remove(element);
                return;
            }
            if (element == null || element.hierarchyParent != this)
            {
                throw new ArgumentException("This VisualElement is not my child");
            }
            HierarchyRemove(element);
        }

        public void Clear()
        {
            if (contentContainer != this)
            {
                contentContainer.Clear();
                return;
            }
            foreach (var child in hierarchyChildren.ToList())
            {
                HierarchyRemove(child);
            }
        }

        public void RemoveFromHierarchy()
        {
            hierarchyParent?.HierarchyRemove(this);
        }

        // True if `child` is this element or one of its descendants.
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.hierarchyParent)
            {
                if (e == this)
                {
                    return true;
                }
            }
            return false;
        }

        public void BringToFront()
        {
            if (hierarchyParent != null)
            {
                hierarchyParent.hierarchyChildren.Remove(this);
                hierarchyParent.hierarchyChildren.Add(this);
            }
        }

        public void Sort(Comparison<VisualElement> comp)
        {
            var list = contentContainer.hierarchyChildren;
            var sorted = list.OrderBy(e => e, Comparer<VisualElement>.Create(comp)).ToList();
            list.Clear();
            list.AddRange(sorted);
        }

        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }
            if (child == this || child.Contains(this))
            {
                throw new InvalidOperationException("Cannot add an element to itself or to one of its descendants");
            }
            child.RemoveFromHierarchy();
            hierarchyChildren.Insert(Math.Max(0, Math.Min(index, hierarchyChildren.Count)), child);
            child.hierarchyParent = this;
            child.SetPanel(panel);
        }

        internal void HierarchyRemove(VisualElement child)
        {
            if (hierarchyChildren.Remove(child))
            {
                child.hierarchyParent = null;
                child.SetPanel(null);
            }
        }

        internal void SetPanel(IPanel newPanel)
        {
            if (panel == newPanel)
            {
                return;
            }
            var old = panel;
            if (old != null)
            {
                SendEvent(new DetachFromPanelEvent { originPanel = old, destinationPanel = newPanel });
                if (old.focusController.leaf == this)
                {
                    old.focusController.leaf = null;
                }
                MouseCaptureController.OnDetach(this);
            }
            panel = newPanel;
            lastGeometry = null;
            repaintDirty = true;
            if (newPanel != null)
            {
                SendEvent(new AttachToPanelEvent { originPanel = old, destinationPanel = newPanel });
            }
            foreach (var child in hierarchyChildren.ToList())
            {
                child.SetPanel(newPanel);
            }
        }

        public override void SendEvent(EventBase e)
        {
            EventDispatch.Dispatch(e, e.target as VisualElement ?? this);
        }

        public void MarkDirtyRepaint()
        {
            repaintDirty = true;
        }

        // ---- layout ----

        internal static readonly Vector2 PanelSize = new Vector2(1920f, 1080f);

        // This element's rect relative to its parent, given the parent's size.
        internal Rect LocalRect(Vector2 parentSize)
        {
            var s = inlineStyle;
            if (s.display.keyword == StyleKeyword.Undefined && s.display.value == DisplayStyle.None)
            {
                return new Rect(0f, 0f, 0f, 0f);
            }
            float pw = parentSize.x, ph = parentSize.y;
            var ml = Resolve(s.marginLeft, pw) ?? 0f;
            var mr = Resolve(s.marginRight, pw) ?? 0f;
            var mt = Resolve(s.marginTop, ph) ?? 0f;
            var mb = Resolve(s.marginBottom, ph) ?? 0f;
            var l = Resolve(s.left, pw);
            var r = Resolve(s.right, pw);
            var t = Resolve(s.top, ph);
            var b = Resolve(s.bottom, ph);
            var w = Resolve(s.width, pw) ?? (l.HasValue && r.HasValue ? pw - l.Value - r.Value - ml - mr : pw - ml - mr);
            var h = Resolve(s.height, ph) ?? (t.HasValue && b.HasValue ? ph - t.Value - b.Value - mt - mb : ph - mt - mb);
            w = Clamp(w, Resolve(s.minWidth, pw), Resolve(s.maxWidth, pw));
            h = Clamp(h, Resolve(s.minHeight, ph), Resolve(s.maxHeight, ph));
            var x = l.HasValue ? l.Value + ml : r.HasValue ? pw - r.Value - w - mr : ml;
            var y = t.HasValue ? t.Value + mt : b.HasValue ? ph - b.Value - h - mb : mt;
            return new Rect(x, y, w, h);
        }

        private static float? Resolve(StyleLength length, float reference)
        {
            return length.IsSet ? length.value.Resolve(reference) : null;
        }

        private static float Clamp(float v, float? min, float? max)
        {
            if (max.HasValue && v > max.Value) v = max.Value;
            if (min.HasValue && v < min.Value) v = min.Value;
            return Math.Max(0f, v);
        }

        private Rect ComputeRects(out Rect world)
        {
            var chain = new List<VisualElement>();
            for (var e = this; e != null; e = e.hierarchyParent)
            {
                chain.Add(e);
            }
            var size = PanelSize;
            float ox = 0f, oy = 0f;
            var local = new Rect(0f, 0f, size.x, size.y);
            for (var i = chain.Count - 1; i >= 0; i--)
            {
                var e = chain[i];
                local = e.hierarchyParent == null && e.panel != null && e.panel.visualTree == e ? new Rect(0f, 0f, size.x, size.y) : e.LocalRect(size);
                ox += local.x;
                oy += local.y;
                size = new Vector2(local.width, local.height);
            }
            world = new Rect(ox, oy, size.x, size.y);
            return local;
        }

        public Rect layout => ComputeRects(out _);

        /// <summary>
        /// Built from the layout rects alone, so the rotation stored through ITransform has no
        /// effect here; Unity's worldBound applies the element's transform.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                ComputeRects(out var world);
                return world;
            }
        }

        /// <summary>
        /// This is the whole layout size; Unity's contentRect excludes padding and border.
        /// </summary>
        public Rect contentRect
        {
            get
            {
                var l = layout;
                return new Rect(0f, 0f, l.width, l.height);
            }
        }
    }
}
