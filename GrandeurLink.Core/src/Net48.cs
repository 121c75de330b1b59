#if NETFRAMEWORK
using System.Net.Sockets;

namespace GrandeurLink.Core;

/// <summary>.NET Framework lacks PeriodicTimer; this one ticks a period after each wait begins.</summary>
internal sealed class PeriodicTimer(TimeSpan period) : IDisposable
{
    public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken)
    {
        await Task.Delay(period, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public void Dispose() { }
}

internal static class TcpListenerExtensions
{
    /// <summary>Cancellation stops the listener, which ends the pending accept.</summary>
    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken cancellationToken)
    {
        using (cancellationToken.Register(listener.Stop))
            return await listener.AcceptTcpClientAsync().ConfigureAwait(false);
    }
}
#endif
