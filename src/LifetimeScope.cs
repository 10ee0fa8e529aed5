/*
 * The three lifetime values a registration reports: singleton, scoped and transient.
 */
namespace Sellerix.IOC
{
    public enum LifetimeScope
    {
        Singleton,
        Scoped,
        Transient
    }
}
