/*
 * Turns a factory that gets the context and the requested generic type arguments into one
 * GenericFactoryRegistration with the collected service types, lifetime and activation callback.
 */
using System;

namespace Sellerix.IOC
{
    public class GenericFactoryRegistrationBuilder : TypeRegistrationBuilder, IRegistrationBuilder
    {
        private readonly Func<IContext, Type[], object> _factory;

        /// <summary>
        /// Off because the base holds object, not whatever type the factory will build.
        /// </summary>
        protected override bool VerifyImplementationTypes => false;

        public GenericFactoryRegistrationBuilder(Func<IContext, Type[], object> factory)
            : base(typeof(object))
        {
            _factory = factory;
        }

        IRegistration[] IRegistrationBuilder.Build()
        {
            var interfaceTypes = _implementedTypes.Count == 0 ? Array.Empty<Type>() : _implementedTypes.ToArray();

            return new[] {new GenericFactoryRegistration(_factory, interfaceTypes, _lifetimeScope, _onActivate)};
        }
    }
}
