/*
 * A registration contract that reports a lifetime, checks whether it can serve a type, and
 * resolves to a ResolvedInfo.
 */
using System;

namespace Sellerix.IOC
{
    interface IRegistration
    {
        LifetimeScope LifetimeScope { get; }

        bool CouldResolveType(Type type);
        ResolvedInfo Resolve(ResolutionContext resolutionContext);
    }
}
