/*
 * Serves open generic services by calling a factory with the closed request's generic arguments
 * and recording that closed type as the instance's only service type.
 */
using System;
using System.Reflection;

namespace Sellerix.IOC
{
    internal class GenericFactoryRegistration : IRegistration
    {
        private readonly Func<IContext, Type[], object> _factory;
        private readonly Type[] _implementedTypes;
        private readonly Action<IContext, object> _onActivated;

        public LifetimeScope LifetimeScope { get; }

        public GenericFactoryRegistration(
            Func<IContext, Type[], object> factory,
            Type[] implementedTypes,
            LifetimeScope lifetimeScope,
            Action<IContext, object> onActivated)
        {
            _factory = factory;
            _implementedTypes = implementedTypes;
            LifetimeScope = lifetimeScope;
            _onActivated = onActivated;
        }

        public bool CouldResolveType(Type type)
        {
            // Only closed generic types match; open definitions and non-generic types are
            // rejected.
            if (!type.IsGenericType || type.IsGenericTypeDefinition)
            {
                return false;
            }

            var genericType = type.GetGenericTypeDefinition();
            foreach (var implType in _implementedTypes)
            {
                if (implType == genericType )
                {
                    return true;
                }
            }

            return false;
        }

        public ResolvedInfo Resolve(ResolutionContext resolutionContext)
        {
            // Example: a request for IRepo<User> against the implemented type IRepo<> passes
            // [typeof(User)] to the factory.
            var genericParams = resolutionContext.Type.GetGenericArguments();
            var instance = _factory(resolutionContext.Context, genericParams);

            // The closed requested type is the only implemented type, so the context caches each
            // closed type separately.
            return new ResolvedInfo(new[] { resolutionContext.Type }, instance, LifetimeScope, _onActivated);
        }
    }
}
