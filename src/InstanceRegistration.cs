/*
 * Hands out one pre-built instance under its service types and runs its activation callback once,
 * when the context is built.
 */
using System;

namespace Sellerix.IOC
{
    internal class InstanceRegistration<T> : IInstanceRegistration, IRegistration, IActivatableOnBuild
    {
        private readonly T _instance;
        private readonly Type[] _implementedTypes;
        private readonly Action<IContext, object> _onActivate;

        object IInstanceRegistration.Instance => _instance;
        /// <summary>
        /// Marks the instance as container-owned, so Context tracks it at construction and disposes
        /// it with the context.
        /// </summary>
        bool IInstanceRegistration.ContainerOwned => true;
        public LifetimeScope LifetimeScope { get; }

        public InstanceRegistration(
            T instance,
            Type[] implementedTypes,
            LifetimeScope lifetimeScope,
            Action<IContext, object> onActivate)
        {
            _instance = instance;
            _implementedTypes = implementedTypes;
            LifetimeScope = lifetimeScope;
            _onActivate = onActivate;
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
            // No activation callback is passed, so resolving never re-runs OnActivated; it ran
            // once at build time through RunInitialActivation.
            return new ResolvedInfo(_implementedTypes, _instance, LifetimeScope, null);
        }

        public void RunInitialActivation(IContextInner context)
        {
            // Receives the freshly built context; nothing happens when no callback was set.
            _onActivate?.Invoke(context, _instance);
        }
    }
}
