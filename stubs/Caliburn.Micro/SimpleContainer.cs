// Stand-in for Caliburn.Micro 3: the dependency container, written from the callers (Bootstrapper
// registers singletons and instances and resolves through it). Entries are keyed by service type
// only: the callers register with a null key and resolve with none. A singleton is built on first
// request through its public constructor with the most parameters, each argument resolved from the
// container (null when its type is not registered). Registering the same service twice makes
// resolving it fail, as in Caliburn.Micro. BuildUp injects nothing: nothing asks for it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caliburn.Micro
{
    public class SimpleContainer
    {
        private readonly Dictionary<Type, List<Func<SimpleContainer, object>>> _entries = new Dictionary<Type, List<Func<SimpleContainer, object>>>();

        /// <summary>
        /// The key is not used (the callers pass null).
        /// </summary>
        public void RegisterInstance(Type service, string key, object implementation) =>
            GetOrCreateEntry(service).Add(container => implementation);

        public SimpleContainer Singleton<TImplementation>() => Singleton<TImplementation, TImplementation>();

        public SimpleContainer Singleton<TService, TImplementation>() where TImplementation : TService
        {
            object singleton = null;
            GetOrCreateEntry(typeof(TService)).Add(container => singleton ?? (singleton = container.BuildInstance(typeof(TImplementation))));
            return this;
        }

        public SimpleContainer Instance<TService>(TService instance)
        {
            RegisterInstance(typeof(TService), null, instance);
            return this;
        }

        public TService GetInstance<TService>() => (TService)GetInstance(typeof(TService), null);

        /// <summary>
        /// Null when nothing is registered for the service. The key is not used (the callers pass
        /// null).
        /// </summary>
        public object GetInstance(Type service, string key)
        {
            if (!_entries.TryGetValue(service, out var entry)) return null;
            if (entry.Count != 1) throw new Exception($"Multiple entries for service {service}.");

            return entry[0](this);
        }

        public IEnumerable<object> GetAllInstances(Type service) =>
            _entries.TryGetValue(service, out var entry) ? entry.Select(handler => handler(this)).ToArray() : new object[0];

        /// <summary>
        /// Injects nothing: no caller needs property injection.
        /// </summary>
        public void BuildUp(object instance)
        {
        }

        private object BuildInstance(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor == null) return Activator.CreateInstance(type);

            return constructor.Invoke(constructor.GetParameters().Select(p => GetInstance(p.ParameterType, null)).ToArray());
        }

        private List<Func<SimpleContainer, object>> GetOrCreateEntry(Type service)
        {
            if (!_entries.TryGetValue(service, out var entry)) _entries[service] = entry = new List<Func<SimpleContainer, object>>();
            return entry;
        }
    }
}
