/*
 * Bundles a session id, a device name and a code into one request.
 */
namespace GrandeurLink.Core;

public sealed record PairingRequest(Guid SessionId, string DeviceName, string Code);
