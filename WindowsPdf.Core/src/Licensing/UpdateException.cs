/*
 * Defines the exception for update failures, which carries only a message.
 */
using System;

namespace Licensing;

public sealed class UpdateException : Exception
{
    public UpdateException(string message)
        : base(message)
    {
    }
}
