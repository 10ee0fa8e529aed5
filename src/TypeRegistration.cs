/*
 * Builds a concrete class by constructor injection. It matches only the exact service types it was
 * given, picks the public constructor with the most parameters, and resolves each parameter
 * through the requesting context before invoking that constructor.
 */
using Sellerix.IOC.Exceptions;
using System;
using System.Reflection;

namespace Sellerix.IOC
{
	internal class TypeRegistration : IRegistration
    {
        private readonly Type _type;
        private readonly Type[] _implementedTypes;
        private readonly Action<IContext, object> _onActivate;
        /// <summary>
        /// The chosen constructor is looked up on the first Resolve and reused after that.
        /// </summary>
        private ConstructorInfo _constructor;

        public LifetimeScope LifetimeScope { get; }

        public TypeRegistration(Type type, Type[] implementedTypes, LifetimeScope lifetimeScope, Action<IContext, object> onActivate)
        {
            _type = type;
            _implementedTypes = implementedTypes;
            LifetimeScope = lifetimeScope;
            _onActivate = onActivate;
        }

        public bool CouldResolveType(Type type)
        {
            foreach (var implType in _implementedTypes)
            {
                if(implType == type)
                {
                    return true;
                }
            }

            return false;
        }

        public ResolvedInfo Resolve(ResolutionContext resolutionContext)
        {
            var constructor = FindConstructor();
            var ctorParams = constructor.GetParameters();
            
            var arguments = ctorParams.Length > 0 ? new object[ctorParams.Length] : Array.Empty<object>();
            
            for (var i = 0; i < arguments.Length; i++)
            {
                var context = resolutionContext.Context;
                // Each parameter goes through TryResolve on the requester, so cached instances,
                // parent contexts and synthesized IEnumerable<T>, Func<T> and Lazy<T> parameters
                // all work.
                if (!context.TryResolve(new ResolutionContext(ctorParams[i].ParameterType, context, resolutionContext.OnActivatedActions), out arguments[i]))
                {
                    // The first parameter that cannot be resolved stops construction; instances
                    // already built for earlier parameters stay tracked by their owners.
                    throw new MissingDependencyException(ctorParams[i].ParameterType);
                }
            }

            var instance = constructor.Invoke(arguments);

            return new ResolvedInfo(_implementedTypes, instance, LifetimeScope, _onActivate);
        }

        private ConstructorInfo FindConstructor()
        {
            if(_constructor != null)
            {
                return _constructor;
            }

            var constructors = _type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
            ValidateConstructorsList(_type, constructors);

            ConstructorInfo c = null;
            var argsMaxCount = -1;
            foreach (var constructor in constructors)
            {
                // The strict greater-than keeps the first constructor among those with equal
                // counts. Example: constructors () and (IA, IB) select the two-parameter one.
                if(constructor.GetParameters().Length > argsMaxCount)
                {
                    c = constructor;
                    argsMaxCount = constructor.GetParameters().Length;
                }
            }

            _constructor = c;
            return c;
        }

        private static void ValidateConstructorsList(Type type, ConstructorInfo[] constructors)
		{
            if (constructors == null || constructors.Length == 0)
            {
                throw new InvalidOperationException($"Type {type.FullName} doesn't have any constructor! Probably they was striped");
            }
        }
    }
}
