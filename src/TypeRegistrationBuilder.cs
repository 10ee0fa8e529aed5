/*
 * Fluent builder for registering one type: it records service types, a lifetime and an activation
 * callback, and Build turns them into a single TypeRegistration. Derived builders reuse the same
 * settings and supply their own Build.
 */
using System;
using System.Collections.Generic;

namespace Sellerix.IOC
{
    public class TypeRegistrationBuilder : IRegistrationBuilder
    {
        protected readonly Type _type;
        /// <summary>
        /// Keeps the enum's default value when no lifetime method is called.
        /// </summary>
        protected LifetimeScope _lifetimeScope;
        protected Action<IContext, object> _onActivate;
        protected virtual bool VerifyImplementationTypes => true;
        /// <summary>
        /// Service types in insertion order; only As() removes duplicates.
        /// </summary>
        protected List<Type> _implementedTypes = new List<Type>();

        public TypeRegistrationBuilder(Type type)
        {
            _type = type;
        }

        public TypeRegistrationBuilder As<T>()
        {
            return As(typeof(T));
        }

        public virtual TypeRegistrationBuilder As(Type type)
        {
            // Rejects a service type that the registered type cannot be assigned to, unless a
            // derived builder turns the check off.
            if(VerifyImplementationTypes && !type.IsAssignableFrom(_type))
            {
                throw new InvalidOperationException($"Type {_type} can't be used as {type} implementation");
            }

            if (!_implementedTypes.Contains(type))
            {
                _implementedTypes.Add(type);
            }

            return this;
        }

        public TypeRegistrationBuilder AsSelf()
        {
            _implementedTypes.Add(_type);
            return this;
        }

        public TypeRegistrationBuilder AsInterfacesAndSelf()
        {
            _implementedTypes.Add(_type);
            // The type itself comes first, then every interface it implements, including inherited
            // ones.
            _implementedTypes.AddRange(_type.GetInterfaces());
            return this;
        }

        public TypeRegistrationBuilder AsInterfaces()
        {
            _implementedTypes.AddRange(_type.GetInterfaces());
            return this;
        }

        public TypeRegistrationBuilder AsTransient()
        {
            _lifetimeScope = LifetimeScope.Transient;
            return this;
        }

        public TypeRegistrationBuilder AsSingleton()
        {
            _lifetimeScope = LifetimeScope.Singleton;
            return this;
        }

        public TypeRegistrationBuilder AsScoped()
		{
            _lifetimeScope = LifetimeScope.Scoped;
            return this;
        }

        public TypeRegistrationBuilder OnActivated(Action<IContext, object> activate)
        {
            _onActivate = activate;
            return this;
        }

        IRegistration[] IRegistrationBuilder.Build()
        {
            // With no service types chosen, the type is registered as itself.
            var implTypes = _implementedTypes.Count == 0 ?
                new[] { _type } : _implementedTypes.ToArray();

            return new IRegistration[]
            {
                new TypeRegistration(_type, implTypes, _lifetimeScope, _onActivate)
            };
        }       
    }
}
