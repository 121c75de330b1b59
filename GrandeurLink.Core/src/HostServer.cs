/*
 * Runs a screen-sharing host on the local network that admits one phone at a time over TCP and
 * hands each accepted socket to a nested Session. The session runs a plaintext commit-reveal key
 * exchange, then either resumes a saved trust or asks the desktop user to approve a pairing code.
 * Once approved, it reads encrypted control messages (ping, video acknowledgements, input) while a
 * separate writer task streams JPEG frames offered by the capture side; both share one write
 * semaphore, so records never interleave on the stream. Host permissions live under _sync and are
 * pushed to the live session, whose own state lives under _state. A watchdog ends sessions that
 * stall, and StopAsync or DisposeAsync tears everything down in order.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace GrandeurLink.Core;

/// <summary>Local network host. Approval and permissions are checked only in this local process.</summary>
public sealed class HostServer : IAsyncDisposable
{
    private readonly HostOptions _options;
    private readonly ITrustStore _trust;
    private readonly IHostCallbacks _callbacks;
    /// <summary>
    /// Guards the listener, the hosting token source, both background tasks, the current session,
    /// admission timestamps, the failure queue and the permission fields.
    /// </summary>
    private readonly object _sync = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _hosting;
    private Task? _acceptTask;
    private Task? _sessionTask;
    private Session? _current;
    /// <summary>
    /// Stopwatch timestamp of the last admitted connection; it is used to refuse a new connection
    /// within 2 seconds of the previous admission.
    /// </summary>
    private long? _lastAdmission;
    /// <summary>
    /// Serializes StartAsync and StopAsync, which must await and so cannot hold _sync across their
    /// work.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Stopwatch timestamps of sessions that ended neither approved nor intentionally closed; only
    /// entries younger than 60 seconds are kept.
    /// </summary>
    private readonly Queue<long> _failures = [];
    /// <summary>
    /// Serializes trust store access between RevokeDeviceAsync and the lookups and saves in
    /// Session.AuthenticateAsync, so a forget and a resume check cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _trustGate = new(1, 1);
    /// <summary>
    /// Host-wide permissions, kept even with no session connected so that the next approved session
    /// receives them.
    /// </summary>
    private bool _screenAllowed = true;
    private bool _inputAllowed = true;
    private string _permissionMessage = "Connected to Grandeur Link.";

    public HostServer(HostOptions options, ITrustStore trustStore, IHostCallbacks callbacks)
    {
        // Names must be 1 to 80 characters with no control characters. Port 0 is accepted;
        // TcpListener then binds a port chosen by the system, which ListeningPort reports.
        if (string.IsNullOrWhiteSpace(options.HostName) || options.HostName.Length > 80 ||
            options.HostName.Any(char.IsControl) || options.Port is < 0 or > 65535)
        {
            throw new ArgumentException("Invalid host options.", nameof(options));
        }
        _options = options;
        _trust = trustStore;
        _callbacks = callbacks;
    }

    public bool IsRunning { get { lock (_sync) return _hosting is { IsCancellationRequested: false }; } }
    /// <summary>
    /// Returns 0 when not listening, and otherwise the bound port, which differs from the
    /// configured value when that was 0.
    /// </summary>
    public int ListeningPort { get { lock (_sync) return (_listener?.LocalEndpoint as IPEndPoint)?.Port ?? 0; } }
    public HostSessionInfo? CurrentSession { get { lock (_sync) return _current?.Info; } }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_sync)
            {
                // A second start while hosting is already set returns without error.
                if (_hosting is not null) return;
                cancellationToken.ThrowIfCancellationRequested();
                var listener = new TcpListener(_options.BindAddress ?? IPAddress.Any, _options.Port);
                // Allows a backlog of up to 8 pending connections.
                listener.Start(8);
                _listener = listener;
                // Linked to the caller's token, so cancelling that token also stops the accept
                // loop and, through the link at Session construction, every session.
                _hosting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Not awaited; the loop runs until the hosting token is cancelled and is awaited
                // only by StopAsync.
                _acceptTask = AcceptLoopAsync(listener, _hosting.Token);
            }
            Notify(() => _callbacks.StatusChanged("Ready to pair on this local network."));
        }
        finally { _lifecycle.Release(); }
    }

    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            Task? acceptTask;
            Task? sessionTask;
            CancellationTokenSource? source;
            lock (_sync)
            {
                source = _hosting;
                if (source is null) return;
                // The session is cancelled first with an intentional reason, so its close reason
                // reads "Sharing stopped." and it is not counted as a failed handshake.
                _current?.Cancel("Sharing stopped.", intentional: true);
                source.Cancel();
                // Stopping the listener unblocks a pending accept so the loop can observe the
                // cancellation.
                _listener?.Stop();
                acceptTask = _acceptTask;
                sessionTask = _sessionTask;
            }
            // Awaited outside the lock because RunSessionAsync's finally block takes _sync; only
            // cancellation exceptions are swallowed here.
            if (acceptTask is not null) await IgnoreCancellation(acceptTask).ConfigureAwait(false);
            if (sessionTask is not null) await IgnoreCancellation(sessionTask).ConfigureAwait(false);
            lock (_sync)
            {
                _listener = null;
                _hosting = null;
                _acceptTask = null;
                _sessionTask = null;
            }
            // Disposed only after both tasks have finished, so neither observes a disposed source.
            source.Dispose();
            Notify(() => _callbacks.StatusChanged("Sharing is off."));
        }
        finally { _lifecycle.Release(); }
    }

    public Task PublishFrameAsync(ReadOnlyMemory<byte> jpeg, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The session reference is read under _sync, but the offer runs outside it; OfferFrame
        // takes the session's own lock.
        Session? session; lock (_sync) session = _current;
        // Replaces only this session's pending JPEG; capture is never backpressured.
        session?.OfferFrame(jpeg);
        return Task.CompletedTask;
    }

    public async Task UpdatePermissionsAsync(bool screenAllowed, bool inputAllowed, string message)
    {
        // Limit is 512 characters. The values are stored before the session update, so a session
        // approved later receives them through Permissions.
        if (message.Length > 512) throw new ArgumentException("Status message is too long.", nameof(message));
        Session? session;
        lock (_sync)
        {
            _screenAllowed = screenAllowed;
            _inputAllowed = inputAllowed;
            _permissionMessage = message;
            session = _current;
        }
        if (session is not null)
            await session.SetPermissionsAsync(screenAllowed, inputAllowed, message).ConfigureAwait(false);
    }

    public async Task DisconnectAsync()
    {
        // Marked intentional, so this close is not recorded as a failure by RunSessionAsync.
        Task? task; lock (_sync) { _current?.Cancel("Disconnected on the computer.", true); task = _sessionTask; }
        if (task is not null) await IgnoreCancellation(task).ConfigureAwait(false);
    }

    public async Task RevokeDeviceAsync(string id)
    {
        // The decoded value is discarded; only the check that the id is base64 for 16 bytes, the
        // length generated when pairing, matters here.
        _ = SessionCrypto.DecodeBase64(id, 16);
        await _trustGate.WaitAsync().ConfigureAwait(false); try
        {
            // The delete waits on _trustGate, so a resume check in progress completes before or
            // after it, never across it.
            await _trust.DeleteAsync(id, CancellationToken.None).ConfigureAwait(false);
            lock (_sync)
            {
                var session = _current;
                // Matches both the id the phone asked to resume during the handshake and the id
                // recorded on approval, so a session mid-resume or already approved with this
                // device is ended.
                if (session is not null && (session.RequestedTrustId == id || session.Info?.TrustedId == id))
                    session.Cancel("Device forgotten. Pair again to connect.", intentional: true);
            }
        }
        finally { _trustGate.Release(); }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // NoDelay disables Nagle's algorithm so that small control records and pongs are
                // sent at once.
                var client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                client.NoDelay = true;
                lock (_sync)
                {
                    // Expired failures are dropped first. Example: failures at 0, 10, 20, 30 and
                    // 40 seconds block admission until second 60, when the first expires and the
                    // count falls to 4.
                    while (_failures.Count > 0 && Stopwatch.GetElapsedTime(_failures.Peek()) >= TimeSpan.FromSeconds(60))
                        _failures.Dequeue();
                    // Admit exactly one session, apply failed-handshake hysteresis,
                    // and close sockets accepted before shutdown/replacement stops.
                    if (cancellationToken.IsCancellationRequested || _current is not null ||
                        _failures.Count >= 5 || (_lastAdmission is { } admitted &&
                        Stopwatch.GetElapsedTime(admitted) < TimeSpan.FromSeconds(2))) { client.Dispose(); continue; }
                    // Example: a connection admitted at 0 seconds and another arriving at 1.5
                    // seconds; the second is closed at once, while one arriving at 2 seconds is
                    // considered.
                    _lastAdmission = Stopwatch.GetTimestamp();
                    var session = new Session(this, client, cancellationToken);
                    _current = session;
                    // The session task is stored, not awaited, so the loop keeps accepting and
                    // immediately closing extra sockets while this session runs.
                    _sessionTask = RunSessionAsync(session);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (SocketException) when (cancellationToken.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested) { }
        catch (SocketException)
        {
            // A socket error while hosting is still on ends the current session and leaves the
            // loop; no further connections are accepted until sharing is restarted.
            lock (_sync) _current?.Cancel("The network listener stopped.", intentional: true);
            Notify(() => _callbacks.StatusChanged("The network listener stopped. Restart sharing."));
        }
    }

    /// <summary>
    /// Runs one session to completion, then releases the single-session slot and reports the
    /// outcome.
    /// </summary>
    private async Task RunSessionAsync(Session session)
    {
        try { await session.RunAsync().ConfigureAwait(false); }
        finally
        {
            lock (_sync)
            {
                // Cleared only if still this session, so a later session is never removed by an
                // older one finishing.
                if (ReferenceEquals(_current, session)) _current = null;
                // Example: a phone whose commitment fails to match ends unapproved and
                // unintentional, so it adds one entry to _failures; a user decline or a phone
                // disconnect message does not.
                if (!session.WasApproved && !session.IntentionalClose) _failures.Enqueue(Stopwatch.GetTimestamp());
            }
            Notify(() => _callbacks.SessionChanged(null));
            Notify(() => _callbacks.StatusChanged(session.CloseReason));
        }
    }

    private (bool Screen, bool Input, string Message) Permissions
    { get { lock (_sync) return (_screenAllowed, _inputAllowed, _permissionMessage); } }

    /// <summary>
    /// A stored device counts only if its id matches the requested one, its secret is exactly 32
    /// bytes and its name is non-blank and at most 80 characters.
    /// </summary>
    private static bool ValidTrust(TrustedDevice? device, string id) => device is not null && device.Id == id &&
        device.Secret.Length == 32 && !string.IsNullOrWhiteSpace(device.Name) && device.Name.Length <= 80;

    /// <summary>
    /// Runs a host callback and swallows any exception, so a failing UI callback cannot break
    /// hosting or session teardown.
    /// </summary>
    private static void Notify(Action action) { try { action(); } catch { } }
    private static async Task IgnoreCancellation(Task task)
    { try { await task.ConfigureAwait(false); } catch (OperationCanceledException) { } }

    /// <summary>
    /// Stops hosting before disposing the semaphores that StopAsync and trust checks wait on.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _trustGate.Dispose();
        _lifecycle.Dispose();
    }

    /// <summary>
    /// One instance per admitted socket; it owns the client and disposes it, its crypto state and
    /// its semaphores when RunAsync ends.
    /// </summary>
    private sealed class Session(HostServer host, TcpClient client, CancellationToken cancellationToken)
    {
        private readonly HostServer _host = host;
        private readonly TcpClient _client = client;
        private readonly NetworkStream _stream = client.GetStream();
        /// <summary>
        /// Linked to the hosting token, so StopAsync cancelling the host source also stops this
        /// session.
        /// </summary>
        private readonly CancellationTokenSource _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        /// <summary>
        /// Serializes every encrypted write, from control messages and from the video writer, onto
        /// the single stream.
        /// </summary>
        private readonly SemaphoreSlim _writes = new(1, 1);
        /// <summary>
        /// A maximum count of 1 makes repeated signals collapse into one wake-up for the video
        /// writer.
        /// </summary>
        private readonly SemaphoreSlim _videoSignal = new(0, 1);
        private readonly object _state = new();
        private readonly VideoFrameWindow _video = new();
        private readonly Guid _id = Guid.NewGuid();
        private readonly long _started = Stopwatch.GetTimestamp();
        /// <summary>
        /// Updated with Interlocked after each decrypted message and read by the watchdog, which
        /// runs on another task.
        /// </summary>
        private long _lastMessage = Stopwatch.GetTimestamp();
        private SessionCrypto? _crypto;
        /// <summary>
        /// All start false; screen and input become true only through SetPermissionsAsync after
        /// approval.
        /// </summary>
        private bool _approved, _acknowledgedVideo, _screenAllowed, _inputAllowed;
        /// <summary>
        /// Replaced by the name sent in the commit and, on a resume, by the saved device's name.
        /// </summary>
        private string _deviceName = "Phone";
        private string _closeReason = "Phone disconnected.";
        private HostSessionInfo? _info;
        public bool WasApproved { get; private set; }
        public string CloseReason { get { lock (_state) return _closeReason; } }
        public string? RequestedTrustId { get { lock (_state) return _requestedTrustId; } }
        private string? _requestedTrustId;
        public bool IntentionalClose { get { lock (_state) return _intentionalClose; } }
        private bool _intentionalClose, _approvalSent;
        // A pairing confirmation and a phone disconnect can race. Reading the
        // next encrypted command during approval lets disconnect win while the
        // desktop confirmation remains modal.
        private Task<JsonDocument>? _prefetchedMessage;
        public HostSessionInfo? Info { get { lock (_state) return _info; } }
        private CancellationToken Token => _stop.Token;

        /// <summary>
        /// Only the first call takes effect, so the first recorded reason and intent are kept.
        /// Clearing the approval and permission flags stops input dispatch and frame offers
        /// immediately.
        /// </summary>
        public void Cancel(string reason, bool intentional = false)
        {
            lock (_state)
            {
                if (_stop.IsCancellationRequested) return;
                _closeReason = reason; _intentionalClose = intentional;
                _approved = false; _screenAllowed = false; _inputAllowed = false;
                _video.DiscardPending(); _stop.Cancel();
            }
            // The client is disposed outside the lock so that blocked reads and writes on the
            // stream fail and unwind.
            _client.Dispose();
        }

        public async Task RunAsync()
        {
            // Started before the handshake so that its 15 and 120 second limits cover handshake
            // and pairing.
            var watchdog = WatchdogAsync();
            Task? videoWriter = null;
            try
            {
                await HandshakeAsync().ConfigureAwait(false);
                await AuthenticateAsync().ConfigureAwait(false);
                Token.ThrowIfCancellationRequested();
                // Started only after authentication, since sending frames needs _crypto and
                // approval.
                videoWriter = VideoWriterAsync();
                var permissions = _host.Permissions;
                // Pushes the host's current permissions; this is the point where screen and input
                // can first become allowed for the session.
                await SetPermissionsAsync(permissions.Screen, permissions.Input, permissions.Message).ConfigureAwait(false);
                Token.ThrowIfCancellationRequested();
                // Called directly rather than through Notify, so a throwing callback ends the
                // session through the general catch.
                _host._callbacks.SessionChanged(Info);
                _host._callbacks.StatusChanged($"Connected to {_deviceName}.");
                while (!Token.IsCancellationRequested)
                {
                    // The first iteration consumes the read left running during approval; starting
                    // a second read would read the same stream concurrently.
                    var pending = _prefetchedMessage ?? ReadEncryptedJsonAsync();
                    _prefetchedMessage = null;
                    using var message = await pending.ConfigureAwait(false); await HandleCommandAsync(message.RootElement).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (Token.IsCancellationRequested) { }
            catch (EndOfStreamException) { Cancel("Phone disconnected."); }
            catch (ProtocolException) { Cancel("The connection could not be verified. Reconnect from your phone."); }
            catch (IOException) { Cancel("Connection lost. Reconnect from your phone."); }
            catch (SocketException) { Cancel("Connection lost. Reconnect from your phone."); }
            catch (ObjectDisposedException) when (Token.IsCancellationRequested) { }
            catch (Exception) { Cancel("The connection could not continue. Check the companion app."); }
            finally
            {
                // A no-op when a reason was already recorded; otherwise it ensures the token is
                // cancelled before waiting on the background tasks.
                Cancel("Phone disconnected.");
                // A read still pending from approval is awaited and its document disposed, with
                // any failure ignored.
                if (_prefetchedMessage is { } pending) { try { (await pending.ConfigureAwait(false)).Dispose(); } catch { } }
                // Both background tasks are awaited before the semaphores they use are disposed.
                await IgnoreCancellation(watchdog).ConfigureAwait(false);
                if (videoWriter is not null) await IgnoreCancellation(videoWriter).ConfigureAwait(false);
                _client.Dispose(); _crypto?.Dispose(); _writes.Dispose(); _videoSignal.Dispose(); _stop.Dispose();
            }
        }

        /// <summary>
        /// The phone commits to a hash of its key and nonce, the host replies with its own
        /// commitment, the phone reveals, the host verifies and derives the cipher, then the host
        /// reveals. Each side commits before seeing the other's values.
        /// </summary>
        private async Task HandshakeAsync()
        {
            using var identity = new EphemeralIdentity();
            // Plaintext handshake frames are capped at 4096 bytes both when framed and when
            // parsed.
            using var commitDocument = ProtocolJson.Parse(await WireFraming.ReadAsync(_stream, 4096, Token).ConfigureAwait(false), 4096);
            var commit = commitDocument.RootElement; ProtocolJson.VersionTwo(commit);
            // The commit must not reveal the key or nonce early.
            if (ProtocolJson.String(commit, "type", 16) != "commit" || commit.TryGetProperty("publicKey", out _) || commit.TryGetProperty("nonce", out _))
                throw new ProtocolException("Expected a committed handshake.");
            _deviceName = ProtocolJson.String(commit, "deviceName", 80);
            if (string.IsNullOrWhiteSpace(_deviceName) || _deviceName.Any(char.IsControl)) throw new ProtocolException("Invalid device name.");
            // 44 base64 characters decode to the required 32 bytes.
            var peerCommitment = SessionCrypto.DecodeBase64(ProtocolJson.String(commit, "commitment", 44), 32);
            // The optional trust id (24 characters, 16 bytes) is bound into both commitments and
            // the key derivation, so it cannot differ between the messages of a handshake.
            if (commit.TryGetProperty("trustedId", out _))
            {
                var requestedTrustId = ProtocolJson.String(commit, "trustedId", 24);
                _ = SessionCrypto.DecodeBase64(requestedTrustId, 16);
                lock (_state) _requestedTrustId = requestedTrustId;
            }
            var commitment = SessionCrypto.Commitment("server", identity.PublicKey, identity.Nonce, RequestedTrustId);
            var serverCommit = new Dictionary<string, object?> { ["type"] = "commit", ["version"] = 2, ["hostName"] = _host._options.HostName, ["commitment"] = Convert.ToBase64String(commitment) };
            var serverRequestedTrust = RequestedTrustId;
            if (serverRequestedTrust is not null) serverCommit["trustedId"] = serverRequestedTrust;
            // The host's commitment is sent before the phone reveals, so the host's values are
            // fixed first.
            await WritePlainAsync(serverCommit).ConfigureAwait(false);

            using var helloDocument = ProtocolJson.Parse(await WireFraming.ReadAsync(_stream, 4096, Token).ConfigureAwait(false), 4096);
            var hello = helloDocument.RootElement; ProtocolJson.VersionTwo(hello);
            if (ProtocolJson.String(hello, "type", 16) != "hello") throw new ProtocolException("Expected key reveal.");
            // 88 base64 characters decode to the required 65-byte public key.
            var peerKey = SessionCrypto.DecodeBase64(ProtocolJson.String(hello, "publicKey", 88), 65);
            var peerNonce = SessionCrypto.DecodeBase64(ProtocolJson.String(hello, "nonce", 44), 32);
            var revealedCommitment = SessionCrypto.Commitment("client", peerKey, peerNonce, RequestedTrustId);
            // Compared in fixed time so that timing does not depend on how many bytes match.
            if (!CryptographicOperations.FixedTimeEquals(peerCommitment, revealedCommitment)) throw new ProtocolException("Commitment mismatch.");
            var cipher = SessionCrypto.Derive(identity, peerKey, peerNonce, RequestedTrustId, true);
            await WritePlainAsync(new { type = "hello", version = 2, publicKey = Convert.ToBase64String(identity.PublicKey), nonce = Convert.ToBase64String(identity.Nonce) }).ConfigureAwait(false);
            // Set last; until then the watchdog treats the session as still handshaking and ends
            // it after 15 seconds.
            lock (_state) _crypto = cipher;
            // Resets the idle clock so the later 35 second silence check starts from the end of
            // the handshake.
            Interlocked.Exchange(ref _lastMessage, Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// Chooses resume or pairing, exchanges the proof or confirmation as encrypted messages,
        /// and ends by calling ApproveAsync or throwing.
        /// </summary>
        private async Task AuthenticateAsync()
        {
            TrustedDevice? trusted = null;
            var requestedId = RequestedTrustId;
            if (requestedId is not null)
            {
                await _host._trustGate.WaitAsync(Token).ConfigureAwait(false);
                try { trusted = await _host._trust.GetAsync(requestedId, Token).ConfigureAwait(false); }
                finally { _host._trustGate.Release(); }
            }
            // Resume is offered only when the phone requested a trust id and a valid stored device
            // exists for it; otherwise pairing is required.
            var isResume = RequestedTrustId is { } requested && HostServer.ValidTrust(trusted, requested);
            if (isResume)
            {
                // The saved name replaces the name the phone claimed in its commit.
                _deviceName = trusted!.Name;
                // The host proves knowledge of the shared secret first; the proof bytes are zeroed
                // after sending.
                var proof = _crypto!.TrustProof(trusted.Secret, "host");
                try { await SendJsonAsync(new { type = "trustChallenge", trustedId = RequestedTrustId, proof = Convert.ToBase64String(proof) }).ConfigureAwait(false); }
                finally { CryptographicOperations.ZeroMemory(proof); }
            }
            else
            {
                await SendJsonAsync(new { type = "pairRequired" }).ConfigureAwait(false);
                // The pairing code shown to the desktop user comes from the derived session
                // crypto, so both sides display the same code only if they share keys.
                _host._callbacks.PairingCodeChanged(new PairingRequest(_id, _deviceName, _crypto!.PairingCode));
            }
            using var authenticationDocument = await ReadEncryptedJsonAsync().ConfigureAwait(false);
            var auth = authenticationDocument.RootElement;
            var type = ProtocolJson.String(auth, "type", 24);
            // An intentional cancel followed by a cancellation exception, which RunAsync swallows
            // because the token is cancelled.
            if (type == "disconnect") { Cancel("Pairing cancelled on the phone.", intentional: true); Token.ThrowIfCancellationRequested(); }
            if (isResume)
            {
                if (type != "resume") throw new ProtocolException("Trust proof required.");
                var proof = SessionCrypto.DecodeBase64(ProtocolJson.String(auth, "proof", 44), 32);
                // The device is read again under _trustGate, so a forget between challenge and
                // response fails the resume, and approval happens inside the gate so a concurrent
                // revoke sees the recorded id.
                await _host._trustGate.WaitAsync(Token).ConfigureAwait(false); try
                {
                    var device = await _host._trust.GetAsync(RequestedTrustId!, Token).ConfigureAwait(false);
                    if (!HostServer.ValidTrust(device, RequestedTrustId!) || !_crypto.VerifyTrustProof(device!.Secret, "client", proof)) throw new ProtocolException("Device is not trusted.");
                    await ApproveAsync(device, saveNewTrust: false).ConfigureAwait(false);
                }
                finally { _host._trustGate.Release(); CryptographicOperations.ZeroMemory(proof); }
                return;
            }
            if (type != "confirm") throw new ProtocolException("Pairing confirmation required.");
            // Inspect a concurrent disconnect before the local modal returns.
            _prefetchedMessage = ReadDuringApprovalAsync();
            var approvalTask = _host._callbacks.ApprovePairingAsync(new PairingRequest(_id, _deviceName, _crypto.PairingCode), Token);
            // If the read finishes before the desktop answers, awaiting it rethrows its exception
            // and authentication stops there.
            if (await Task.WhenAny(approvalTask, _prefetchedMessage).ConfigureAwait(false) == _prefetchedMessage)
                await _prefetchedMessage.ConfigureAwait(false);
            var approved = await approvalTask.ConfigureAwait(false); Token.ThrowIfCancellationRequested();
            // The phone is told about the denial before the session is cancelled as intentional.
            if (!approved) { await SendJsonAsync(new { type = "denied" }).ConfigureAwait(false); Cancel("Pairing declined on the computer.", intentional: true); Token.ThrowIfCancellationRequested(); }

            await _host._trustGate.WaitAsync(Token).ConfigureAwait(false); try
            {
                // At most 20 saved devices; a 21st pairing fails as a protocol error.
                if ((await _host._trust.ListAsync(Token).ConfigureAwait(false)).Count >= 20)
                    throw new ProtocolException("Forget a saved device before adding another.");
                // New devices get a random 16-byte id and a 32-byte secret, the lengths that
                // ValidTrust and RevokeDeviceAsync check.
                var device = new TrustedDevice(Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)), _deviceName, RandomNumberGenerator.GetBytes(32), DateTimeOffset.UtcNow);
                // Saved before approval is sent, so a device is only told it is trusted once the
                // store holds it.
                await _host._trust.SaveAsync(device, Token).ConfigureAwait(false); Token.ThrowIfCancellationRequested();
                await ApproveAsync(device, saveNewTrust: true).ConfigureAwait(false);
            }
            finally { _host._trustGate.Release(); }
        }

        /// <summary>
        /// Sends approval, and for a new pairing the id and secret once, then marks the session
        /// approved and records its info.
        /// </summary>
        private async Task ApproveAsync(TrustedDevice device, bool saveNewTrust)
        {
            Token.ThrowIfCancellationRequested();
            // Set before sending, so the read started during approval accepts messages that arrive
            // after this point.
            lock (_state) _approvalSent = true;
            await SendJsonAsync(new { type = "approved", hostName = _host._options.HostName, platform = "windows", screenCapture = true, video = "jpeg-ack-v1" }).ConfigureAwait(false);
            if (saveNewTrust) await SendJsonAsync(new { type = "trusted", trustedId = device.Id, trustSecret = Convert.ToBase64String(device.Secret) }).ConfigureAwait(false);
            // The token is checked outside the lock and again inside it. A cancel
            // during the sends therefore never leaves _approved set on a stopped session.
            Token.ThrowIfCancellationRequested();
            lock (_state)
            {
                Token.ThrowIfCancellationRequested();
                _approved = true; WasApproved = true; _info = new HostSessionInfo(_id, _deviceName, device.Id);
            }
        }

        /// <summary>
        /// Dispatches one decrypted message by its type; an unknown or malformed type is left to
        /// the input parser.
        /// </summary>
        private async Task HandleCommandAsync(JsonElement message)
        {
            var type = ProtocolJson.String(message, "type", 32);
            if (type == "disconnect") { Cancel("Disconnected from the phone.", intentional: true); return; }
            if (type == "ping") { await SendJsonAsync(new { type = "pong" }).ConfigureAwait(false); return; }
            if (type == "videoReady")
            {
                // The video mode can be selected once per session; a repeat is a protocol error.
                if (ProtocolJson.String(message, "mode", 32) != "jpeg-ack-v1") throw new ProtocolException("Invalid video mode.");
                lock (_state)
                {
                    if (_acknowledgedVideo) throw new ProtocolException("Video transport already selected.");
                    _acknowledgedVideo = true;
                }
                SignalVideo();
                return;
            }
            if (type == "frameAck")
            {
                // Accepted ids range from 1 to 2^53 − 1, the largest integer a double represents
                // exactly.
                var id = ProtocolJson.Integer(message, "id", 1, (1L << 53) - 1);
                lock (_state) { if (!_acknowledgedVideo) throw new ProtocolException("Video transport not selected."); _video.Acknowledge(id); }
                SignalVideo();
                return;
            }
            // Parsed before the permission check, so every message is parsed whether or not it is
            // dispatched.
            var command = ProtocolJson.ParseInput(message);
            // Input is dropped silently unless the session is approved, input is allowed and the
            // session is not stopping.
            lock (_state) if (!_approved || !_inputAllowed || Token.IsCancellationRequested) return;
            await _host._callbacks.DispatchInputAsync(command, Token).ConfigureAwait(false);
        }

        private async Task<JsonDocument> ReadEncryptedJsonAsync()
        {
            // Frames are capped at 65536 bytes; the opened plaintext starts with a kind byte, and
            // only kind 1, control, is accepted.
            var records = await WireFraming.ReadAsync(_stream, 65536, Token).ConfigureAwait(false);
            var plain = _crypto!.Open(records); if (plain[0] != 1) throw new ProtocolException("Only control records are accepted.");
            // The JSON after the kind byte is capped at 8192 bytes, matching the send limit in
            // SendJsonAsync.
            var document = ProtocolJson.Parse(plain.AsMemory(1), 8192); Interlocked.Exchange(ref _lastMessage, Stopwatch.GetTimestamp()); return document;
        }

        /// <summary>
        /// Reads the next message while the desktop approval is open; before approval is sent,
        /// confirm or resume, and any message at all, ends the session.
        /// </summary>
        private async Task<JsonDocument> ReadDuringApprovalAsync()
        {
            JsonDocument? message = null;
            try
            {
                message = await ReadEncryptedJsonAsync().ConfigureAwait(false);
                var type = ProtocolJson.String(message.RootElement, "type", 32);
                lock (_state)
                    if (!_approvalSent || type is "confirm" or "resume")
                        throw new ProtocolException("Unexpected message while awaiting approval.");
                return message;
            }
            catch
            {
                // Any failure disposes the document and cancels the session before rethrowing to
                // the awaiter.
                message?.Dispose();
                Cancel("The connection could not be verified. Reconnect from your phone.");
                throw;
            }
        }

        public void OfferFrame(ReadOnlyMemory<byte> jpeg)
        {
            // Frames of 8 × 1024 × 1024 − 40 = 8,388,568 bytes or more are dropped, as are empty
            // ones.
            if (jpeg.IsEmpty || jpeg.Length >= 8 * 1024 * 1024 - 40) return;
            lock (_state)
            {
                if (!_approved || !_screenAllowed || _stop.IsCancellationRequested) return;
                // The bytes are copied with ToArray, so the caller may reuse its buffer after this
                // returns.
                _video.Offer(jpeg.ToArray()); SignalVideo();
            }
        }

        /// <summary>
        /// A full semaphore means a wake-up is already pending, and a disposed one means the
        /// session has ended; both are ignored.
        /// </summary>
        private void SignalVideo() { try { _videoSignal.Release(); } catch (SemaphoreFullException) { } catch (ObjectDisposedException) { } }

        /// <summary>
        /// Waits for a signal, then drains frames one at a time until none are ready, holding
        /// _writes only for each single frame so control messages can interleave.
        /// </summary>
        private async Task VideoWriterAsync()
        {
            try
            {
                while (!Token.IsCancellationRequested)
                {
                    await _videoSignal.WaitAsync(Token).ConfigureAwait(false);
                    while (!Token.IsCancellationRequested)
                    {
                        await _writes.WaitAsync(Token).ConfigureAwait(false);
                        try
                        {
                            (long Id, byte[] Jpeg)? frame;
                            lock (_state)
                            {
                                if (!_approved || !_screenAllowed)
                                {
                                    // Pending frames are discarded and the drain stops when
                                    // approval or screen permission is lost.
                                    _video.DiscardPending(); break;
                                }
                                // Whether the phone has selected the acknowledged video mode is
                                // passed in.
                                frame = _video.Take(_acknowledgedVideo);
                            }
                            if (frame is null) break;
                            // Id 0 is sent as kind 2 with the bare JPEG. Example: id 5 with a
                            // 1000-byte JPEG becomes kind 3 with 1008 bytes, the first 8 holding 5
                            // big-endian.
                            var kind = frame.Value.Id == 0 ? (byte)2 : (byte)3; byte[] content;
                            if (kind == 2) content = frame.Value.Jpeg;
                            else
                            {
                                content = new byte[8 + frame.Value.Jpeg.Length];
                                BinaryPrimitives.WriteUInt64BigEndian(content, (ulong)frame.Value.Id);
                                frame.Value.Jpeg.CopyTo(content, 8);
                            }
                            await WriteEncryptedLockedAsync(kind, content).ConfigureAwait(false);
                        }
                        finally { _writes.Release(); }
                    }
                }
            }
            catch (OperationCanceledException) when (Token.IsCancellationRequested) { }
            catch (Exception) { Cancel("Screen connection stopped. Reconnect from your phone."); }
        }

        /// <summary>
        /// Ignored until the session is approved, so the host's stored values reach it through
        /// RunAsync instead.
        /// </summary>
        public async Task SetPermissionsAsync(bool screenAllowed, bool inputAllowed, string message)
        {
            lock (_state)
            {
                if (!_approved || _stop.IsCancellationRequested) return;
                _screenAllowed = screenAllowed; _inputAllowed = inputAllowed;
                // Frames queued under the old permission are dropped at once.
                if (!screenAllowed)
                    _video.DiscardPending();
            }
            try { await SendJsonAsync(new { type = "status", screenCapture = screenAllowed, input = inputAllowed, message }).ConfigureAwait(false); }
            catch (Exception) { Cancel("Status connection stopped. Reconnect from your phone."); }
        }

        private async Task WritePlainAsync(object message)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
            // The plaintext handshake is limited to 4096 bytes, the same limit the reader applies.
            if (bytes.Length > 4096) throw new ProtocolException("Handshake too large.");
            await WireFraming.WriteAsync(_stream, bytes, Token).ConfigureAwait(false);
        }

        private async Task SendJsonAsync(object message)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
            // Control messages are limited to 8192 bytes, and the serialized bytes are zeroed
            // after writing since they may hold proofs or secrets.
            if (bytes.Length > 8192) throw new ProtocolException("Control message too large.");
            await _writes.WaitAsync(Token).ConfigureAwait(false);
            try { await WriteEncryptedLockedAsync(1, bytes).ConfigureAwait(false); }
            finally { _writes.Release(); CryptographicOperations.ZeroMemory(bytes); }
        }

        /// <summary>
        /// Callers must hold _writes. Each write gets its own 10 second timeout on top of the
        /// session token.
        /// </summary>
        private async Task WriteEncryptedLockedAsync(byte kind, byte[] content)
        {
            Token.ThrowIfCancellationRequested();
            var wire = _crypto!.Seal(kind, content);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await WireFraming.WriteAsync(_stream, wire, timeout.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks every 250 ms under _state, ending the session with a reason on the first limit it
        /// hits.
        /// </summary>
        private async Task WatchdogAsync()
        {
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
                while (await timer.WaitForNextTickAsync(Token).ConfigureAwait(false))
                    lock (_state)
                    {
                        // Example: a client that connects but never completes the key exchange is
                        // dropped 15 seconds after the socket was admitted.
                        if (_crypto is null && Stopwatch.GetElapsedTime(_started) >= TimeSpan.FromSeconds(15)) { Cancel("Pairing timed out."); continue; }
                        // Pairing, including the time the desktop prompt is open, must finish
                        // within 120 seconds of admission.
                        if (!_approved && Stopwatch.GetElapsedTime(_started) >= TimeSpan.FromSeconds(120)) { Cancel("Pairing timed out. Try again."); continue; }
                        // A stalled acknowledged preview is a stale/wedged
                        // receiver and revokes the session.
                        if (_approved && _acknowledgedVideo && _video.HasTimedOut) { Cancel("The phone's preview stopped responding. Reconnect to continue."); continue; }
                        // After approval, 35 seconds without any decrypted message from the phone
                        // ends the session.
                        if (_approved && Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastMessage)) >= TimeSpan.FromSeconds(35)) Cancel("The phone stopped responding.");
                    }
            }
            catch (OperationCanceledException) when (Token.IsCancellationRequested) { }
        }
    }
}
