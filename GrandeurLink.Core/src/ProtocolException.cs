/*
 * Defines an IOException subtype that takes only a message, so IOException handlers also catch it.
 */
namespace GrandeurLink.Core;

public sealed class ProtocolException : IOException
{
    public ProtocolException(string message) : base(message)
    {
    }
}
