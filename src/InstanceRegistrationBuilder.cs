/*
 * Builds a single InstanceRegistration for a pre-built object and enforces the Singleton lifetime.
 */
using System;

namespace Sellerix.IOC
{
    public class InstanceRegistrationBuilder<T> : TypeRegistrationBuilder, IRegistrationBuilder
    {
        private readonly T _instance;

        /// <summary>
        /// The base class receives the runtime type, so As() checks assignability against the
        /// object's actual class.
        /// </summary>
        public InstanceRegistrationBuilder(T instance)
            : base(instance.GetType())
        {
            _instance = instance;
        }

        IRegistration[] IRegistrationBuilder.Build()
        {
            // Without any As call, the service type defaults to the static type T rather than the
            // runtime type.
            var implTypes = _implementedTypes.Count == 0 ?
               new[] { typeof(T) } : _implementedTypes.ToArray();

            // Only Singleton is accepted; any other lifetime on the builder makes Build throw.
            if (_lifetimeScope != LifetimeScope.Singleton)
            {
                throw new InvalidOperationException(
                    $"Instance could be registered as Singleton only! Cant build registration for {typeof(T)}");
            }

            return new IRegistration[]
            {
                new InstanceRegistration<T>(_instance, implTypes, _lifetimeScope, _onActivate)
            };
        }
    }
}
