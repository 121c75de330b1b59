namespace GrandeurLink.Core;

/// <summary>The phones that may resume without pairing again; GetAsync gives null for an unknown id.</summary>
public interface ITrustStore
{
    Task<TrustedDevice?> GetAsync(string id, CancellationToken cancellationToken);
    Task SaveAsync(TrustedDevice device, CancellationToken cancellationToken);
    Task DeleteAsync(string id, CancellationToken cancellationToken);
    Task<IReadOnlyList<TrustedDevice>> ListAsync(CancellationToken cancellationToken);
}
