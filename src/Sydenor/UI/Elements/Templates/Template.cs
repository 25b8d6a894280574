/*
 * Builds Template elements from resource paths declared by UXML and USS attributes on the concrete
 * type. Create clones the UXML asset when one is declared and takes the first T in the cloned
 * tree; otherwise it constructs T directly. It then attaches the asset's sheets and the USS sheet,
 * and finally calls Init so subclasses see what was loaded.
 */
using System.Reflection;
using SydenorLib.Utils;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.Templates
{
    public class Template : VisualElement
    {
        /// <summary>
        /// Set only by Create; stays null when the type has no USS attribute.
        /// </summary>
        protected StyleSheet StyleSheetFromAttribute { get;  private set; }
        
        public static T Create<T>() where T: Template, new()
        {
            var uxmlPath = GetResourcePath<T,UXMLAttribute>();
            T item;
            if (uxmlPath!=null)
            {
                var visualTreeAsset =Resources.Load<VisualTreeAsset>(uxmlPath);
                // The UXML must contain an element of type T, since Q<T> returns the first one
                // found below the clone container.
                item = visualTreeAsset.CloneTree().Q<T>();
                visualTreeAsset.stylesheets.ForEach(item.styleSheets.Add);
            }
            else
            {
                item = new T();
            }
            var stylePath = GetResourcePath<T,USSAttribute>();
            if (stylePath != null)
            {
                item.StyleSheetFromAttribute = Resources.Load<StyleSheet>(stylePath);
                if (!item.styleSheets.Contains(item.StyleSheetFromAttribute))
                {
                    item.styleSheets.Add(item.StyleSheetFromAttribute);
                }
            }

            // Init runs last so overrides see StyleSheetFromAttribute and the sheets already
            // attached.
            item.Init();
            return item;
        }
        
        protected virtual void Init()
        {
        }

        public static string GetResourcePath<T, A>() where T : Template where A:UiToolKitPathAttribute
        {
            var p = typeof(T).GetCustomAttribute<A>();
            // Null means no attribute; an attribute without a path yields the type name, e.g.
            // [USS] on a class named Foo loads "Foo". Both attributes use Inherited = false, so
            // only attributes placed on T itself count.
            return p == null ? null : p.Path ?? typeof(T).Name;
        }
    }
    
    public abstract class UiToolKitPathAttribute : System.Attribute
    {
        public string Path { get; }

        protected UiToolKitPathAttribute(string path = null)
        {
            Path = path;
        }
    }
    
    [System.AttributeUsage(System.AttributeTargets.Class, Inherited = false)]
    public class UXMLAttribute : UiToolKitPathAttribute
    {
        public UXMLAttribute(string path = null) : base(path)
        {
        }
    }
    
    [System.AttributeUsage(System.AttributeTargets.Class, Inherited = false)]
    public class USSAttribute : UiToolKitPathAttribute
    {
        public USSAttribute(string path = null) : base(path)
        {
        }
    }
}
