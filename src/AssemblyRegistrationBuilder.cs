/*
 * Registers every suitable concrete type found in a set of assemblies in one batch. The fluent
 * methods only record settings: Where and Except add type predicates, the As... methods choose how
 * each scanned type maps to the service types it is registered under, and the lifetime and
 * activation callback apply to every resulting registration. Build then scans, filters and maps
 * the types, producing one TypeRegistration for each type that survives. Each As... method
 * replaces the mapping, so the last one called wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Sellerix.IOC
{
    public class AssemblyRegistrationBuilder : IRegistrationBuilder
    {
        private readonly Assembly[] _assemblies;
        /// <summary>
        /// Predicates run in list order after the default concrete-type filter; Except entries sit
        /// at the front and Where entries at the end.
        /// </summary>
        private readonly List<Func<Type, bool>> _typesFilters = new List<Func<Type, bool>>();
        /// <summary>
        /// Only As(Type) sets this, and it also drops scanned types that are not assignable to the
        /// service type; every other mapping method clears it.
        /// </summary>
        private Func<Type, bool> _implementationTypesFilter;
        /// <summary>
        /// Maps a scanned type to its service types; a null or empty result means that type gets no
        /// registration. If this is left null, Build falls back to AsSelf.
        /// </summary>
        private Func<Type, Type[]> _typesImplementationFactory;
        private LifetimeScope _lifetimeScope;
        private Action<IContext, object> _onActivated;

        public AssemblyRegistrationBuilder(Assembly[] assemblies)
        {
            _assemblies = assemblies;
        }

        public AssemblyRegistrationBuilder As<T>()
        {
            return As(typeof(T));
        }

        public AssemblyRegistrationBuilder As(Type type)
        {
            // Example: after As<IFoo>(), a class Foo : IFoo passes and is registered as IFoo only,
            // while an unrelated class Bar is filtered out rather than registered.
            _implementationTypesFilter = t => type.IsAssignableFrom(t);
            _typesImplementationFactory = t => new[] { type };
            return this;
        }

        public AssemblyRegistrationBuilder As(Func<Type, Type> func)
		{
            _implementationTypesFilter = null;
            // A null return from func becomes a null array, which Build treats as a signal to skip
            // the type.
            _typesImplementationFactory = t => func(t) is Type serviceType ? new[] { serviceType } : null;
            return this;
        }

        public AssemblyRegistrationBuilder As(Func<Type, Type[]> func)
        {
            _implementationTypesFilter = null;
            _typesImplementationFactory = func;
            return this;
        }

        public AssemblyRegistrationBuilder AsInterfacesAndSelf()
        {
            _implementationTypesFilter = null;
            _typesImplementationFactory = t =>
            {
                var interfaces = t.GetInterfaces();
                // Slot 0 holds the type itself and the interfaces follow, so a class with two
                // interfaces yields three service types.
                var result = new Type[interfaces.Length + 1];
                result[0] = t;
                Array.Copy(interfaces, 0, result, 1, interfaces.Length);
                return result;
            };
            return this;
        }

        public AssemblyRegistrationBuilder AsTransient()
        {
            _lifetimeScope = LifetimeScope.Transient;
            return this;
        }

        public AssemblyRegistrationBuilder AsSingleton()
        {
            _lifetimeScope = LifetimeScope.Singleton;
            return this;
        }

        public AssemblyRegistrationBuilder AsScoped()
		{
            _lifetimeScope = LifetimeScope.Scoped;
            return this;
        }

        public AssemblyRegistrationBuilder Except<T>()
		{
            // Inserted at the front so that exclusions are checked before any Where predicate. The
            // comparison is exact, so subclasses of T are still registered.
            _typesFilters.Insert(0, t => typeof(T) != t);
            return this;
        }

        public AssemblyRegistrationBuilder OnActivated(Action<IContext, object> activate)
        {
            _onActivated = activate;
            return this;
        }

        public AssemblyRegistrationBuilder AsInterfaces()
        {
            _implementationTypesFilter = null;
            // A scanned type with no interfaces yields an empty array and is skipped.
            _typesImplementationFactory = t => t.GetInterfaces();
            return this;
        }

        public AssemblyRegistrationBuilder AsSelf()
        {
            _implementationTypesFilter = null;
            _typesImplementationFactory = t => new[] { t };
            return this;
        }

        public AssemblyRegistrationBuilder Where(Func<Type, bool> predicate)
        {
            _typesFilters.Add(predicate);
            return this;
        }

        /// <summary>
        /// The query stays lazy: every filter runs while the final loop enumerates it, and GetTypes
        /// is called on each assembly at that point. Generic definitions, interfaces and abstract
        /// classes are never registered here.
        /// </summary>
        IRegistration[] IRegistrationBuilder.Build()
        {
            //Default type filter
            var typesForRegister = _assemblies
                .SelectMany(a => a.GetTypes())
                .Where(t => !t.IsGenericType && !t.IsInterface && !t.IsAbstract);

            //Custom type filters
            foreach (var filter in _typesFilters)
            {
                typesForRegister = typesForRegister.Where(filter);
            }

            //Default interface filter
            if (_implementationTypesFilter != null)
            {
                typesForRegister = typesForRegister.Where(_implementationTypesFilter);
            }

            //Default registration filter
            if (_typesImplementationFactory == null)
            {
                // Stores AsSelf as the builder's own mapping, so it stays set for any later call
                // to Build.
                AsSelf();
            }

            var registrations = new List<IRegistration>();
            foreach (var type in typesForRegister)
            {
                var implementedTypes = _typesImplementationFactory(type);
                if (implementedTypes != null && implementedTypes.Length > 0)
                {
                    // Every registration gets the same lifetime and callback; the lifetime keeps
                    // the enum's default value when no lifetime method was called.
                    registrations.Add(new TypeRegistration(type, implementedTypes, _lifetimeScope, _onActivated));
                }
            }

            return registrations.ToArray();
        }
    }
}
