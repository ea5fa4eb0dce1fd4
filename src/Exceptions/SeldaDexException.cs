/*
 * Exception type with the three usual constructors: no arguments, a message, or a message and an
 * inner exception.
 */
namespace QuaraRel.Deploy.Core.Exceptions;

public sealed class SeldaDexException : Exception
{
    public SeldaDexException(string message)
        : base(message)
    {

    }

    public SeldaDexException()
    {
    }

    public SeldaDexException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
