/*
 * Collects registration builders and turns them into a Context. Each Register... method inserts
 * its builder at the front and returns it for further fluent configuration, which is read only
 * when Build runs. Build flattens all builders into one registration array, newest first, creates
 * the context with the optional parent, and then runs build-time activation for the registrations
 * that support it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Sellerix.IOC
{
    public class ContextBuilder
    {
        /// <summary>
        /// Newest first, so when two registrations serve the same type, the context picks the one
        /// registered last.
        /// </summary>
        private List<IRegistrationBuilder> _registrations = new List<IRegistrationBuilder>();
        private IContextInner _parentContext;

        public TypeRegistrationBuilder Register<T>()
        {
            return Register(typeof(T));
        }

        public TypeRegistrationBuilder RegisterInstance<T>(T instance)
        {
            var builder = new InstanceRegistrationBuilder<T>(instance);
            _registrations.Insert(0, builder);
            return builder;
        }

        public TypeRegistrationBuilder Register<T>(Func<IContext, T> factory)
        {
            var builder = new TypeRegistrationBuilder<T>(factory);
            _registrations.Insert(0, builder);
            return builder;
        }

        public TypeRegistrationBuilder Register(Type type)
        {
            var builder = new TypeRegistrationBuilder(type);
            _registrations.Insert(0, builder);
            return builder;
        }

        public AssemblyRegistrationBuilder RegisterAssemblyTypes(params Assembly[] assemblies)
        {
            var builder = new AssemblyRegistrationBuilder(assemblies);
            _registrations.Insert(0, builder);
            return builder;
        }

        public ContextBuilder UseParent(IContext context)
        {
            // Only a context that implements IContextInner can be a parent; any other IContext is
            // rejected with an ArgumentException.
            _parentContext = context as IContextInner
                ?? throw new ArgumentException($"{context.GetType()} can't be used as parent context");
            return this;
        }

        public IContext Build()
        {
            var registrations = _registrations
                .SelectMany(r => r.Build())
                .ToArray();

            var context = new Context(registrations, _parentContext);

            foreach (var r in registrations)
            {
                // Instance registrations run their OnActivated callback here, once, against the
                // new context, because their Resolve never queues one.
                if (r is IActivatableOnBuild a)
                {
                    a.RunInitialActivation(context);
                }
            }

            return context;
        }

        public TypeRegistrationBuilder RegisterGeneric(Type type)
        {
            var builder = new GenericTypeRegistrationBuilder(type);
            _registrations.Insert(0, builder);
            return builder;
        }

        public TypeRegistrationBuilder RegisterGeneric(Func<IContext, Type[], object> factory)
        {
            var builder = new GenericFactoryRegistrationBuilder(factory);
            _registrations.Insert(0, builder);
            return builder;
        }
    }
}
