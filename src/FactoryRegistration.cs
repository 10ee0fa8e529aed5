/*
 * Produces instances by calling a user factory with the requesting context and matches only the
 * exact service types it was built with.
 */
using System;

namespace Sellerix.IOC
{
    internal class FactoryRegistration<T> : IRegistration
    {
        private readonly Func<IContext, T> _factory;
        private readonly Type[] _implementedTypes;
        private readonly Action<IContext, object> _onActivated;

        public LifetimeScope LifetimeScope { get; }

        public FactoryRegistration(
            Func<IContext, T> factory, 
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
            foreach (var implType in _implementedTypes)
            {
                if (implType == type)
                {
                    return true;
                }
            }

            return false;
        }

        public ResolvedInfo Resolve(ResolutionContext resolutionContext)
        {
            // For singletons, Context passes the registering context here, so the factory's own
            // lookups start there; otherwise the factory gets the requester.
            var instance = _factory(resolutionContext.Context);
            return new ResolvedInfo(_implementedTypes, instance, LifetimeScope, _onActivated);
        }
    }
}
