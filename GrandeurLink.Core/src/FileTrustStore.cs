using System.Text.Json;

namespace GrandeurLink.Core;

/// <summary>Keeps the trusted devices in one JSON file; a missing file is an empty store.</summary>
public sealed class FileTrustStore(string path) : ITrustStore
{
    private readonly object _sync = new();

    public Task<TrustedDevice?> GetAsync(string id, CancellationToken cancellationToken) =>
        Task.FromResult<TrustedDevice?>(Load().FirstOrDefault(device => device.Id == id));

    /// <summary>
    /// Any stored record with the same id is replaced, so ids stay unique; the saved device moves
    /// to the end of the list.
    /// </summary>
    public Task SaveAsync(TrustedDevice device, CancellationToken cancellationToken) =>
        Change(devices => devices.Where(saved => saved.Id != device.Id).Append(device));

    public Task DeleteAsync(string id, CancellationToken cancellationToken) =>
        Change(devices => devices.Where(saved => saved.Id != id));

    public Task<IReadOnlyList<TrustedDevice>> ListAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<TrustedDevice>>(Load());

    private List<TrustedDevice> Load()
    {
        // Reads take the same lock as Change, so within this instance a read never sees a
        // half-written file. A file holding JSON null loads as empty.
        lock (_sync)
            return File.Exists(path) ? JsonSerializer.Deserialize<List<TrustedDevice>>(File.ReadAllBytes(path)) ?? [] : [];
    }

    private Task Change(Func<List<TrustedDevice>, IEnumerable<TrustedDevice>> change)
    {
        lock (_sync)
        {
            // The read, the change and the write happen under one lock, so concurrent saves and
            // deletes on this instance never lose each other's updates.
            var devices = change(Load()).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(devices));
        }
        return Task.CompletedTask;
    }
}
