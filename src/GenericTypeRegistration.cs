/*
 * Builds a closed version of an open generic class for a requested closed generic service. The
 * implementation type is closed over the request's own generic arguments, the public constructor
 * with the most parameters is chosen, and each parameter is resolved through the requesting
 * context before the constructor is called. The result is recorded under the closed requested type
 * only.
 */
using Sellerix.IOC.Exceptions;
using System;
using System.Reflection;

namespace Sellerix.IOC
{
    internal class GenericTypeRegistration : IRegistration
    {
        private readonly Type _type;
        private readonly Type[] _implementedTypes;
        private readonly Action<IContext, object> _onActivate;

        public LifetimeScope LifetimeScope { get; }

        public GenericTypeRegistration(
            Type type,
            Type[] implementedTypes,
            LifetimeScope lifetimeScope,
            Action<IContext, object> onActivate)
        {
            _type = type;
            _implementedTypes = implementedTypes;
            LifetimeScope = lifetimeScope;
            _onActivate = onActivate;
        }

        public bool CouldResolveType(Type type)
        {
            if (!type.IsGenericType || type.IsGenericTypeDefinition)
            {
                return false;
            }

            var genericType = type.GetGenericTypeDefinition();
            foreach (var implType in _implementedTypes)
            {
                if (implType == genericType)
                {
                    return true;
                }
            }

            return false;
        }

        public ResolvedInfo Resolve(ResolutionContext resolutionContext)
        {
            var constructor = FindConstructor(resolutionContext.Type);
            var ctorParams = constructor.GetParameters();
            // Parameters resolve through the requester, so its cache, its parent chain and
            // wrappers such as Func<T> or IEnumerable<T> all apply, and the shared activation list
            // carries their callbacks to the outer Resolve.
            var arguments = ctorParams.Length > 0 ? new object[ctorParams.Length] : Array.Empty<object>();

            for (var i = 0; i < arguments.Length; i++)
            {
                var context = resolutionContext.Context;
                if (!context.TryResolve(new ResolutionContext(ctorParams[i].ParameterType, context, resolutionContext.OnActivatedActions), out arguments[i]))
                {
                    // Any parameter that cannot be resolved aborts construction.
                    throw new MissingDependencyException(ctorParams[i].ParameterType);
                }
            }

            var instance = constructor.Invoke(arguments);
            return new ResolvedInfo(new[] { resolutionContext.Type }, instance, LifetimeScope, _onActivate);
        }

        /// <summary>
        /// Unlike TypeRegistration, this does not cache the choice, because the closed type can
        /// differ from one request to the next.
        /// </summary>
        private ConstructorInfo FindConstructor(Type requestedType)
        {
            var args = requestedType.GetGenericArguments();
            // Assumes the implementation's type parameters line up one to one with the requested
            // type's arguments. Example: Repo<> registered for IRepo<> with a request for
            // IRepo<User> gives Repo<User>; if the counts differ, MakeGenericType throws.
            var targetType = _type.MakeGenericType(args);

            var constructors = targetType.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
            ValidateConstructorsList(targetType, constructors);


            ConstructorInfo c = null;
            var maxArgsCount = -1;
            foreach (var constructor in constructors)
            {
                var parameters = constructor.GetParameters();
                // The strict comparison keeps the first of several constructors with equal
                // parameter counts; with constructors taking 0 and 2 parameters, the two-parameter
                // one wins.
                if (parameters.Length > maxArgsCount)
                {
                    c = constructor;
                    maxArgsCount = parameters.Length;
                }
            }
            return c;
        }

        private static void ValidateConstructorsList(Type type, ConstructorInfo[] constructors)
        {
            // Raised when reflection finds no public instance constructor on the closed type.
            if (constructors == null || constructors.Length == 0)
            {
                throw new InvalidOperationException($"Type {type.FullName} doesn't have any constructor! Probably they was striped");
            }
        }
    }
}
