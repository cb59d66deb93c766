/*
 * Sealed exception whose constructor passes a message and an optional inner exception to
 * Exception.
 */
using System;

namespace Caldevel.Update;

public sealed class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
