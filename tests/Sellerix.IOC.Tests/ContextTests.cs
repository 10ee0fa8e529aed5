/*
 * Specifies the container's behavior through xUnit facts: which registration wins, how singleton,
 * scoped and transient lifetimes act across parent and child contexts, how instances, factories,
 * open generics and assembly scans register, which wrappers resolve without registration, when
 * activation callbacks run, who disposes what, and how failures surface. Each fact builds its own
 * ContextBuilder, so no state is shared between them.
 */
using Sellerix.IOC.Exceptions;
using Sellerix.IOC.Tests.Scanned;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Sellerix.IOC.Tests
{
    public class ContextTests
    {
        [Fact]
        public void RegisteredClassIsBuiltWithItsGreediestConstructorAndTheLaterRegistrationWins()
        {
            var builder = new ContextBuilder();
            builder.Register<FileLog>().As<ILog>();
            // ConsoleLog is registered for ILog after FileLog, so a single ILog resolve picks it
            // while IEnumerable<ILog> still yields both.
            builder.Register(typeof(ConsoleLog)).AsInterfacesAndSelf();
            // Svc has a parameterless and an ILog constructor; the shared Log checked below shows
            // the one with more parameters is used.
            builder.Register<Svc>();
            var context = builder.Build();

            Assert.IsType<ConsoleLog>(context.Resolve<ILog>());
            Assert.Equal(2, context.Resolve<IEnumerable<ILog>>().Count());
            // A registration serves all its service types with one instance, so ConsoleLog and
            // ILog give the same object.
            Assert.Same(context.Resolve<ConsoleLog>(), context.Resolve(typeof(ILog)));
            Assert.Same(context.Resolve<ILog>(), context.Resolve<Svc>().Log);
            // FileLog doesn't implement IDisposable, so As fails at once, before any Build.
            Assert.Throws<InvalidOperationException>(() => builder.Register<FileLog>().As<IDisposable>());
        }

        [Fact]
        public void LifetimesGiveOneInstanceOnePerContextOrANewOneEachTime()
        {
            var builder = new ContextBuilder();
            builder.Register<FileLog>().AsSingleton();
            builder.Register<ConsoleLog>().AsScoped();
            builder.Register<Disposable>().AsTransient();
            var parent = builder.Build();
            // The child has no registrations of its own, so each resolve from it goes through the
            // parent's.
            var child = new ContextBuilder().UseParent(parent).Build();

            // A singleton is shared with the child, a scoped class gets one instance per context,
            // and a transient one is new on each resolve.
            Assert.Same(parent.Resolve<FileLog>(), child.Resolve<FileLog>());
            Assert.Same(parent.Resolve<ConsoleLog>(), parent.Resolve<ConsoleLog>());
            Assert.Same(child.Resolve<ConsoleLog>(), child.Resolve<ConsoleLog>());
            Assert.NotSame(parent.Resolve<ConsoleLog>(), child.Resolve<ConsoleLog>());
            Assert.NotSame(parent.Resolve<Disposable>(), parent.Resolve<Disposable>());
        }

        [Fact]
        public void RegisteredInstanceIsAlwaysReturnedActivatedAtBuildAndDisposedWithTheContext()
        {
            var instance = new Disposable();
            var activated = 0;
            var builder = new ContextBuilder();
            // This callback runs during Build, so the count is 1 before any resolve and stays 1
            // after two.
            builder.RegisterInstance(instance).OnActivated((c, o) => activated++);
            var context = builder.Build();

            Assert.Equal(1, activated);
            Assert.Same(instance, context.Resolve<Disposable>());
            Assert.Same(instance, context.Resolve<Disposable>());
            Assert.Equal(1, activated);
            context.Dispose();
            Assert.True(instance.Disposed);

            var transient = new ContextBuilder();
            // A fixed instance takes neither a transient nor a scoped lifetime; the error comes
            // when Build runs, not when the option is set.
            transient.RegisterInstance(instance).AsTransient();
            Assert.Throws<InvalidOperationException>(() => transient.Build());
            var scoped = new ContextBuilder();
            scoped.RegisterInstance(instance).AsScoped();
            Assert.Throws<InvalidOperationException>(() => scoped.Build());
        }

        [Fact]
        public void FactoryGetsTheContextAndIsCalledAsItsLifetimeSays()
        {
            var calls = 0;
            IContext given = null;
            var builder = new ContextBuilder();
            builder.Register<ILog>(c =>
            {
                calls++;
                given = c;
                return new FileLog();
            }).AsTransient();
            builder.Register(c => new Svc(c.Resolve<ILog>()));
            var context = builder.Build();

            Assert.NotSame(context.Resolve<ILog>(), context.Resolve<ILog>());
            Assert.Same(context, given);
            Assert.Same(context.Resolve<Svc>(), context.Resolve<Svc>());
            // Calls total 3: two from the transient resolves, and one when the Svc factory, run
            // once under the default lifetime, resolves ILog.
            Assert.Equal(3, calls);
        }

        [Fact]
        public void OpenGenericsAreClosedOverTheRequestedTypeAndKeepTheirLifetime()
        {
            var builder = new ContextBuilder();
            builder.Register<FileLog>().As<ILog>();
            // Repo<> is closed over the requested argument, so IRepo<int> yields Repo<int> with
            // its ILog filled by FileLog.
            builder.RegisterGeneric(typeof(Repo<>)).As(typeof(IRepo<>));
            // A second registration of Repo<> as itself and transient: Repo<int> resolved directly
            // is new each time, while IRepo<int> keeps one instance.
            builder.RegisterGeneric(typeof(Repo<>)).AsTransient();
            // The factory receives the closed type's arguments, here string for IList<string>, and
            // builds List<string> from them.
            builder.RegisterGeneric((c, args) => Activator.CreateInstance(typeof(List<>).MakeGenericType(args))).As(typeof(IList<>));
            var context = builder.Build();

            var repo = Assert.IsType<Repo<int>>(context.Resolve<IRepo<int>>());
            Assert.IsType<FileLog>(repo.Log);
            Assert.Same(repo, context.Resolve<IRepo<int>>());
            Assert.IsType<Repo<string>>(context.Resolve<IRepo<string>>());
            Assert.NotSame(context.Resolve<Repo<int>>(), context.Resolve<Repo<int>>());
            var list = Assert.IsType<List<string>>(context.Resolve<IList<string>>());
            Assert.Same(list, context.Resolve<IList<string>>());
            // An open generic takes only open service types: a closed IRepo<int> gives
            // ArgumentException, and an open type Repo<> doesn't implement gives
            // InvalidOperationException.
            Assert.Throws<ArgumentException>(() => builder.RegisterGeneric(typeof(Repo<>)).As(typeof(IRepo<int>)));
            Assert.Throws<InvalidOperationException>(() => builder.RegisterGeneric(typeof(Repo<>)).As(typeof(IList<>)));
        }

        [Fact]
        public void AssemblyScanRegistersTheFilteredClasses()
        {
            var activated = 0;
            var builder = new ContextBuilder();
            // The first scan keeps the fixture namespace, drops ScanB, binds to IScanned as
            // transient and counts activations; the second registers only ScanC with default
            // settings.
            builder.RegisterAssemblyTypes(typeof(ScanA).Assembly)
                .Where(t => t.Namespace == typeof(ScanA).Namespace)
                .Except<ScanB>()
                .As<IScanned>()
                .AsTransient()
                .OnActivated((c, o) => activated++);
            builder.RegisterAssemblyTypes(typeof(ScanA).Assembly).Where(t => t == typeof(ScanC));
            var context = builder.Build();

            Assert.IsType<ScanA>(Assert.Single(context.Resolve<IEnumerable<IScanned>>()));
            Assert.NotSame(context.Resolve<IScanned>(), context.Resolve<IScanned>());
            Assert.Same(context.Resolve<ScanC>(), context.Resolve<ScanC>());
            // The 3 is one ScanA from the enumeration plus two from the pair of IScanned resolves;
            // the ScanC resolves add nothing.
            Assert.Equal(3, activated);
        }

        [Fact]
        public void EnumerableFuncAndLazyAreResolvedImplicitly()
        {
            var builder = new ContextBuilder();
            builder.Register<FileLog>().As<ILog>();
            builder.Register<ConsoleLog>().As<ILog>().AsTransient();
            builder.Register<Holder>();
            var context = builder.Build();

            // Holder asks for IEnumerable, Func and Lazy of ILog, none of them registered; the
            // container supplies each.
            var holder = context.Resolve<Holder>();
            // Enumeration lists the latest registration first.
            Assert.Equal(new[] { typeof(ConsoleLog), typeof(FileLog) }, holder.Logs.Select(l => l.GetType()));
            // An unregistered type enumerates as empty rather than throwing.
            Assert.Empty(context.Resolve<IEnumerable<Svc>>());
            // Each Func call resolves again, and ILog maps to the transient ConsoleLog, so two
            // calls give two objects.
            Assert.NotSame(holder.Func(), holder.Func());
            Assert.False(holder.Lazy.IsValueCreated);
            Assert.IsType<ConsoleLog>(holder.Lazy.Value);
        }

        [Fact]
        public void ChildResolvesItsOwnRegistrationsFirstThenTheParents()
        {
            var parentBuilder = new ContextBuilder();
            parentBuilder.Register<FileLog>().As<ILog>();
            parentBuilder.Register<Svc>();
            parentBuilder.Register<Disposable>().AsScoped();
            var parent = parentBuilder.Build();
            var childBuilder = new ContextBuilder().UseParent(parent);
            childBuilder.Register<ConsoleLog>().As<ILog>();
            var child = childBuilder.Build();

            Assert.IsType<ConsoleLog>(child.Resolve<ILog>());
            // Svc comes from the parent and keeps the parent's instance, built with the parent's
            // FileLog, not the child's ConsoleLog.
            Assert.Same(parent.Resolve<Svc>(), child.Resolve<Svc>());
            Assert.IsType<FileLog>(child.Resolve<Svc>().Log);
            // The child's registrations come before the parent's.
            Assert.Equal(new[] { typeof(ConsoleLog), typeof(FileLog) }, child.Resolve<IEnumerable<ILog>>().Select(l => l.GetType()));
            var parentScoped = parent.Resolve<Disposable>();
            // The parent's scoped registration yields a separate instance in the child, and the
            // child's enumeration holds only that one, the same on the next call.
            var childScoped = Assert.Single(child.Resolve<IEnumerable<Disposable>>());
            Assert.NotSame(parentScoped, childScoped);
            Assert.Same(childScoped, Assert.Single(child.Resolve<IEnumerable<Disposable>>()));
            // UseParent refuses ForeignContext, an IContext implemented outside the library.
            Assert.Throws<ArgumentException>(() => new ContextBuilder().UseParent(new ForeignContext()));
        }

        [Fact]
        public void OnActivatedRunsOnceForEachCreatedInstanceAndItsDependencies()
        {
            int log = 0, svc = 0, repo = 0;
            var builder = new ContextBuilder();
            builder.Register<ILog>(c => new FileLog()).AsTransient().OnActivated((c, o) => log++);
            builder.Register<Svc>().OnActivated((c, o) => svc++);
            builder.RegisterGeneric(typeof(Repo<>)).As(typeof(IRepo<>)).AsTransient().OnActivated((c, o) => repo++);
            var context = builder.Build();

            context.Resolve<Svc>();
            context.Resolve<IRepo<int>>();
            new ContextBuilder().UseParent(context).Build().Resolve<IEnumerable<ILog>>();
            // log reaches 3: once for Svc's ILog argument, once for Repo<int>'s, and once when the
            // child's enumeration runs the parent's transient factory; Svc and the repo are each
            // created once.
            Assert.Equal((3, 1, 1), (log, svc, repo));
        }

        [Fact]
        public void ChildDisposesWhatItCreatedAndLeavesTheParentsObjects()
        {
            var builder = new ContextBuilder();
            builder.Register<Disposable>().AsScoped();
            var parent = builder.Build();
            var child = new ContextBuilder().UseParent(parent).Build();
            var parentOwned = parent.Resolve<Disposable>();
            var childOwned = child.Resolve<Disposable>();

            // Disposing the child disposes the scoped instance it created and leaves the parent's
            // until the parent is disposed.
            child.Dispose();
            Assert.True(childOwned.Disposed);
            Assert.False(parentOwned.Disposed);
            parent.Dispose();
            Assert.True(parentOwned.Disposed);
        }

        [Fact]
        public void MissingTypeOrDependencyThrowsTypeResolutionException()
        {
            var builder = new ContextBuilder();
            builder.Register<Svc>();
            var context = builder.Build();

            // Svc's greediest constructor needs the unregistered ILog, and its parameterless one
            // isn't tried instead; an unregistered FileLog names itself as missing.
            foreach (var (type, missing) in new[] { (typeof(Svc), typeof(ILog)), (typeof(FileLog), typeof(FileLog)) })
            {
                var ex = Assert.Throws<TypeResolutionException>(() => context.Resolve(type));
                Assert.Equal(missing, Assert.IsType<MissingDependencyException>(ex.InnerException).DependencyType);
            }
        }
    }
}
