/*
 * The public, disposable resolution surface, which looks up an instance either by runtime type or
 * by generic parameter.
 */
using System;

namespace Sellerix.IOC
{
    public interface IContext : IDisposable
    {
        object Resolve(Type type);
        T Resolve<T>();
    }
}
