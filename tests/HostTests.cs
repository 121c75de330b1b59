using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.Json;
using GrandeurLink.Core;
using GrandeurLink.Phone;
using Xunit;

namespace GrandeurLink.Tests;

/// <summary>Each test runs its own host on loopback and drives it with the phone stand-in's client.</summary>
public sealed class HostTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, store, host and
    /// callbacks.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly Callbacks _callbacks = new();
    private FileTrustStore _store = null!;
    private HostServer _host = null!;

    public async Task InitializeAsync()
    {
        _store = new FileTrustStore(Path.Combine(_folder, "trusted.json"));
        // Port 0 is passed, so clients connect through ListeningPort rather than a fixed number.
        _host = new HostServer(new HostOptions("Test PC", 0, IPAddress.Loopback), _store, _callbacks);
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before the folder goes, and the recursive delete also removes the
        // per-phone files that ConnectAsync puts there.
        await _host.DisposeAsync();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task ApprovedPairingShowsOneCodeAndSavesTheDevice()
    {
        using var phone = await PairAsync();
        Assert.Equal(phone.PairingCode, _callbacks.Approved.Single().Code);
        var device = Assert.Single(await _store.ListAsync(default));
        Assert.Equal("Test phone", device.Name);
        Assert.Equal(device.Id, _host.CurrentSession!.TrustedId);
    }

    [Fact]
    public async Task DeclinedPairingIsDeniedAndSavesNothing()
    {
        _callbacks.Approve = false;
        using var phone = await ConnectAsync();
        await Next(phone, "pairRequired", handle: true);
        await Next(phone, "denied");
        await Assert.ThrowsAsync<EndOfStreamException>(() => phone.ReceiveAsync());
        Assert.Empty(await _store.ListAsync(default));
    }

    [Fact]
    public async Task TrustedPhoneResumesWithoutAskingAndWrongProofIsRefused()
    {
        (await PairAsync()).Dispose();
        await Task.Delay(2100);
        using (var phone = await ConnectAsync())
        {
            await Next(phone, "trustChallenge", handle: true);
            await Next(phone, "approved");
            await Next(phone, "status");
            Assert.Single(_callbacks.Approved);
            Assert.NotNull(_host.CurrentSession);
        }
        await Task.Delay(2100);
        // The impostor leaves the challenge unanswered and sends a made-up proof, so the host
        // drops the connection without a new approval.
        using var impostor = await ConnectAsync();
        await Next(impostor, "trustChallenge");
        await impostor.SendAsync(new { type = "resume", proof = Convert.ToBase64String(new byte[32]) });
        await Assert.ThrowsAnyAsync<IOException>(() => impostor.ReceiveAsync());
        Assert.Single(_callbacks.Approved);
    }

    [Fact]
    public async Task FramesAreBareUntilAcknowledgedModeThenNumberedTwoAtATime()
    {
        // The approved message is left unanswered here, so the host stays in bare-frame mode.
        using var phone = await PairAsync(selectVideo: false);
        await _host.PublishFrameAsync(Jpeg(1));
        Assert.Equal(Expected(0, 1), await Record(phone));
        await phone.SendAsync(new { type = "videoReady", mode = "jpeg-ack-v1" });
        // Messages are handled in order, so the pong shows videoReady was taken before the next
        // frame.
        await phone.SendAsync(new { type = "ping" });
        await Next(phone, "pong");
        // Ids start at 1: frame 2 goes out as id 1 and frame 3 as id 2, and neither is
        // acknowledged.
        for (byte n = 2; n <= 3; n++)
        {
            await _host.PublishFrameAsync(Jpeg(n));
            Assert.Equal(Expected(n - 1, n), await Record(phone));
        }
        // With ids 1 and 2 outstanding, frames 4 and 5 are held back. After the ack for id 2, the
        // next record is id 3 carrying frame 5, not frame 4.
        await _host.PublishFrameAsync(Jpeg(4));
        await Task.Delay(200);
        await _host.PublishFrameAsync(Jpeg(5));
        await phone.SendAsync(new { type = "frameAck", id = 2 });
        Assert.Equal(Expected(3, 5), await Record(phone));
        // Acknowledging id 9, which was never sent, ends the connection.
        await phone.SendAsync(new { type = "frameAck", id = 9 });
        await Assert.ThrowsAnyAsync<IOException>(() => phone.ReceiveAsync());
    }

    [Fact]
    public async Task InputIsDispatchedUntilThePermissionIsTurnedOff()
    {
        using var phone = await PairAsync();
        await phone.SendAsync(new { type = "click", button = "right", count = 2 });
        Assert.Equal(new InputCommand("click", Button: "right", Count: 2), await _callbacks.Inputs.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Turning input off sends the phone a status with the input flag and the message text.
        await _host.UpdatePermissionsAsync(true, false, "Input is off.");
        var status = await Next(phone, "status");
        Assert.False(status.GetProperty("input").GetBoolean());
        Assert.Equal("Input is off.", status.GetProperty("message").GetString());
        // A fresh source is needed because the old one already holds the click.
        _callbacks.Inputs = new();
        await phone.SendAsync(new { type = "move", dx = 5, dy = 5 });
        await phone.SendAsync(new { type = "ping" });
        // The pong shows the move was read, and the source still being incomplete shows it was not
        // dispatched.
        await Next(phone, "pong");
        Assert.False(_callbacks.Inputs.Task.IsCompleted);
    }

    [Fact]
    public async Task DisconnectForgetAndStopEndTheSession()
    {
        // Each block ends the session a different way and expects the phone's next read to fail.
        using (var phone = await PairAsync())
        {
            await _host.DisconnectAsync();
            await Assert.ThrowsAnyAsync<IOException>(() => phone.ReceiveAsync());
            Assert.Null(_host.CurrentSession);
        }
        await Task.Delay(2100);
        using (var phone = await PairAsync("Second phone"))
        {
            // Revoking the second phone closes it and removes only its record, so the first
            // phone's record is kept.
            await _host.RevokeDeviceAsync(_host.CurrentSession!.TrustedId!);
            await Assert.ThrowsAnyAsync<IOException>(() => phone.ReceiveAsync());
            Assert.Equal("Test phone", Assert.Single(await _store.ListAsync(default)).Name);
        }
        await Task.Delay(2100);
        using (var phone = await PairAsync("Third phone"))
        {
            await _host.StopAsync();
            await Assert.ThrowsAnyAsync<IOException>(() => phone.ReceiveAsync());
            Assert.False(_host.IsRunning);
            Assert.Equal("Sharing is off.", _callbacks.Statuses.Last());
        }
    }

    /// <summary>
    /// Each name gets its own state file in the test folder, so connecting again under a name
    /// brings back what that phone stored.
    /// </summary>
    private Task<PhoneClient> ConnectAsync(string name = "Test phone") =>
        PhoneClient.ConnectAsync("127.0.0.1", _host.ListeningPort, name, Path.Combine(_folder, name + ".json"));

    /// <summary>Pairs a new phone; with selectVideo, the stand-in chooses acknowledged video as the app does.</summary>
    private async Task<PhoneClient> PairAsync(string name = "Test phone", bool selectVideo = true)
    {
        var phone = await ConnectAsync(name);
        await Next(phone, "pairRequired", handle: true);
        await Next(phone, "approved", handle: selectVideo);
        await Next(phone, "trusted", handle: true);
        await Next(phone, "status");
        return phone;
    }

    private static async Task<JsonElement> Next(PhoneClient phone, string type, bool handle = false)
    {
        var (kind, content) = await phone.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(1, kind);
        if (handle) (await phone.HandleAsync((kind, content)))!.Dispose();
        // Clone lets the element outlive the parsed document.
        var message = JsonDocument.Parse(content).RootElement.Clone();
        Assert.Equal(type, message.GetProperty("type").GetString());
        return message;
    }

    private static async Task<(int, string)> Record(PhoneClient phone)
    {
        var (kind, content) = await phone.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // Base64 makes the tuples compare by value, since byte arrays compare by reference.
        return (kind, Convert.ToBase64String(content));
    }

    /// <summary>
    /// FF D8 and FF D9 are the JPEG start and end markers, and n tells the frames apart.
    /// </summary>
    private static byte[] Jpeg(byte n) => [0xFF, 0xD8, n, 0xFF, 0xD9];

    /// <summary>Frame 0 leaves as a bare JPEG (kind 2); others as kind 3, the 8-byte id first.</summary>
    private static (int, string) Expected(long id, byte n)
    {
        // For id 3 and frame 5 this gives 00 00 00 00 00 00 00 03 and then the five JPEG bytes, 13
        // in all, with kind 3.
        var content = new byte[id == 0 ? 0 : 8].Concat(Jpeg(n)).ToArray();
        if (id != 0) BinaryPrimitives.WriteInt64BigEndian(content, id);
        return (id == 0 ? 2 : 3, Convert.ToBase64String(content));
    }

    private sealed class Callbacks : IHostCallbacks
    {
        public bool Approve = true;
        public readonly List<PairingRequest> Approved = [];
        public readonly List<string> Statuses = [];
        public TaskCompletionSource<InputCommand> Inputs = new();
        public void StatusChanged(string status) { lock (Statuses) Statuses.Add(status); }
        public void SessionChanged(HostSessionInfo? session) { }
        public void PairingCodeChanged(PairingRequest request) { }
        public Task<bool> ApprovePairingAsync(PairingRequest request, CancellationToken cancellationToken)
        {
            // Every request is recorded, whatever Approve answers.
            Approved.Add(request);
            return Task.FromResult(Approve);
        }
        public Task DispatchInputAsync(InputCommand command, CancellationToken cancellationToken)
        {
            // TrySetResult keeps only the first command, and later ones are dropped until a test
            // replaces Inputs.
            Inputs.TrySetResult(command);
            return Task.CompletedTask;
        }
    }
}
