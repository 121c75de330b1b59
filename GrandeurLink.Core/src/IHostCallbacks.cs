namespace GrandeurLink.Core;

/// <summary>The program's side of the host. Calls arrive on the host's threads.</summary>
public interface IHostCallbacks
{
    void StatusChanged(string status);
    void SessionChanged(HostSessionInfo? session);
    void PairingCodeChanged(PairingRequest request);
    Task<bool> ApprovePairingAsync(PairingRequest request, CancellationToken cancellationToken);
    Task DispatchInputAsync(InputCommand command, CancellationToken cancellationToken);
}
