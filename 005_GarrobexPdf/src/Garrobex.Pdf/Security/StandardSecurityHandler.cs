/*
 * Authenticates a password against a PDF Standard encryption dictionary, derives the file key, and
 * then decrypts or encrypts object data with that key. Decryption starts at Open, where the
 * private constructor reads the dictionary and authentication picks the revision 2-4 MD5/RC4 route
 * or the revision 5/6 SHA/AES route. Authentication stores FileKey and IsOwnerAuthenticated, and
 * Decrypt, Encrypt and the accessors read them afterwards. For writing, Create builds the
 * dictionary entries, then builds a handler with Open on the user password before returning it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Garrobex.Pdf.Filters;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Parsing;

namespace Garrobex.Pdf.Security;

/// <summary>
/// Decryption handler for PDFs using the Standard security handler
/// (user/owner password scheme), supporting RC4-40, RC4-128, AESV2 (AES-128) and AESV3 (AES-256,
/// revisions 5/6). Revision 6 follows the ISO 32000-2 hash algorithm 2.B.
/// </summary>
public sealed class StandardSecurityHandler : IObjectCrypt
{
    /// <summary>
    /// Fixed 32-byte padding block used to fill short passwords in PadPassword and hashed or
    /// encrypted directly in the revision 2-4 user-entry checks.
    /// </summary>
    private static readonly byte[] Pad =
    {
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56,
        0xFF, 0xFA, 0x01, 0x08, 0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80,
        0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A,
    };

    /// <summary>
    /// Raw /O, /U, /OE and /UE bytes. A missing entry becomes an empty array, so each reader checks
    /// lengths before slicing.
    /// </summary>
    private readonly byte[] _o;
    private readonly byte[] _u;
    private readonly byte[] _oe;
    private readonly byte[] _ue;
    /// <summary>
    /// Bytes of the first trailer ID element, which feed the legacy key and the revision 3+ /U
    /// check. Empty when there is no ID array.
    /// </summary>
    private readonly byte[] _firstId;
    private readonly PdfDiagnostics _diagnostics;

    public int Version { get; }
    public int Revision { get; }
    public int KeyLengthBytes { get; }
    public int Permissions { get; }
    public bool EncryptMetadata { get; }
    /// <summary>
    /// Set when the owner password was matched, either during Open or later through
    /// TryAuthenticateOwner.
    /// </summary>
    public bool IsOwnerAuthenticated { get; private set; }

    /// <summary>
    /// Crypt methods for streams and strings, taken from /StmF and /StrF for V&gt;=4 and fixed to
    /// RC4 otherwise.
    /// </summary>
    public CryptMethod StreamMethod { get; }
    public CryptMethod StringMethod { get; }

    /// <summary>The file key (after successful authentication).</summary>
    public byte[] FileKey { get; private set; } = Array.Empty<byte>();

    // -------------------------------------------------------------- open

    private StandardSecurityHandler(PdfDictionary encrypt, PdfArray? ids, PdfDiagnostics diagnostics)
    {
        _diagnostics = diagnostics;
        // A missing /Filter is accepted as Standard. Only a different name throws.
        string? filter = encrypt.GetNameValue(PdfName.Filter);
        if (filter != null && filter != "Standard")
        {
            throw new PdfPasswordException("Unsupported security handler /" + filter +
                                           " (public-key encryption is not supported yet)");
        }

        Version = encrypt.GetInt(new PdfName("V"), 0);
        // A missing /R is derived from /V: V>=4 gives 4, V 2-3 gives 3, and lower gives 2.
        Revision = encrypt.GetInt(new PdfName("R"), Version >= 4 ? 4 : (Version >= 2 ? 3 : 2));
        int length = encrypt.GetInt(PdfName.Length, 40); // in bits
        // /P is read as a long and then narrowed to int, so a value like 4294967292 written
        // unsigned keeps its low 32 bits.
        Permissions = (int)encrypt.GetLong(new PdfName("P"), -1);
        EncryptMetadata = encrypt.GetBool(new PdfName("EncryptMetadata"), true);

        _o = encrypt.GetString(new PdfName("O"))?.Bytes ?? Array.Empty<byte>();
        _u = encrypt.GetString(new PdfName("U"))?.Bytes ?? Array.Empty<byte>();
        _oe = encrypt.GetString(new PdfName("OE"))?.Bytes ?? Array.Empty<byte>();
        _ue = encrypt.GetString(new PdfName("UE"))?.Bytes ?? Array.Empty<byte>();
        _firstId = (ids?.Get(0) as PdfString)?.Bytes ?? Array.Empty<byte>();

        // For V>=4 the key length comes from the crypt filters, and the larger of the stream and
        // string lengths wins when it is positive.
        if (Version >= 4)
        {
            var cf = encrypt.GetDictionary(new PdfName("CF"));
            string stmf = encrypt.GetNameValue(new PdfName("StmF")) ?? "Identity";
            string strf = encrypt.GetNameValue(new PdfName("StrF")) ?? "Identity";
            var (streamMethod, streamLength) = ResolveCryptFilter(cf, stmf);
            var (stringMethod, stringLength) = ResolveCryptFilter(cf, strf);
            StreamMethod = streamMethod;
            StringMethod = stringMethod;
            int filterLength = Math.Max(streamLength, stringLength);
            if (filterLength > 0)
            {
                length = filterLength;
            }
        }
        else
        {
            // V<4 has no crypt filters, so both methods are RC4. V1 forces 40-bit keys whatever
            // /Length says.
            StreamMethod = StringMethod = CryptMethod.Rc4;
            if (Version == 1)
            {
                length = 40;
            }
        }

        if (Revision >= 5)
        {
            length = 256;
        }
        // Bits become bytes clamped to 5..32: 40 gives 5, 128 gives 16, and 256 (all revision 5+)
        // gives 32.
        KeyLengthBytes = Math.Clamp(length / 8, 5, 32);
    }

    /// <summary>
    /// Maps a crypt-filter name to a method and key length in bits. Identity, a missing /CF or an
    /// unknown filter name gives (None, 0).
    /// </summary>
    private static (CryptMethod Method, int LengthBits) ResolveCryptFilter(PdfDictionary? cf, string name)
    {
        if (name == "Identity" || cf == null)
        {
            return (CryptMethod.None, 0);
        }

        var filter = cf.GetDictionary(new PdfName(name));
        if (filter == null)
        {
            return (CryptMethod.None, 0);
        }

        string cfm = filter.GetNameValue(new PdfName("CFM")) ?? "None";
        int lengthBytes = filter.GetInt(PdfName.Length, 0);
        // /Length is treated as bytes when 40 or less and as bits above that, so 16 becomes 128
        // and 128 stays 128. Zero or absent means no length.
        int lengthBits = lengthBytes > 0 ? (lengthBytes > 40 ? lengthBytes : lengthBytes * 8) : 0;
        CryptMethod method = cfm switch
        {
            "V2" => CryptMethod.Rc4,
            "AESV2" => CryptMethod.AesV2,
            "AESV3" => CryptMethod.AesV3,
            _ => CryptMethod.None,
        };
        // AES methods fix their own length regardless of /Length.
        if (method == CryptMethod.AesV2)
        {
            lengthBits = 128;
        }
        if (method == CryptMethod.AesV3)
        {
            lengthBits = 256;
        }
        return (method, lengthBits);
    }

    /// <summary>
    /// Builds a handler and authenticates <paramref name="password"/>, which may be the user or
    /// the owner password. An empty password is tried either way.
    /// </summary>
    public static StandardSecurityHandler Open(PdfDictionary encrypt, PdfArray? ids, string password,
                                               PdfDiagnostics diagnostics)
    {
        var handler = new StandardSecurityHandler(encrypt, ids, diagnostics);
        string pw = password ?? string.Empty;
        // The supplied password is tried first as user and then as owner by the chosen routine. A
        // null password is treated as empty.
        bool ok = handler.Revision >= 5 ? handler.AuthenticateR6(pw) : handler.AuthenticateLegacy(pw);
        if (!ok)
        {
            throw new PdfPasswordException("Password required");
        }
        return handler;
    }

    /// <summary>Tries the owner password (after the handler has been opened with the user one).</summary>
    public bool TryAuthenticateOwner(string password)
    {
        // TryAuthenticateOwner only sets the flag. FileKey stays the one found during Open.
        if (IsOwnerAuthenticated)
        {
            return true;
        }
        bool ok = Revision >= 5 ? CheckOwnerR6(password) : CheckOwnerLegacy(password);
        if (ok)
        {
            IsOwnerAuthenticated = true;
        }
        return ok;
    }

    /// <summary>Algorithm 7 (alg. 6 is folded in for user checks): owner validation security.</summary>
    private bool CheckOwnerLegacy(string password)
    {
        // The owner password decrypts /O into a candidate user password, and that password is
        // right only if its derived key passes the /U check.
        byte[] pw = Encoding.Latin1.GetBytes(password);
        byte[] userPassword = RecoverUserPassword(pw);
        return CheckUserKey(ComputeLegacyKey(userPassword));
    }

    /// <summary>Algorithm 2.B validation of the owner password for revision 5/6.</summary>
    private bool CheckOwnerR6(string password)
    {
        // Revision 5/6 /U and /O hold a 32-byte hash plus an 8-byte validation salt and an 8-byte
        // key salt.
        if (_u.Length < 48 || _o.Length < 48)
        {
            return false;
        }
        byte[] pw = Encoding.UTF8.GetBytes(password);
        if (pw.Length > 127)
        {
            pw = pw.AsSpan(0, 127).ToArray();
        }
        // Owner hashes mix in the 48-byte /U value as extra data.
        byte[] vs = _o.AsSpan(32, 8).ToArray();
        byte[] u = _u.AsSpan(0, 48).ToArray();
        byte[] hash = Hash2B(pw, vs, u);
        return hash.AsSpan().SequenceEqual(_o.AsSpan(0, 32));
    }

    /// <summary>Algorithms 6/7 (revisions 2-4): user and owner password checks.</summary>
    private bool AuthenticateLegacy(string password)
    {
        // Passwords are Latin-1 encoded for revisions 2-4.
        byte[] pw = Encoding.Latin1.GetBytes(password);
        byte[] key = ComputeLegacyKey(pw);
        if (CheckUserKey(key))
        {
            FileKey = key;
            IsOwnerAuthenticated = false;
            return true;
        }
        // Maybe the owner password was supplied: recover the user password and retry.
        byte[] userPassword = RecoverUserPassword(pw);
        // The first attempt treats the password as the user password. This second attempt treats
        // it as the owner password, and success here sets IsOwnerAuthenticated.
        key = ComputeLegacyKey(userPassword);
        if (CheckUserKey(key))
        {
            FileKey = key;
            IsOwnerAuthenticated = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Truncates to 32 bytes or fills the rest from Pad: a 5-byte password gives the 5 bytes
    /// followed by the first 27 Pad bytes, and an empty one gives Pad itself.
    /// </summary>
    private byte[] PadPassword(byte[] pw)
    {
        byte[] result = new byte[32];
        int n = Math.Min(32, pw.Length);
        Array.Copy(pw, result, n);
        Array.Copy(Pad, 0, result, n, 32 - n);
        return result;
    }

    /// <summary>Algorithm 2: key from user password (revisions 2-4).</summary>
    private byte[] ComputeLegacyKey(byte[] password)
    {
        // MD5 over the padded password, the first 32 bytes of /O, the 4-byte permissions, and the
        // first ID, with the input order fixed.
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(PadPassword(password));
        md5.AppendData(_o.Length >= 32 ? _o.AsSpan(0, 32) : _o);
        Span<byte> p = stackalloc byte[4];
        // TryWriteBytes writes the platform byte order, which is little-endian on usual .NET
        // targets.
        BitConverter.TryWriteBytes(p, Permissions);
        md5.AppendData(p);
        md5.AppendData(_firstId);
        // Only revision 4+ with cleartext metadata appends four 0xFF bytes, so the key depends on
        // /EncryptMetadata.
        if (Revision >= 4 && !EncryptMetadata)
        {
            md5.AppendData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
        }
        byte[] hash = md5.GetHashAndReset();
        // Revision 2 always keeps 5 bytes. Later revisions rehash the first n bytes 50 times, so a
        // 16-byte key needs 51 MD5 calls in all.
        int n = Revision == 2 ? 5 : KeyLengthBytes;
        if (Revision >= 3)
        {
            for (int i = 0; i < 50; i++)
            {
                hash = MD5.HashData(hash.AsSpan(0, n));
            }
        }
        return hash.AsSpan(0, n).ToArray();
    }

    /// <summary>Algorithm 6: validate a candidate file key against the /U string.</summary>
    private bool CheckUserKey(byte[] key)
    {
        // Revision 2 compares RC4(key, Pad) with all 32 bytes of /U.
        if (Revision == 2)
        {
            byte[] encrypted = Rc4.Transform(key, Pad);
            return _u.Length >= 32 && encrypted.AsSpan().SequenceEqual(_u.AsSpan(0, 32));
        }
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(Pad);
        // For revisions >= 3 the check hash is MD5(padding+ID), then RC4 ×20.
        md5.AppendData(_firstId);
        byte[] buf = Rc4.Transform(key, md5.GetHashAndReset());
        byte[] xored = new byte[key.Length];
        // Rounds 1-19 each use the key XORed bytewise with the round number, for example key byte
        // 0x10 in round 3 becomes 0x13. Only the first 16 bytes of /U are compared because the
        // rest is arbitrary.
        for (int round = 1; round <= 19; round++)
        {
            for (int i = 0; i < key.Length; i++)
            {
                xored[i] = (byte)(key[i] ^ round);
            }
            buf = Rc4.Transform(xored, buf);
        }
        return _u.Length >= 16 && buf.AsSpan(0, 16).SequenceEqual(_u.AsSpan(0, 16));
    }

    /// <summary>Algorithm 7 step: decrypt /O with the owner key to get the user password.</summary>
    private byte[] RecoverUserPassword(byte[] ownerPassword)
    {
        // The owner RC4 key is derived like ComputeLegacyKey but from the padded owner password
        // alone.
        byte[] hash = MD5.HashData(PadPassword(ownerPassword));
        int n = Revision == 2 ? 5 : KeyLengthBytes;
        if (Revision >= 3)
        {
            for (int i = 0; i < 50; i++)
            {
                hash = MD5.HashData(hash.AsSpan(0, n));
            }
        }
        byte[] key = hash.AsSpan(0, n).ToArray();
        byte[] data = _o.Length >= 32 ? _o.AsSpan(0, 32).ToArray() : _o.ToArray();
        if (Revision == 2)
        {
            return Rc4.Transform(key, data);
        }
        byte[] xored = new byte[key.Length];
        // Undoes the owner-entry encryption by running the XOR rounds in reverse, 19 down to 0.
        // Round 0 XORs with zero and so uses the plain key.
        for (int round = 19; round >= 0; round--)
        {
            for (int i = 0; i < key.Length; i++)
            {
                xored[i] = (byte)(key[i] ^ round);
            }
            data = Rc4.Transform(xored, data);
        }
        return data;
    }

    /// <summary>Algorithms 2.A/2.B validation of the user password for revisions 5/6.</summary>
    private bool AuthenticateR6(string password)
    {
        // Revision 5/6 passwords are UTF-8 and cut to 127 bytes. The UTF-8 bytes are not otherwise
        // normalised.
        byte[] pw = Encoding.UTF8.GetBytes(password);
        if (pw.Length > 127)
        {
            pw = pw.AsSpan(0, 127).ToArray();
        }
        if (_u.Length < 48 || _o.Length < 48)
        {
            return false;
        }
        // The salts come from bytes 32-39 and 40-47 of /U and /O.
        byte[] validationSalt = _u.AsSpan(32, 8).ToArray();
        byte[] keySalt = _u.AsSpan(40, 8).ToArray();
        byte[] ownerValidationSalt = _o.AsSpan(32, 8).ToArray();
        byte[] ownerKeySalt = _o.AsSpan(40, 8).ToArray();
        byte[] u = _u.AsSpan(0, 48).ToArray();

        // A user match decrypts /UE with a key hashed from the user key salt. An owner match uses
        // /OE and the owner key salt, and both hashes include the 48-byte /U.
        if (Hash2B(pw, validationSalt, Array.Empty<byte>()).AsSpan().SequenceEqual(_u.AsSpan(0, 32)))
        {
            byte[] interKey = Hash2B(pw, keySalt, Array.Empty<byte>());
            FileKey = AesNoPadDecrypt(interKey, _ue);
            return true;
        }
        if (Hash2B(pw, ownerValidationSalt, u).AsSpan().SequenceEqual(_o.AsSpan(0, 32)))
        {
            byte[] interKey = Hash2B(pw, ownerKeySalt, u);
            FileKey = AesNoPadDecrypt(interKey, _oe);
            IsOwnerAuthenticated = true;
            return true;
        }
        return false;
    }

    /// <summary>Algorithm 2.B (revision 6) hash function.</summary>
    private byte[] Hash2B(byte[] password, byte[] salt, byte[] userData)
    {
        // The initial hash is SHA-256 of password + salt + userData. Revision 5 returns it
        // unchanged.
        byte[] k = SHA256.HashData(Concat(password, salt, userData));
        if (Revision == 5)
        {
            return k;
        }
        int round = 0;
        byte[] e;
        while (true)
        {
            // Each round encrypts 64 copies of password + current k + userData. The 64-fold repeat
            // makes the length a multiple of 16 for unpadded CBC: a 5-byte password with a 32-byte
            // k gives 37 × 64 = 2368 bytes.
            byte[] k1 = Concat(password, k, userData);
            byte[] k1x64 = new byte[k1.Length * 64];
            for (int i = 0; i < 64; i++)
            {
                Buffer.BlockCopy(k1, 0, k1x64, i * k1.Length, k1.Length);
            }
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                // The first 16 bytes of k are the AES-128 key and the next 16 are the IV.
                aes.Key = k[..16].ToArray();
                aes.IV = k[16..32].ToArray();
                using var encryptor = aes.CreateEncryptor();
                e = encryptor.TransformFinalBlock(k1x64, 0, k1x64.Length);
            }
            // The byte sum of the first 16 ciphertext bytes modulo 3 picks SHA-256, SHA-384 or
            // SHA-512 for the next k. A 48- or 64-byte k lengthens the next round input.
            int sum = 0;
            for (int i = 0; i < 16; i++)
            {
                sum += e[i];
            }
            k = (sum % 3) switch
            {
                0 => SHA256.HashData(e),
                1 => SHA384.HashData(e),
                _ => SHA512.HashData(e),
            };
            round++;
            // At least 64 rounds run, and the loop ends once the last ciphertext byte is at most
            // round - 32, for example after round 64 if that byte is 32 or less.
            if (round >= 64 && e[^1] <= round - 32)
            {
                break;
            }
        }
        // The result is truncated to 32 bytes whichever SHA variant ran last.
        return k[..32];
    }

    /// <summary>
    /// Decrypts exactly the first 32 bytes of /UE or /OE with AES-CBC, a zero IV and no padding,
    /// giving the 32-byte file key.
    /// </summary>
    private static byte[] AesNoPadDecrypt(byte[] key, byte[] data)
    {
        if (data.Length < 32)
        {
            return new byte[32];
        }
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        aes.Key = key;
        aes.IV = new byte[16];
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(data, 0, 32);
    }

    /// <summary>
    /// Joins the arrays in argument order into one new array. Empty parts add nothing.
    /// </summary>
    private static byte[] Concat(params byte[][] parts)
    {
        var result = new byte[parts.Sum(p => p.Length)];
        int offset = 0;
        foreach (byte[] part in parts)
        {
            Buffer.BlockCopy(part, 0, result, offset, part.Length);
            offset += part.Length;
        }
        return result;
    }

    // ------------------------------------------------------- per-object keys

    private byte[] ObjectKey(int number, int generation, bool aes)
    {
        // Revision 5+ uses the file key for every object without per-object mixing.
        if (Revision >= 5)
        {
            return FileKey;
        }
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        md5.AppendData(FileKey);
        // Appends the low three bytes of the object number and the low two bytes of the
        // generation, least significant first.
        md5.AppendData(new[]
        {
            (byte)number, (byte)(number >> 8), (byte)(number >> 16),
            (byte)generation, (byte)(generation >> 8),
        });
        if (aes)
        {
            md5.AppendData(new byte[] { 0x73, 0x41, 0x6C, 0x54 }); // "sAlT"
        }
        byte[] hash = md5.GetHashAndReset();
        // The per-object key length is the file key length + 5, capped at 16: a 5-byte key gives
        // 10 and a 16-byte key gives 16.
        int n = Math.Min(FileKey.Length + 5, 16);
        return hash.AsSpan(0, n).ToArray();
    }

    /// <summary>
    /// Dispatches on the method chosen by the caller. None and unknown methods return a copy of the
    /// input.
    /// </summary>
    public byte[] Decrypt(ReadOnlySpan<byte> data, int number, int generation, CryptMethod method)
    {
        switch (method)
        {
            case CryptMethod.None:
                return data.ToArray();
            case CryptMethod.Rc4:
                return Rc4.Transform(ObjectKey(number, generation, false), data);
            case CryptMethod.AesV2:
            case CryptMethod.AesV3:
                // AES data needs at least the 16-byte IV, and shorter input decrypts to an empty
                // array.
                if (data.Length < 16)
                {
                    return Array.Empty<byte>();
                }
                byte[] key = method == CryptMethod.AesV2
                    ? ObjectKey(number, generation, true)
                    : FileKey;
                return AesCbcDecrypt(key, data);
            default:
                return data.ToArray();
        }
    }

    private byte[] AesCbcDecrypt(byte[] key, ReadOnlySpan<byte> data)
    {
        byte[] iv = data.Slice(0, 16).ToArray();
        // Ciphertext after the IV is cut down to whole blocks: 16 + 37 bytes leaves 32 bytes to
        // decrypt.
        int usable = (data.Length - 16) / 16 * 16;
        byte[] cipher = data.Slice(16, usable).ToArray();
        if (cipher.Length == 0)
        {
            return Array.Empty<byte>();
        }
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        aes.Key = key;
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor();
        byte[] plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
        // PKCS#7-style removal trusts only the last byte. A value of 1-16 strips that many bytes
        // without checking the others.
        int pad = plain.Length == 0 ? 0 : plain[^1];
        if (pad >= 1 && pad <= 16 && pad <= plain.Length)
        {
            return plain.AsSpan(0, plain.Length - pad).ToArray();
        }
        // Any other final byte keeps the full decrypted data and records a warning.
        _diagnostics.Warn("AES stream has invalid padding; returning unpadded data");
        return plain;
    }

    // -------------------------------------------------------------- encrypt

    /// <summary>
    /// Builds a security dictionary for encryption and returns it together with a handler that
    /// can encrypt/decrypt data produced with <paramref name="permissions"/> and method
    /// <paramref name="method"/>.
    /// </summary>
    /// <param name="encryptMetadata">
    /// When <c>false</c> (V4/V5 Standard handler only), the XMP metadata stream is left in
    /// cleartext — the content encrypts everything by default, including XMP.
    /// </param>
    public static (PdfDictionary Dictionary, StandardSecurityHandler Handler) Create(
        string userPassword, string? ownerPassword, int permissions,
        CryptMethod method, byte[] firstId, bool encryptMetadata = true, IPdfResolver? resolver = null)
    {
        // An empty or null owner password reuses the user password.
        if (string.IsNullOrEmpty(ownerPassword))
        {
            ownerPassword = userPassword;
        }
        // ORs the permissions with a fixed mask before they are stored in /P and mixed into the
        // keys.
        permissions |= unchecked((int)0xFFFF_F0C0); // set reserved bits

        var dict = new PdfDictionary(resolver);
        dict.Set(PdfName.Filter, "Standard");
        dict.Set(new PdfName("P"), permissions);
        // Both ID elements are the supplied firstId, and this array is used only to build the
        // handlers here.
        var ids = new PdfArray(resolver);
        ids.Add(new PdfString(firstId, true));
        ids.Add(new PdfString(firstId, true));

        // AESV3 writes V5/R6 with a random 32-byte file key. Every other method takes the revision
        // 3/4 route with a 128-bit key.
        if (method == CryptMethod.AesV3) // AES-256, revision 6
        {
            dict.Set(new PdfName("V"), 5);
            dict.Set(new PdfName("R"), 6);
            dict.Set(PdfName.Length, 256);
            var cf = new PdfDictionary(resolver);
            var std = new PdfDictionary(resolver);
            std.Set(new PdfName("CFM"), "AESV3");
            std.Set(new PdfName("AuthEvent"), "DocOpen");
            std.Set(PdfName.Length, 32);
            cf.Set(new PdfName("StdCF"), std);
            dict.Set(new PdfName("CF"), cf);
            dict.Set(new PdfName("StmF"), "StdCF");
            dict.Set(new PdfName("StrF"), "StdCF");
            if (!encryptMetadata)
            {
                dict.Set(new PdfName("EncryptMetadata"), false);
            }

            byte[] fileKey = RandomNumberGenerator.GetBytes(32);
            byte[] userPw = Utf8Password(userPassword);
            byte[] ownerPw = Utf8Password(ownerPassword);
            byte[] uVaSalt = RandomNumberGenerator.GetBytes(8);
            byte[] uKSalt = RandomNumberGenerator.GetBytes(8);
            byte[] oVaSalt = RandomNumberGenerator.GetBytes(8);
            byte[] oKSalt = RandomNumberGenerator.GetBytes(8);

            // Built after /R is set to 6, so Hash2B runs the full revision 6 loop. /U and /O are
            // still empty at this point and are not read.
            var handler = new StandardSecurityHandler(dict, ids, new PdfDiagnostics());
            // /U is hash + validation salt + key salt (48 bytes), and /UE is the file key
            // encrypted under the user key hash.
            byte[] u = Concat(handler.Hash2B(userPw, uVaSalt, Array.Empty<byte>()), uVaSalt, uKSalt);
            byte[] ue = AesNoPadEncryptZeroIv(handler.Hash2B(userPw, uKSalt, Array.Empty<byte>()), fileKey);
            // The owner hashes take the finished /U as extra data, so /U must be computed first.
            byte[] o = Concat(handler.Hash2B(ownerPw, oVaSalt, u), oVaSalt, oKSalt);
            byte[] oe = AesNoPadEncryptZeroIv(handler.Hash2B(ownerPw, oKSalt, u), fileKey);

            // /Perms block: permissions, four 0xFF bytes, T or F for EncryptMetadata, three fixed
            // letters, four random bytes, then AES-ECB under the file key.
            byte[] perms = new byte[16];
            BitConverter.TryWriteBytes(perms.AsSpan(0, 4), permissions);
            perms[4] = perms[5] = perms[6] = perms[7] = 0xFF;
            perms[8] = (byte)(encryptMetadata ? 'T' : 'F');
            perms[9] = (byte)'a';
            perms[10] = (byte)'d';
            perms[11] = (byte)'b';
            RandomNumberGenerator.Fill(perms.AsSpan(12, 4));
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = fileKey;
                using var enc = aes.CreateEncryptor();
                perms = enc.TransformFinalBlock(perms, 0, 16);
            }
            dict.Set(new PdfName("U"), new PdfString(u, true));
            dict.Set(new PdfName("UE"), new PdfString(ue, true));
            dict.Set(new PdfName("O"), new PdfString(o, true));
            dict.Set(new PdfName("OE"), new PdfString(oe, true));
            dict.Set(new PdfName("Perms"), new PdfString(perms, true));
        }
        else
        {
            // AESV2 gives V4/R4 with a StdCF filter, and any other method gives V2/R3 RC4. Both
            // use a 128-bit length, so KeyLengthBytes is 16.
            bool aes128 = method == CryptMethod.AesV2;
            int r = aes128 ? 4 : 3;
            dict.Set(new PdfName("V"), aes128 ? 4 : 2);
            dict.Set(new PdfName("R"), r);
            dict.Set(PdfName.Length, 128);
            if (aes128)
            {
                var cf = new PdfDictionary(resolver);
                var std = new PdfDictionary(resolver);
                std.Set(new PdfName("CFM"), "AESV2");
                std.Set(new PdfName("AuthEvent"), "DocOpen");
                std.Set(PdfName.Length, 16);
                cf.Set(new PdfName("StdCF"), std);
                dict.Set(new PdfName("CF"), cf);
                dict.Set(new PdfName("StmF"), "StdCF");
                dict.Set(new PdfName("StrF"), "StdCF");
                if (!encryptMetadata)
                {
                    dict.Set(new PdfName("EncryptMetadata"), false);
                }
            }

            byte[] ownerBytes = System.Text.Encoding.Latin1.GetBytes(ownerPassword);
            byte[] userBytes = System.Text.Encoding.Latin1.GetBytes(userPassword);

            // Owner entry: RC4 encryption of the padded user password keyed from MD5(pad(owner)).
            var padHandler = new StandardSecurityHandler(dict, ids, new PdfDiagnostics());
            // padHandler is used only for PadPassword. The owner key is MD5 of the padded owner
            // password rehashed 50 times and cut to 16 bytes, as RecoverUserPassword derives it
            // for revision 3+.
            byte[] ownerHash = MD5.HashData(padHandler.PadPassword(ownerBytes));
            for (int i = 0; i < 50; i++)
            {
                ownerHash = MD5.HashData(ownerHash.AsSpan(0, 16));
            }
            // /O is RC4 of the padded user password followed by XOR rounds 1-19.
            // RecoverUserPassword reverses this order.
            byte[] ownerKey = ownerHash.AsSpan(0, 16).ToArray();
            byte[] o = Rc4.Transform(ownerKey, padHandler.PadPassword(userBytes));
            byte[] stepKey = new byte[16];
            for (int round = 1; round <= 19; round++)
            {
                for (int i = 0; i < 16; i++)
                {
                    stepKey[i] = (byte)(ownerKey[i] ^ round);
                }
                o = Rc4.Transform(stepKey, o);
            }
            dict.Set(new PdfName("O"), new PdfString(o, true));

            // File key (revision 3/4 algorithm) and user entry.
            var handler = new StandardSecurityHandler(dict, ids, new PdfDiagnostics());
            // A new handler is needed because ComputeLegacyKey reads /O, which the earlier handler
            // was built without.
            byte[] key = handler.ComputeLegacyKey(userBytes);
            using (var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5))
            {
                md5.AppendData(Pad);
                md5.AppendData(firstId);
                // Mirrors CheckUserKey: 16 bytes are produced and then zero-filled to 32, and only
                // the first 16 are compared on open.
                byte[] u = Rc4.Transform(key, md5.GetHashAndReset());
                for (int round = 1; round <= 19; round++)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        stepKey[i] = (byte)(key[i] ^ round);
                    }
                    u = Rc4.Transform(stepKey, u);
                }
                byte[] uFull = new byte[32];
                u.CopyTo(uFull, 0);
                dict.Set(new PdfName("U"), new PdfString(uFull, true));
            }
        }

        // Opening with the user password checks the new entries and yields a handler holding
        // FileKey. A mismatch throws PdfPasswordException.
        var verifier = Open(dict, ids, userPassword, new PdfDiagnostics());
        return (dict, verifier);
    }

    /// <summary>
    /// Same UTF-8 encoding and 127-byte cut as the authentication routines, so created entries
    /// match what they compute.
    /// </summary>
    private static byte[] Utf8Password(string pw)
    {
        byte[] b = Encoding.UTF8.GetBytes(pw);
        return b.Length <= 127 ? b : b.AsSpan(0, 127).ToArray();
    }

    /// <summary>
    /// Encrypts 32 key bytes with AES-CBC, a zero IV and no padding, the reverse of
    /// AesNoPadDecrypt.
    /// </summary>
    private static byte[] AesNoPadEncryptZeroIv(byte[] key, byte[] data)
    {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        aes.Key = key;
        aes.IV = new byte[16];
        using var enc = aes.CreateEncryptor();
        return enc.TransformFinalBlock(data, 0, data.Length);
    }

    /// <summary>
    /// Output matches what Decrypt accepts: RC4 with the same object key, or AES data with the IV
    /// in front.
    /// </summary>
    public byte[] Encrypt(ReadOnlySpan<byte> data, int number, int generation, CryptMethod method)
    {
        switch (method)
        {
            case CryptMethod.None:
                return data.ToArray();
            case CryptMethod.Rc4:
                return Rc4.Transform(ObjectKey(number, generation, false), data);
            case CryptMethod.AesV2:
            case CryptMethod.AesV3:
                byte[] key = method == CryptMethod.AesV2
                    ? ObjectKey(number, generation, true)
                    : FileKey;
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key;
                    // Each call gets a fresh random IV and PKCS#7 padding, so a 10-byte input
                    // yields 16 + 16 = 32 bytes.
                    aes.GenerateIV();
                    using var enc = aes.CreateEncryptor();
                    byte[] middle = enc.TransformFinalBlock(data.ToArray(), 0, data.Length);
                    byte[] result = new byte[16 + middle.Length];
                    aes.IV.CopyTo(result, 0);
                    middle.CopyTo(result, 16);
                    return result;
                }
            default:
                return data.ToArray();
        }
    }

    // ------------------------------------------------------------ accessors

    public byte[] DecryptString(byte[] data, int objectNumber, int generation)
        => Decrypt(data, objectNumber, generation, StringMethod);

    /// <summary>
    /// Returns null when the stream is to be left as stored, and otherwise returns a delegate bound
    /// to this object's number and generation.
    /// </summary>
    public Func<ReadOnlyMemory<byte>, byte[]>? GetStreamDecryptor(PdfDictionary dict, int objectNumber, int generation)
    {
        // Cross-reference streams and (optionally) the metadata stream are never encrypted.
        var type = dict.GetName(PdfName.Type);
        if (type != null && type.Equals(PdfName.XRef))
        {
            return null;
        }
        // Metadata streams are skipped only when /EncryptMetadata is false.
        if (!EncryptMetadata && type != null && type.Equals(PdfName.Metadata))
        {
            return null;
        }
        // A stream whose filter chain contains a Crypt filter (possibly the only one) explicitly
        // selects either Identity (leave it untouched) or a named crypt filter that already
        // implements per-object decryption in the pipeline; applying the default stream key on
        // top of that would decrypt twice.
        foreach (var (filterName, parameters) in FilterPipeline.GetFilters(dict))
        {
            // Only a Crypt filter whose /Name is Identity or missing turns off decryption here.
            // Other named Crypt filters fall through to the default stream method.
            if (filterName.Equals(FilterPipeline.Crypt)
                && (parameters?.GetNameValue(new PdfName("Name")) ?? "Identity") == "Identity")
            {
                return null;
            }
        }
        if (StreamMethod == CryptMethod.None)
        {
            return null;
        }
        // The method is copied to a local before the lambda is built, and the lambda calls Decrypt
        // with it.
        var method = StreamMethod;
        return raw => Decrypt(raw.Span, objectNumber, generation, method);
    }
}
