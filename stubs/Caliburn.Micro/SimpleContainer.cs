// Stand-in for Caliburn.Micro 3: the dependency container, written from the callers (Bootstrapper
// registers singletons and instances and resolves through it). A singleton is built on first
// request through its public constructor with the most parameters, each argument resolved from the
// container (null when its type is not registered). Registering the same service twice makes
// resolving it fail, as in Caliburn.Micro.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caliburn.Micro
{
    public class SimpleContainer
    {
        private readonly List<Entry> _entries = new List<Entry>();

        public void RegisterInstance(Type service, string key, object implementation) =>
            GetOrCreateEntry(service, key).Add(container => implementation);

        public SimpleContainer Singleton<TImplementation>() => Singleton<TImplementation, TImplementation>();

        public SimpleContainer Singleton<TService, TImplementation>() where TImplementation : TService
        {
            object singleton = null;
            GetOrCreateEntry(typeof(TService), null).Add(container => singleton ?? (singleton = container.BuildInstance(typeof(TImplementation))));
            return this;
        }

        public SimpleContainer Instance<TService>(TService instance)
        {
            RegisterInstance(typeof(TService), null, instance);
            return this;
        }

        public TService GetInstance<TService>(string key = null) => (TService)GetInstance(typeof(TService), key);

        /// <summary>
        /// Null when nothing is registered for the service.
        /// </summary>
        public object GetInstance(Type service, string key)
        {
            var entry = GetEntry(service, key);
            if (entry == null) return null;
            if (entry.Count != 1) throw new Exception($"Multiple entries for service {service} and key {key}.");

            return entry[0](this);
        }

        public IEnumerable<object> GetAllInstances(Type service) =>
            GetEntry(service, null)?.Select(handler => handler(this)).ToArray() ?? new object[0];

        /// <summary>
        /// Sets each public read-write property of an interface type to the registered instance.
        /// </summary>
        public void BuildUp(object instance)
        {
            foreach (var property in instance.GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && p.PropertyType.IsInterface))
            {
                var injection = GetAllInstances(property.PropertyType).FirstOrDefault();
                if (injection != null) property.SetValue(instance, injection, null);
            }
        }

        private object BuildInstance(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor == null) return Activator.CreateInstance(type);

            return constructor.Invoke(constructor.GetParameters().Select(p => GetInstance(p.ParameterType, null)).ToArray());
        }

        private Entry GetOrCreateEntry(Type service, string key)
        {
            var entry = GetEntry(service, key);
            if (entry == null) _entries.Add(entry = new Entry { Service = service, Key = key });
            return entry;
        }

        /// <summary>
        /// Without a key, an entry registered without a key comes first, then any entry of the
        /// service.
        /// </summary>
        private Entry GetEntry(Type service, string key)
        {
            if (key == null)
                return _entries.FirstOrDefault(e => e.Service == service && e.Key == null) ?? _entries.FirstOrDefault(e => e.Service == service);

            return _entries.FirstOrDefault(e => e.Service == service && e.Key == key);
        }

        private class Entry : List<Func<SimpleContainer, object>>
        {
            public Type Service { get; set; }

            public string Key { get; set; }
        }
    }
}
