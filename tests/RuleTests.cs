/*
 * Checks that length-prefixed framing, sealed session records and JSON input parsing each reject
 * bad data with an exception.
 */
using System.Text;
using GrandeurLink.Core;
using Xunit;

namespace GrandeurLink.Tests;

public sealed class RuleTests
{
    [Fact]
    public async Task FramingRefusesEmptyOversizedAndCutMessages()
    {
        // The four-byte prefix is big-endian, since [0,0,0,3] reads as 3. Zero is refused, and so
        // is 17, above Read's cap of 16. A payload cut short ends the stream.
        await Assert.ThrowsAsync<ProtocolException>(() => Read([0, 0, 0, 0]));
        await Assert.ThrowsAsync<ProtocolException>(() => Read([0, 0, 0, 17]));
        await Assert.ThrowsAsync<EndOfStreamException>(() => Read([0, 0, 0, 3, 1, 2]));
        Assert.Equal(new byte[] { 1, 2, 3 }, await Read([0, 0, 0, 3, 1, 2, 3]));
    }

    [Fact]
    public void RecordsThatAreTamperedReplayedOrReorderedAreRefused()
    {
        using var hostIdentity = new EphemeralIdentity();
        using var phoneIdentity = new EphemeralIdentity();
        // Each side uses its own identity with the other's public key and nonce, and the bool
        // marks the host side. Both sides must reach the same pairing code.
        using var host = SessionCrypto.Derive(hostIdentity, phoneIdentity.PublicKey, phoneIdentity.Nonce, null, true);
        using var phone = SessionCrypto.Derive(phoneIdentity, hostIdentity.PublicKey, hostIdentity.Nonce, null, false);
        Assert.Equal(host.PairingCode, phone.PairingCode);
        var first = phone.Seal(1, [7]);
        var second = phone.Seal(1, [8]);
        var tampered = (byte[])first.Clone();
        tampered[0] ^= 1;
        // A flipped bit fails, and opening the second record before the first fails. The first
        // then opens as kind byte 1 followed by 7, and replaying it fails.
        Assert.Throws<ProtocolException>(() => host.Open(tampered));
        Assert.Throws<ProtocolException>(() => host.Open(second));
        Assert.Equal(new byte[] { 1, 7 }, host.Open(first));
        Assert.Throws<ProtocolException>(() => host.Open(first));
        // A record with one byte appended is refused.
        Assert.Throws<ProtocolException>(() => phone.Open(host.Seal(1, [9]).Concat(new byte[] { 0 }).ToArray()));
    }

    [Theory]
    [InlineData("[1]")]
    [InlineData("{\"type\":")]
    [InlineData("{\"type\":\"shake\"}")]
    [InlineData("{\"type\":7}")]
    [InlineData("{\"type\":\"click\",\"button\":\"side\"}")]
    [InlineData("{\"type\":\"click\",\"button\":\"left\",\"count\":9}")]
    [InlineData("{\"type\":\"move\",\"x\":1.5,\"y\":0}")]
    [InlineData("{\"type\":\"scroll\",\"dy\":1}")]
    public void MalformedMessagesAreProtocolErrors(string json)
    {
        // Each case must fail in Parse, which has an 8192-byte limit, or in ParseInput: bad JSON,
        // a non-object, an unknown or non-string type, or input fields the rules refuse.
        Assert.Throws<ProtocolException>(() =>
        {
            using var document = ProtocolJson.Parse(Encoding.UTF8.GetBytes(json), 8192);
            ProtocolJson.ParseInput(document.RootElement);
        });
    }

    private static Task<byte[]> Read(byte[] wire) => WireFraming.ReadAsync(new MemoryStream(wire), 16, default);
}
