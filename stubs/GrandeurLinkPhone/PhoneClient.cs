// Stands in for the phone companion app, which cannot be had here: a console phone that speaks the
// host's protocol with the Core's own classes, so that the host can be driven and tested.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GrandeurLink.Core;

namespace GrandeurLink.Phone;

public sealed class PhoneClient : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly SessionCrypto _crypto;
    private readonly string _trustFile;
    private readonly SemaphoreSlim _writes = new(1, 1);

    private PhoneClient(TcpClient tcp, SessionCrypto crypto, string trustFile) => (_tcp, _crypto, _trustFile) = (tcp, crypto, trustFile);

    public string PairingCode => _crypto.PairingCode;

    /// <summary>Connects and runs the handshake, resuming with the trust file's material when it exists.</summary>
    public static async Task<PhoneClient> ConnectAsync(string host, int port, string deviceName, string trustFile)
    {
        using var trust = File.Exists(trustFile) ? JsonDocument.Parse(File.ReadAllBytes(trustFile)) : null;
        var trustedId = trust?.RootElement.GetProperty("trustedId").GetString();
        var tcp = new TcpClient { NoDelay = true };
        await tcp.ConnectAsync(host, port);
        var stream = tcp.GetStream();
        using var identity = new EphemeralIdentity();
        var commit = new Dictionary<string, object> { ["type"] = "commit", ["version"] = 2, ["deviceName"] = deviceName,
            ["commitment"] = Convert.ToBase64String(SessionCrypto.Commitment("client", identity.PublicKey, identity.Nonce, trustedId)) };
        if (trustedId is not null) commit["trustedId"] = trustedId;
        await WireFraming.WriteAsync(stream, JsonSerializer.SerializeToUtf8Bytes(commit), default);
        using var hostCommit = ProtocolJson.Parse(await WireFraming.ReadAsync(stream, 4096, default), 4096);
        var hostCommitment = SessionCrypto.DecodeBase64(ProtocolJson.String(hostCommit.RootElement, "commitment", 44), 32);
        var hello = new { type = "hello", version = 2, publicKey = Convert.ToBase64String(identity.PublicKey), nonce = Convert.ToBase64String(identity.Nonce) };
        await WireFraming.WriteAsync(stream, JsonSerializer.SerializeToUtf8Bytes(hello), default);
        using var hostHello = ProtocolJson.Parse(await WireFraming.ReadAsync(stream, 4096, default), 4096);
        var hostKey = SessionCrypto.DecodeBase64(ProtocolJson.String(hostHello.RootElement, "publicKey", 88), 65);
        var hostNonce = SessionCrypto.DecodeBase64(ProtocolJson.String(hostHello.RootElement, "nonce", 44), 32);
        if (!SessionCrypto.Commitment("server", hostKey, hostNonce, trustedId).SequenceEqual(hostCommitment))
            throw new ProtocolException("The host's key does not match its commitment.");
        return new PhoneClient(tcp, SessionCrypto.Derive(identity, hostKey, hostNonce, trustedId, false), trustFile);
    }

    public async Task SendAsync(object message)
    {
        await _writes.WaitAsync();
        try { await WireFraming.WriteAsync(_tcp.GetStream(), _crypto.Seal(1, JsonSerializer.SerializeToUtf8Bytes(message)), default); }
        finally { _writes.Release(); }
    }

    /// <summary>The next record's kind and content.</summary>
    public async Task<(byte Kind, byte[] Content)> ReceiveAsync()
    {
        var plain = _crypto.Open(await WireFraming.ReadAsync(_tcp.GetStream(), 8 * 1024 * 1024, default));
        return (plain[0], plain.Skip(1).ToArray());
    }

    /// <summary>
    /// Answers as the phone app does by itself: confirms a pairing, proves its trust, keeps new trust
    /// material, selects acknowledged video and acknowledges numbered frames. Gives the control
    /// message, or null for a frame.
    /// </summary>
    public async Task<JsonDocument?> HandleAsync((byte Kind, byte[] Content) record)
    {
        if (record.Kind == 3) await SendAsync(new { type = "frameAck", id = BinaryPrimitives.ReadInt64BigEndian(record.Content) });
        if (record.Kind != 1) return null;
        var message = ProtocolJson.Parse(record.Content, 8192);
        var root = message.RootElement;
        switch (ProtocolJson.String(root, "type", 32))
        {
            case "pairRequired": await SendAsync(new { type = "confirm" }); break;
            case "approved": await SendAsync(new { type = "videoReady", mode = "jpeg-ack-v1" }); break;
            case "trusted": File.WriteAllBytes(_trustFile, record.Content); break;
            case "trustChallenge":
                using (var trust = JsonDocument.Parse(File.ReadAllBytes(_trustFile)))
                {
                    var secret = SessionCrypto.DecodeBase64(ProtocolJson.String(trust.RootElement, "trustSecret", 44), 32);
                    if (!_crypto.VerifyTrustProof(secret, "host", SessionCrypto.DecodeBase64(ProtocolJson.String(root, "proof", 44), 32)))
                        throw new ProtocolException("The host could not prove it knows this phone.");
                    await SendAsync(new { type = "resume", proof = Convert.ToBase64String(_crypto.TrustProof(secret, "client")) });
                }
                break;
        }
        return message;
    }

    public void Dispose()
    {
        _tcp.Dispose();
        _crypto.Dispose();
    }

    /// <summary>GrandeurLinkPhone HOST PORT DEVICE-NAME TRUST-FILE; each JSON line typed is sent as a control message.</summary>
    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("usage: GrandeurLinkPhone HOST PORT DEVICE-NAME TRUST-FILE");
            return 2;
        }
        using var phone = await ConnectAsync(args[0], int.Parse(args[1]), args[2], args[3]);
        var frameFile = Path.ChangeExtension(args[3], ".frame.jpg");
        _ = Task.Run(async () =>
        {
            while (Console.ReadLine() is { } line)
                try { using var typed = JsonDocument.Parse(line); await phone.SendAsync(typed.RootElement); }
                catch (Exception error) { Console.WriteLine($"not sent: {error.Message}"); }
        });
        try
        {
            while (true)
            {
                var record = await phone.ReceiveAsync();
                using var message = await phone.HandleAsync(record);
                if (message is not null)
                {
                    Console.WriteLine(Encoding.UTF8.GetString(record.Content));
                    var type = message.RootElement.GetProperty("type").GetString();
                    if (type == "pairRequired") Console.WriteLine($"pairing code {phone.PairingCode}");
                    // Keep-alive: the host ends a session that says nothing for 35 seconds.
                    if (type == "approved") _ = Task.Run(async () => { while (true) { await Task.Delay(10000); await phone.SendAsync(new { type = "ping" }); } });
                    continue;
                }
                var id = record.Kind == 3 ? BinaryPrimitives.ReadInt64BigEndian(record.Content) : 0;
                var jpeg = record.Content.Skip(record.Kind == 3 ? 8 : 0).ToArray();
                File.WriteAllBytes(frameFile, jpeg);
                Console.WriteLine($"frame {id}: {jpeg.Length} bytes written to {frameFile}");
            }
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException)
        {
            Console.WriteLine($"The host closed the connection: {error.Message}");
            return 0;
        }
    }
}
