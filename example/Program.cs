/*
 * Builds a small container and resolves from it: a class bound to an interface, a ready instance,
 * a factory for a plain string and an open generic closed on demand. Greeter's clock comes from
 * the registered instance and its string argument from the string factory. The context is built
 * once and disposed by the using block after the resolves.
 */
using System;
using System.Collections.Generic;

namespace Sellerix.IOC.Example
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    public class SystemClock : IClock
    {
        public DateTime Now => DateTime.Now;
    }

    public interface IGreeter
    {
        string Greet();
    }

    public class Greeter : IGreeter
    {
        private readonly IClock _clock;
        private readonly string _name;

        public Greeter(IClock clock, string name)
        {
            _clock = clock;
            _name = name;
        }

        public string Greet() => $"Hello, {_name}, it is {_clock.Now:T}";
    }

    public interface IRepository<T>
    {
        List<T> Items { get; }
    }

    public class Repository<T> : IRepository<T>
    {
        public List<T> Items { get; } = new List<T>();
    }

    public static class Program
    {
        public static void Main()
        {
            var builder = new ContextBuilder();
            builder.Register<Greeter>().As<IGreeter>();
            builder.RegisterInstance<IClock>(new SystemClock());
            // Registers a factory for string, which is what fills Greeter's name parameter, so the
            // greeting reads Hello, world.
            builder.Register(c => "world");
            builder.RegisterGeneric(typeof(Repository<>)).As(typeof(IRepository<>));

            using (var context = builder.Build())
            {
                var greeter = context.Resolve<IGreeter>();
                Console.WriteLine($"IGreeter: {greeter.GetType().Name} says \"{greeter.Greet()}\"");
                Console.WriteLine($"IClock: {context.Resolve<IClock>().GetType().Name}");

                // Under the default lifetime the tests show, both resolves of IRepository<int>
                // return the same repository, so the second one sees the 42 and the line prints 1
                // item(s).
                context.Resolve<IRepository<int>>().Items.Add(42);
                var repository = context.Resolve<IRepository<int>>();
                Console.WriteLine($"IRepository<int>: {repository.GetType().Name} holding {repository.Items.Count} item(s)");
            }
        }
    }
}
