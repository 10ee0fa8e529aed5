/*
 * Exception for a type that could not be supplied; the type is kept as a property and is also
 * named in the message.
 */
using System;

namespace Sellerix.IOC.Exceptions
{
    public class MissingDependencyException : Exception
    {
        public Type DependencyType { get; }

        public MissingDependencyException(Type dependencyType)
            : base($"Type {dependencyType} not found in Context")
        {
            DependencyType = dependencyType;
        }
    }
}
