/*
 * A contract whose single method receives the inner context to perform an initial activation.
 */
namespace Sellerix.IOC
{
    interface IActivatableOnBuild
    {
        void RunInitialActivation(IContextInner context);
    }
}
