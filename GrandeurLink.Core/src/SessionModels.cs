/*
 * Holds session details with an optional trusted id, and trusted devices with secret bytes and a
 * creation time.
 */
namespace GrandeurLink.Core;

public sealed record HostSessionInfo(Guid SessionId, string DeviceName, string? TrustedId);

public sealed record TrustedDevice(string Id, string Name, byte[] Secret, DateTimeOffset CreatedAt);
