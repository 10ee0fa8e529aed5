/*
 * Supplies the types the container tests register and resolve: two logs for one interface, a
 * service with two constructors to show which is chosen, a holder taking implicitly resolved
 * wrappers, a disposable that records disposal, an open generic with a dependency, an IContext
 * implemented outside the container, and a separate namespace for assembly scanning.
 */
using System;
using System.Collections.Generic;

namespace Sellerix.IOC.Tests
{
    public interface ILog
    {
    }

    public class FileLog : ILog
    {
    }

    public class ConsoleLog : ILog
    {
    }

    public class Svc
    {
        public ILog Log { get; }

        public Svc()
        {
        }

        public Svc(ILog log)
        {
            Log = log;
        }
    }

    public class Holder
    {
        public IEnumerable<ILog> Logs { get; }
        public Func<ILog> Func { get; }
        public Lazy<ILog> Lazy { get; }

        public Holder(IEnumerable<ILog> logs, Func<ILog> func, Lazy<ILog> lazy)
        {
            Logs = logs;
            Func = func;
            Lazy = lazy;
        }
    }

    public class Disposable : IDisposable
    {
        public bool Disposed { get; private set; }

        public void Dispose() => Disposed = true;
    }

    public interface IRepo<T>
    {
    }

    public class Repo<T> : IRepo<T>
    {
        public ILog Log { get; }

        public Repo(ILog log)
        {
            Log = log;
        }
    }

    public class ForeignContext : IContext
    {
        public object Resolve(Type type) => throw new NotSupportedException();

        public T Resolve<T>() => throw new NotSupportedException();

        public void Dispose()
        {
        }
    }
}

namespace Sellerix.IOC.Tests.Scanned
{
    public interface IScanned
    {
    }

    public class ScanA : IScanned
    {
    }

    public class ScanB : IScanned
    {
    }

    /// <summary>
    /// ScanC sits in the scanned namespace but doesn't implement IScanned.
    /// </summary>
    public class ScanC
    {
    }
}
