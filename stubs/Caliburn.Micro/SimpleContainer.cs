// Replacement for Caliburn.Micro 3.x (not served by any registry here): only the members src calls,
// plus what a bootstrapper needs; written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Caliburn.Micro
{
    /// <summary>
    /// A small dependency injection container in the shape of Caliburn.Micro 3's SimpleContainer.
    /// Registrations are per (service type, key). Implementations are built through the greediest public
    /// constructor whose parameters can all be resolved (a parameter with a default value may take it).
    /// <see cref="GetInstance"/> returns null for a service with no registration, as Caliburn's does.
    /// </summary>
    public class SimpleContainer
    {
        private static readonly Type EnumerableType = typeof(IEnumerable<>);

        private readonly object syncRoot = new object();
        private readonly List<ContainerEntry> entries = new List<ContainerEntry>();

        [ThreadStatic]
        private static List<Type> building;

        public void RegisterInstance(Type service, string key, object implementation)
        {
            RegisterHandler(service, key, container => implementation);
        }

        public void RegisterSingleton(Type service, string key, Type implementation)
        {
            object singleton = null;
            bool built = false;
            object singletonLock = new object();
            RegisterHandler(service, key, container =>
            {
                lock (singletonLock)
                {
                    if (!built)
                    {
                        singleton = container.BuildInstance(implementation);
                        built = true;
                    }

                    return singleton;
                }
            });
        }

        public void RegisterHandler(Type service, string key, Func<SimpleContainer, object> handler)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            lock (syncRoot)
            {
                ContainerEntry entry = entries.FirstOrDefault(x => x.Service == service && x.Key == key);
                if (entry == null)
                {
                    entry = new ContainerEntry(service, key);
                    entries.Add(entry);
                }

                entry.Handlers.Add(handler);
            }
        }

        public bool HasHandler(Type service, string key)
        {
            return GetEntry(service, key) != null;
        }

        /// <summary>
        /// The instance registered for the service (and key). With several registrations, the last one wins.
        /// Also resolves IEnumerable&lt;T&gt; to every registered T. Null when nothing fits.
        /// </summary>
        public object GetInstance(Type service, string key)
        {
            ContainerEntry entry = GetEntry(service, key);
            if (entry != null)
            {
                Func<SimpleContainer, object> handler;
                lock (syncRoot)
                {
                    // With several registrations for one service and key, this stub calls the last
                    // handler added, where Caliburn.Micro's GetInstance calls Single on the
                    // entry's handlers and throws.
                    handler = entry.Handlers[entry.Handlers.Count - 1];
                }

                return handler(this);
            }

            if (service != null && IsEnumerable(service))
            {
                Type itemType = service.GetGenericArguments()[0];
                List<object> items = GetAllInstances(itemType).ToList();
                Array array = Array.CreateInstance(itemType, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(items[i], i);
                }

                return array;
            }

            // Caliburn.Micro also answers a Func<T> request with a factory for a registered T;
            // this stub has no such case and returns null for it.
            return null;
        }

        /// <summary>Every instance registered for the service, under any key, in registration order.</summary>
        public IEnumerable<object> GetAllInstances(Type service)
        {
            List<Func<SimpleContainer, object>> handlers;
            lock (syncRoot)
            {
                handlers = entries.Where(x => x.Service == service).SelectMany(x => x.Handlers).ToList();
            }

            return handlers.Select(handler => handler(this)).ToList();
        }

        /// <summary>Sets every public writable interface-typed property whose type is registered.</summary>
        public void BuildUp(object instance)
        {
            if (instance == null)
            {
                return;
            }

            IEnumerable<PropertyInfo> properties = instance.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(x => x.CanRead && x.CanWrite && x.PropertyType.IsInterface && x.GetIndexParameters().Length == 0);
            foreach (PropertyInfo property in properties)
            {
                if (!HasHandler(property.PropertyType, null))
                {
                    continue;
                }

                object value = GetInstance(property.PropertyType, null);
                if (value != null)
                {
                    property.SetValue(instance, value, null);
                }
            }
        }

        /// <summary>Builds <paramref name="type"/> through its greediest fully resolvable public constructor.</summary>
        protected object BuildInstance(Type type)
        {
            if (building == null)
            {
                building = new List<Type>();
            }

            if (building.Contains(type))
            {
                string chain = string.Join(" -> ", building.Concat(new[] { type }).Select(x => x.Name));
                throw new InvalidOperationException("Circular dependency while building " + type.FullName + ": " + chain);
            }

            building.Add(type);
            try
            {
                ConstructorInfo constructor = SelectEligibleConstructor(type);
                if (constructor == null)
                {
                    throw new InvalidOperationException(DescribeUnresolvable(type));
                }

                object[] args = constructor.GetParameters().Select(ResolveParameter).ToArray();
                return constructor.Invoke(args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                building.RemoveAt(building.Count - 1);
            }
        }

        private ConstructorInfo SelectEligibleConstructor(Type type)
        {
            return type.GetConstructors(BindingFlags.Instance | BindingFlags.Public)
                .OrderByDescending(x => x.GetParameters().Length)
                .FirstOrDefault(x => x.GetParameters().All(CanResolve));
        }

        private bool CanResolve(ParameterInfo parameter)
        {
            Type type = parameter.ParameterType;
            return HasHandler(type, null) || IsEnumerable(type) || parameter.HasDefaultValue
                || type == typeof(SimpleContainer);
        }

        private object ResolveParameter(ParameterInfo parameter)
        {
            Type type = parameter.ParameterType;
            if (HasHandler(type, null) || IsEnumerable(type))
            {
                return GetInstance(type, null);
            }

            if (type == typeof(SimpleContainer))
            {
                return this;
            }

            return parameter.DefaultValue;
        }

        private string DescribeUnresolvable(Type type)
        {
            ConstructorInfo[] constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public);
            if (constructors.Length == 0)
            {
                return "Cannot build " + type.FullName + ": it has no public constructor.";
            }

            IEnumerable<string> missing = constructors.Select(c => "(" + string.Join(", ", c.GetParameters()
                .Where(p => !CanResolve(p)).Select(p => p.ParameterType.Name + " " + p.Name)) + ")");
            return "Cannot build " + type.FullName + ": no public constructor has all its parameters registered; "
                + "unregistered per constructor: " + string.Join(" ", missing);
        }

        private static bool IsEnumerable(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == EnumerableType;
        }

        private ContainerEntry GetEntry(Type service, string key)
        {
            lock (syncRoot)
            {
                if (service == null)
                {
                    return entries.LastOrDefault(x => x.Key == key);
                }

                if (key == null)
                {
                    return entries.FirstOrDefault(x => x.Service == service && x.Key == null)
                        ?? entries.FirstOrDefault(x => x.Service == service);
                }

                return entries.FirstOrDefault(x => x.Service == service && x.Key == key);
            }
        }

        private class ContainerEntry
        {
            public ContainerEntry(Type service, string key)
            {
                Service = service;
                Key = key;
                Handlers = new List<Func<SimpleContainer, object>>();
            }

            public Type Service { get; }

            public string Key { get; }

            public List<Func<SimpleContainer, object>> Handlers { get; }
        }
    }

    /// <summary>The fluent registration helpers of Caliburn.Micro 3.</summary>
    public static class SimpleContainerExtensions
    {
        public static SimpleContainer Singleton<TImplementation>(this SimpleContainer container, string key = null)
        {
            container.RegisterSingleton(typeof(TImplementation), key, typeof(TImplementation));
            return container;
        }

        public static SimpleContainer Singleton<TService, TImplementation>(this SimpleContainer container, string key = null)
            where TImplementation : TService
        {
            container.RegisterSingleton(typeof(TService), key, typeof(TImplementation));
            return container;
        }

        public static SimpleContainer Instance<TService>(this SimpleContainer container, TService instance)
        {
            container.RegisterInstance(typeof(TService), null, instance);
            return container;
        }

        public static SimpleContainer Handler<TService>(this SimpleContainer container, Func<SimpleContainer, object> handler)
        {
            container.RegisterHandler(typeof(TService), null, handler);
            return container;
        }

        public static TService GetInstance<TService>(this SimpleContainer container, string key = null)
        {
            return (TService)container.GetInstance(typeof(TService), key);
        }
    }
}
