/*
 * A registration that exposes an existing object instance and flags whether the container owns it.
 */
namespace Sellerix.IOC
{
    interface IInstanceRegistration : IRegistration, IActivatableOnBuild
    {
        object Instance { get; }
        bool ContainerOwned { get; }
    }
}
