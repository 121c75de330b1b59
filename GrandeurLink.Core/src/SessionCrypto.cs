using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace GrandeurLink.Core;

/// <summary>One handshake's P-256 key pair and 32-byte nonce.</summary>
public sealed class EphemeralIdentity : IDisposable
{
    internal static readonly ECDomainParameters Curve = new(NistNamedCurves.GetByName("P-256"));
    internal readonly ECPrivateKeyParameters PrivateKey;

    public EphemeralIdentity()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(Curve, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        PrivateKey = (ECPrivateKeyParameters)pair.Private;
        // Uncompressed encoding: 65 bytes, a 0x04 byte followed by X and Y.
        PublicKey = ((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false);
    }

    public byte[] PublicKey { get; }
    /// <summary>
    /// Read into the key derivation, so each handshake gives new keys.
    /// </summary>
    public byte[] Nonce { get; } = RandomNumberGenerator.GetBytes(32);

    public void Dispose() => CryptographicOperations.ZeroMemory(Nonce);
}

/// <summary>
/// The keys of one session: AES-256-GCM for each direction, with the record number as nonce, and
/// a binding secret that the pairing code and the trust proofs come from.
/// </summary>
public sealed class SessionCrypto : IDisposable
{
    private readonly byte[] _sealKey, _openKey, _binding;
    /// <summary>
    /// Record counters, one per direction; each starts at 0 and is also the GCM nonce.
    /// </summary>
    private ulong _sealed, _opened;

    private SessionCrypto(byte[] sealKey, byte[] openKey, byte[] binding) => (_sealKey, _openKey, _binding) = (sealKey, openKey, binding);

    /// <summary>
    /// The first four binding bytes as an unsigned big-endian number, mod 1,000,000, zero-padded:
    /// 0x0001E240 gives "123456", 0x00000007 gives "000007". Both sides derive the same binding, so
    /// matching codes mean matching keys.
    /// </summary>
    public string PairingCode => (BinaryPrimitives.ReadUInt32BigEndian(_binding) % 1_000_000).ToString("D6");

    public static byte[] DecodeBase64(string text, int length)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(text); }
        catch (FormatException) { throw new ProtocolException("Invalid Base64."); }
        // A wrong length is refused even when the Base64 is valid.
        return bytes.Length == length ? bytes : throw new ProtocolException("Invalid length.");
    }

    /// <summary>
    /// Sent before the key and nonce themselves, so neither side can choose its key after seeing
    /// the other's. The role keeps the two sides' commitments apart.
    /// </summary>
    public static byte[] Commitment(string role, byte[] publicKey, byte[] nonce, string? trustedId)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(Join(Encoding.UTF8.GetBytes(role), publicKey, nonce, Encoding.UTF8.GetBytes(trustedId ?? "")));
    }

    /// <summary>ECDH, then HKDF-SHA256 over both keys, both nonces and the trusted id, host's first.</summary>
    public static SessionCrypto Derive(EphemeralIdentity identity, byte[] peerKey, byte[] peerNonce, string? trustedId, bool isHost)
    {
        ECPublicKeyParameters peer;
        // A key that fails to decode raises ArgumentException, which is turned into a
        // ProtocolException.
        try { peer = new ECPublicKeyParameters(EphemeralIdentity.Curve.Curve.DecodePoint(peerKey), EphemeralIdentity.Curve); }
        catch (ArgumentException) { throw new ProtocolException("Invalid public key."); }
        var agreement = new ECDHBasicAgreement();
        agreement.Init(identity.PrivateKey);
        // Padded to 32 bytes, so a shared value with leading zero bytes keeps its full length.
        var shared = BigIntegers.AsUnsignedByteArray(32, agreement.CalculateAgreement(peer));
        // Host-first order on both sides, so both derive the same info bytes.
        var info = isHost
            ? Join(identity.PublicKey, peerKey, identity.Nonce, peerNonce, Encoding.UTF8.GetBytes(trustedId ?? ""))
            : Join(peerKey, identity.PublicKey, peerNonce, identity.Nonce, Encoding.UTF8.GetBytes(trustedId ?? ""));
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        hkdf.Init(new HkdfParameters(shared, Encoding.UTF8.GetBytes("GrandeurLink v2"), info));
        // 96 bytes = 3 × 32: host-to-phone key, phone-to-host key, binding secret.
        var keys = new byte[96];
        hkdf.GenerateBytes(keys, 0, keys.Length);
        CryptographicOperations.ZeroMemory(shared);
        var hostToPhone = keys.Take(32).ToArray();
        var phoneToHost = keys.Skip(32).Take(32).ToArray();
        var binding = keys.Skip(64).ToArray();
        CryptographicOperations.ZeroMemory(keys);
        // The host seals with the host-to-phone key and the phone opens with it; the other key
        // serves the opposite direction.
        return isHost ? new(hostToPhone, phoneToHost, binding) : new(phoneToHost, hostToPhone, binding);
    }

    public byte[] TrustProof(byte[] secret, string role)
    {
        using var hmac = new HMACSHA256(secret);
        // The role goes into the MAC, so the host's proof cannot be sent back as the phone's.
        return hmac.ComputeHash(Join(Encoding.UTF8.GetBytes(role), _binding));
    }

    public bool VerifyTrustProof(byte[] secret, string role, byte[] proof) =>
        CryptographicOperations.FixedTimeEquals(TrustProof(secret, role), proof);

    /// <summary>Encrypts the kind byte and the content under this direction's next record number.</summary>
    public byte[] Seal(byte kind, byte[] content)
    {
        var plain = new byte[1 + content.Length];
        plain[0] = kind;
        content.CopyTo(plain, 1);
        // Post-increment: the first record of a direction uses number 0.
        return Gcm(true, _sealKey, _sealed++, plain);
    }

    /// <summary>Gives the kind byte and the content; a failed, replayed or reordered record is refused.</summary>
    public byte[] Open(byte[] record)
    {
        byte[] plain;
        // Opened only under the expected number, so a replayed or reordered record fails the tag
        // check.
        try { plain = Gcm(false, _openKey, _opened, record); }
        catch (InvalidCipherTextException) { throw new ProtocolException("Record refused."); }
        if (plain.Length == 0) throw new ProtocolException("Empty record.");
        // The counter advances only after success; a refused record leaves it unchanged.
        _opened++;
        return plain;
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_sealKey);
        CryptographicOperations.ZeroMemory(_openKey);
        CryptographicOperations.ZeroMemory(_binding);
    }

    private static byte[] Gcm(bool encrypt, byte[] key, ulong recordNumber, byte[] input)
    {
        var nonce = new byte[12];
        // Four zero bytes and then the 8-byte counter: record 1 gives 00 00 00 00 00 00 00 00 00
        // 00 00 01. Separate keys per direction keep equal numbers from sharing a key.
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), recordNumber);
        var cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");
        // A 128-bit tag: a sealed record is 16 bytes longer than its plaintext.
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, nonce));
        return cipher.DoFinal(input);
    }

    /// <summary>Each part with its 4-byte big-endian length, so no two part lists give the same bytes.</summary>
    private static byte[] Join(params byte[][] parts)
    {
        var joined = new List<byte>();
        foreach (var part in parts)
        {
            var length = new byte[4];
            // Example: parts [01 02] and [] join to 00 00 00 02 01 02 00 00 00 00.
            BinaryPrimitives.WriteInt32BigEndian(length, part.Length);
            joined.AddRange(length);
            joined.AddRange(part);
        }
        return joined.ToArray();
    }
}
