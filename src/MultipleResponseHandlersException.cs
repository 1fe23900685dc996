using System;

/// <summary>
/// Raised when more than one module owns the topic of a message.
/// </summary>
public class MultipleResponseHandlersException : Exception
{
    public MultipleResponseHandlersException(string message) : base(message)
    {
    }
}
