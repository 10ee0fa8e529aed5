/*
 * Registers an open generic implementation type under one or more open generic service types. As
 * rejects closed types, can check that the implementation matches each service type through an
 * implemented interface or its own generic base chain, and records each service type once. Build
 * then wraps the collected types, lifetime scope and activation callback into a single
 * GenericTypeRegistration.
 */
using System;
using System.Linq;

namespace Sellerix.IOC
{
    public class GenericTypeRegistrationBuilder : TypeRegistrationBuilder, IRegistrationBuilder
    {
        public GenericTypeRegistrationBuilder(Type type)
            : base(type)
        {
        }

        public override TypeRegistrationBuilder As(Type type)
        {
            #region Local Functions

            // Compares by generic definition as well as by equality: for Repo<T> implementing
            // IRepo<T>, the interface IRepo<T> reports IRepo<> as its definition, so
            // As(typeof(IRepo<>)) matches.
            bool IsImplementingInterface(Type @interface)
            {
                foreach (var implementedInterface in _type.GetInterfaces())
                {
                    if (implementedInterface == @interface)
                    {
                        return true;
                    }

                    if (
                        implementedInterface.IsGenericType &&
                        implementedInterface.GetGenericTypeDefinition() == @interface
                    )
                    {
                        return true;
                    }
                }

                // The type itself and its open generic base classes match by their definitions too.
                for (var baseType = _type; baseType != null; baseType = baseType.BaseType)
                {
                    if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == @interface)
                    {
                        return true;
                    }
                }

                return false;
            }

            #endregion

            // Closed types are rejected even when verification is turned off.
            if (!type.IsGenericTypeDefinition)
            {
                throw new ArgumentException($"Type {type} must be open generic type", nameof(type));
            }

            if (VerifyImplementationTypes && !IsImplementingInterface(type))
            {
                throw new InvalidOperationException($"Type {_type} can't be used as {type} implementation");
            }

            // Repeated calls with the same type keep a single entry.
            if (!_implementedTypes.Contains(type))
            {
                _implementedTypes.Add(type);
            }

            return this;
        }

        IRegistration[] IRegistrationBuilder.Build()
        {
            // When As was never called, the implementation type is registered as itself.
            var interfaceTypes = _implementedTypes.Count == 0 ? new[] {_type} : _implementedTypes.ToArray();

            return new[] {new GenericTypeRegistration(_type, interfaceTypes, _lifetimeScope, _onActivate)};
        }
    }
}
