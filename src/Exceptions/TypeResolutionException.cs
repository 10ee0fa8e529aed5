/*
 * A sealed exception that only passes a message and an inner exception to the base class, adding
 * no members.
 */
using System;

namespace Sellerix.IOC.Exceptions
{
    public sealed class TypeResolutionException : Exception
    {
        public TypeResolutionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
