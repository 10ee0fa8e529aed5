/*
 * Configures a factory-based registration for T and builds one FactoryRegistration from it.
 */
using System;

namespace Sellerix.IOC
{
    public class TypeRegistrationBuilder<T> : TypeRegistrationBuilder, IRegistrationBuilder
    {
        private readonly Func<IContext, T> _factory;
        /// <summary>
        /// As() skips the assignability check, since T is only the factory's declared return type.
        /// </summary>
        protected override bool VerifyImplementationTypes => false;

        public TypeRegistrationBuilder(Func<IContext, T> factory)
            : base(typeof(T))
        {
            _factory = factory;
        }

        IRegistration[] IRegistrationBuilder.Build()
        {
            // Without any As call, the registration serves T itself.
            var implTypes = _implementedTypes.Count == 0 ?
               new[] { typeof(T) } : _implementedTypes.ToArray();

            return new IRegistration[]
            {
                new FactoryRegistration<T>(_factory, implTypes, _lifetimeScope, _onActivate)
            };
        }
    }
}
