/*
 * Holds the result of one registration's Resolve: the instance, the service types Context caches
 * it under, its lifetime and an optional activation callback that Context queues.
 */
using System;

namespace Sellerix.IOC
{
	internal struct ResolvedInfo
    {
        public Type[] ImplementedTypes { get; }
        public object Instance { get; }
        public LifetimeScope LifetimeScope { get; }
        public Action<IContext, object> OnActivated { get; }


        public ResolvedInfo(Type[] implementedTypes, object instance, LifetimeScope lifetimeScope, Action<IContext, object> onActivated)
        {
            ImplementedTypes = implementedTypes;
            Instance = instance;
            LifetimeScope = lifetimeScope;
            OnActivated = onActivated;
        }
    }
}
