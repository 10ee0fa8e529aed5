/*
 * An internal context contract that adds registration bookkeeping, resolution reported through a
 * bool and an out parameter, and taking ownership of instances.
 */
namespace Sellerix.IOC
{
    interface IContextInner : IContext
    {
        void AddResolvedImplementations(IRegistration registration, ResolvedInfo resolvedInfo);
        bool TryResolve(ResolutionContext resolutionContext, out object instance);
        void TakeOwnership(object instance);
    }
}
