using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Security;

/// <summary>
/// Writer side of PDF encryption (ISO 32000-1 §7.6): stamp a document with a Standard
/// security handler. Counterpart of <see cref="StandardSecurityHandler"/>, which only reads.
///
/// Every object is materialised and the whole file is rewritten
/// (<see cref="PdfDocument.RequiresFullRewrite"/>). The writer encrypts with the
/// key/algorithm <see cref="StandardSecurityHandler.Open"/> derives from the new /Encrypt dict.
///
/// Builds either the AESV3 R=6 scheme (with /OE, /UE and /Perms) or the AESV2 R=4 scheme.
/// </summary>
public static class PdfProtection {
    /// <summary>
    /// The 32 bytes PadPassword uses to fill out short passwords; the R=4 /U hash also starts with
    /// them.
    /// </summary>
    private static readonly byte[] Pad = new byte[] {
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
    };

    /// <summary>
    /// Encrypt the document. Permissions default to "everything allowed"; the owner
    /// password defaults to the user password.
    /// </summary>
    public static void Protect(PdfDocument doc, string userPassword, string? ownerPassword = null,
        PdfPermissions? permissions = null, PdfEncryptionLevel level = PdfEncryptionLevel.Aes256,
        bool encryptMetadata = true) {
        ArgumentNullException.ThrowIfNull(doc);
        // A null user password is treated as empty. A null or empty owner password falls back to
        // the user password, so /O and /U are then built from the same secret.
        userPassword ??= "";
        string owner = string.IsNullOrEmpty(ownerPassword) ? userPassword : ownerPassword;
        int flags = (permissions ?? new PdfPermissions()).ToFlags();

        // Remove already materialises when the document is encrypted. Either way every object is
        // loaded and its stream bytes frozen before the new handler is installed.
        if (!Remove(doc)) {
            MaterialiseAll(doc);
        }

        // Must come before Open, which reads the /ID array this may have just created. For R=4 the
        // bytes returned here are the array's first element, so both sides hash the same ID.
        byte[] fileId = EnsureFileId(doc);
        PdfDictionary enc = level == PdfEncryptionLevel.Aes256
            ? BuildAes256(doc, userPassword, owner, flags, encryptMetadata)
            : BuildAes128(doc, userPassword, owner, flags, encryptMetadata, fileId);

        // Opening the freshly built dictionary with the user password gives the writer exactly the
        // key and algorithm a reader would derive.
        var handler = StandardSecurityHandler.Open(enc, doc.Trailer.GetArray(PdfName.ID), userPassword, doc.Diagnostics);

        PdfReference encRef = doc.AddObject(enc);
        doc.Trailer.Set(PdfName.Encrypt, encRef);
        doc.SetSecurity(handler);
        doc.Password = owner;
        doc.RequiresFullRewrite = true;
    }

    /// <summary>
    /// Strip encryption: materialise every object, drop /Encrypt, rewrite. No-op (false)
    /// on an unencrypted document.
    /// </summary>
    public static bool Remove(PdfDocument doc) {
        ArgumentNullException.ThrowIfNull(doc);
        if (doc.SecurityHandler is null) {
            return false;
        }

        MaterialiseAll(doc);
        doc.Trailer.Remove(PdfName.Encrypt);
        doc.SetSecurity(null);
        doc.RequiresFullRewrite = true;
        return true;
    }

    private static void MaterialiseAll(PdfDocument doc) {
        // Materialise each object, freeze its decrypted stream bytes and mark it dirty.
        var toFreeze = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        // Enumerates a copy of the keys, so changes to the entries while objects load cannot break
        // the loop.
        foreach (int objNum in doc.Xref.Entries.Keys.ToList()) {
            PdfObject o;
            try {
                o = doc.GetObject(objNum);
            } catch {
                continue; // unresolvable entry
            }
            FreezeStreams(o, toFreeze);
            doc.MarkDirty(objNum);
        }
    }

    private static void FreezeStreams(PdfObject obj, HashSet<PdfObject> seen) {
        // References are not followed: each referenced object is frozen when its own number comes
        // up in MaterialiseAll. The seen set stops shared direct objects from being visited twice.
        if (obj is PdfReference or PdfNull || !seen.Add(obj)) {
            return;
        }

        switch (obj) {
            case PdfStream s:
                s.FreezeDecrypted();
                FreezeStreams(s.Dictionary, seen);
                break;
            case PdfDictionary d:
                foreach (PdfName key in d.Keys.ToList()) {
                    FreezeStreams(d.Get(key), seen);
                }
                break;
            case PdfArray a:
                for (int i = 0; i < a.Count; i++) {
                    FreezeStreams(a[i], seen);
                }
                break;
        }
    }

    private static byte[] EnsureFileId(PdfDocument doc) {
        // An existing non-empty first ID element is reused. Otherwise 16 random bytes fill both
        // elements.
        if (doc.Trailer.GetArray(PdfName.ID)?.Get(0) is PdfString existing && existing.Bytes.Length > 0) {
            return existing.Bytes;
        }

        byte[] id = RandomNumberGenerator.GetBytes(16);
        var arr = new PdfArray(doc);
        arr.Add(new PdfString(id, isHex: true));
        arr.Add(new PdfString(id, isHex: true));
        doc.Trailer.Set(PdfName.ID, arr);
        return id;
    }

    // ---------------------------------------------------------- R=6 (AESV3, "PDF 2.0")

    /// <summary>
    /// The R=6 scheme (ISO 32000-2 / algorithms 2.B, 8–10). A 32-byte random file
    /// encryption key is wrapped twice — as /UE under a hash of the user password and as
    /// /OE under a hash of the owner password — both AES-256 with a zero IV and no padding
    /// (a 32-byte key is exactly two blocks, so CBC-no-pad suffices).
    /// </summary>
    private static PdfDictionary BuildAes256(PdfDocument doc, string userPw, string ownerPw, int p, bool encryptMetadata) {
        byte[] fileKey = RandomNumberGenerator.GetBytes(32);
        byte[] userPwBytes = Utf8Password(userPw);
        byte[] ownerPwBytes = Utf8Password(ownerPw);

        byte[] vSalt = RandomNumberGenerator.GetBytes(8), kSalt = RandomNumberGenerator.GetBytes(8);
        // /U is 48 bytes: a 32-byte hash, then the 8-byte validation salt, then the 8-byte key
        // salt.
        byte[] u = Concat(Hash2B(userPwBytes, vSalt, Array.Empty<byte>()), vSalt, kSalt);
        byte[] ue = AesNoPadEncrypt(Hash2B(userPwBytes, kSalt, Array.Empty<byte>()), fileKey);

        byte[] ovSalt = RandomNumberGenerator.GetBytes(8), okSalt = RandomNumberGenerator.GetBytes(8);
        // The owner hashes take the full 48-byte /U as userData, so /U must be computed first and
        // must not change afterwards.
        byte[] o = Concat(Hash2B(ownerPwBytes, ovSalt, u), ovSalt, okSalt);
        byte[] oe = AesNoPadEncrypt(Hash2B(ownerPwBytes, okSalt, u), fileKey);

        // /Perms: the flags, four 0xFF bytes, 'T'/'F', "adb" and four random bytes,
        // AES-256-ECB under the file key.
        var perms = new byte[16];
        // BitConverter writes in host byte order, which is little-endian on common platforms.
        BitConverter.TryWriteBytes(perms.AsSpan(0, 4), p);
        perms[4] = perms[5] = perms[6] = perms[7] = 0xFF;
        perms[8] = (byte)(encryptMetadata ? 'T' : 'F');
        perms[9] = (byte)'a'; perms[10] = (byte)'d'; perms[11] = (byte)'b';
        RandomNumberGenerator.Fill(perms.AsSpan(12, 4));
        byte[] permsCt = AesEcbEncrypt(fileKey, perms);

        var enc = new PdfDictionary(doc);
        enc.Set(PdfName.Filter, "Standard");
        enc.Set((PdfName)"V", 5); enc.Set((PdfName)"R", 6); enc.Set(PdfName.Length, 256);
        var stdcf = new PdfDictionary(doc);
        stdcf.Set((PdfName)"CFM", "AESV3");
        stdcf.Set((PdfName)"AuthEvent", "DocOpen");
        stdcf.Set(PdfName.Length, 32);
        var cf = new PdfDictionary(doc);
        cf.Set((PdfName)"StdCF", stdcf);
        enc.Set((PdfName)"CF", cf);
        enc.Set((PdfName)"StmF", "StdCF");
        enc.Set((PdfName)"StrF", "StdCF");
        enc.Set((PdfName)"P", p);
        enc.Set((PdfName)"O", new PdfString(o, isHex: true));
        enc.Set((PdfName)"U", new PdfString(u, isHex: true));
        enc.Set((PdfName)"OE", new PdfString(oe, isHex: true));
        enc.Set((PdfName)"UE", new PdfString(ue, isHex: true));
        enc.Set((PdfName)"Perms", new PdfString(permsCt, isHex: true));
        enc.Set((PdfName)"EncryptMetadata", encryptMetadata);
        return enc;
    }

    // ------------------------------------------------------- R=4 (AESV2, AES-128)

    /// <summary>
    /// The R=4/AESV2 PDF 1.6 scheme (algorithms 3.2–3.5): /O as the 20-pass RC4 cascade of
    /// the padded user password under the MD5-derived owner key, a file key derived with 50
    /// extra MD5 rounds, /U as the 20-pass RC4 cascade of MD5(padding ‖ file ID), extended
    /// to 32 bytes.
    /// </summary>
    private static PdfDictionary BuildAes128(PdfDocument doc, string userPw, string ownerPw, int p, bool encryptMetadata, byte[] fileId) {
        byte[] userPad = PadPassword(System.Text.Encoding.Latin1.GetBytes(userPw));
        byte[] ownerPad = PadPassword(System.Text.Encoding.Latin1.GetBytes(ownerPw));

        byte[] h = MD5.HashData(ownerPad);
        // This gives 51 MD5 evaluations in total. The slice is the whole 16-byte digest.
        for (int i = 0; i < 50; i++) {
            h = MD5.HashData(h.AsSpan(0, 16));
        }
        byte[] ownerKeyMat = h.AsSpan(0, 16).ToArray();
        byte[] o = Rc4.Transform(ownerKeyMat, userPad);
        var cascade = new byte[16];
        // Passes r = 1..19 use the key with every byte XOR r, for example r = 1 flips each low
        // bit. With the first pass that makes 20 RC4 passes.
        for (int r = 1; r <= 19; r++) {
            for (int j = 0; j < 16; j++) {
                cascade[j] = (byte)(ownerKeyMat[j] ^ r);
            }
            o = Rc4.Transform(cascade, o);
        }

        byte[] fileKey;
        using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.MD5)) {
            hasher.AppendData(userPad);
            hasher.AppendData(o);
            var pbytes = new byte[4];
            BitConverter.TryWriteBytes(pbytes, p);
            hasher.AppendData(pbytes);
            hasher.AppendData(fileId);
            // The four 0xFF bytes are hashed only when metadata stays unencrypted.
            if (!encryptMetadata) {
                hasher.AppendData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }); // R=4 signals non-encrypted metadata
            }

            byte[] k = hasher.GetHashAndReset();
            for (int i = 0; i < 50; i++) {
                k = MD5.HashData(k.AsSpan(0, 16));
            }

            fileKey = k.AsSpan(0, 16).ToArray();
        }

        byte[] u;
        using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.MD5)) {
            hasher.AppendData(Pad);
            hasher.AppendData(fileId);
            u = Rc4.Transform(fileKey, hasher.GetHashAndReset());
        }
        for (int r = 1; r <= 19; r++) {
            for (int j = 0; j < 16; j++) {
                cascade[j] = (byte)(fileKey[j] ^ r);
            }
            u = Rc4.Transform(cascade, u);
        }
        // The 16 random bytes only pad /U to 32 bytes.
        u = Concat(u, RandomNumberGenerator.GetBytes(16)); // 32 bytes; first 16 are the check value

        var enc = new PdfDictionary(doc);
        enc.Set(PdfName.Filter, "Standard");
        enc.Set((PdfName)"V", 4); enc.Set((PdfName)"R", 4); enc.Set(PdfName.Length, 128);
        var stdcf = new PdfDictionary(doc);
        stdcf.Set((PdfName)"CFM", "AESV2");
        stdcf.Set((PdfName)"AuthEvent", "DocOpen");
        stdcf.Set(PdfName.Length, 16);
        var cf = new PdfDictionary(doc);
        cf.Set((PdfName)"StdCF", stdcf);
        enc.Set((PdfName)"CF", cf);
        enc.Set((PdfName)"StmF", "StdCF");
        enc.Set((PdfName)"StrF", "StdCF");
        enc.Set((PdfName)"P", p);
        enc.Set((PdfName)"O", new PdfString(o, isHex: true));
        enc.Set((PdfName)"U", new PdfString(u, isHex: true));
        enc.Set((PdfName)"EncryptMetadata", encryptMetadata);
        return enc;
    }

    // ------------------------------------------------------------- R=6 algorithm 2.B

    /// <summary>
    /// Algorithm 2.B: starting from SHA-256(password‖salt‖userData), each round AES-128-CBC
    /// encrypts password‖K‖userData repeated 64×, and the sum of the first 16 bytes mod 3
    /// selects SHA-256/-384/-512 for the next K. Runs at least 64 rounds, then until the
    /// last byte of E is at most round−32.
    /// </summary>
    private static byte[] Hash2B(byte[] password, byte[] salt, byte[] userData) {
        byte[] k = SHA256.HashData(Concat(password, salt, userData));
        int i = 0;
        byte[] e;
        while (true) {
            byte[] pkp = Concat(password, k, userData);
            // The buffer is 64 copies, so its length is always a multiple of 16. That lets CBC run
            // without padding whatever the password length, for example 10 + 32 + 48 = 90 bytes
            // gives 5760.
            var k1 = new byte[pkp.Length * 64];
            for (int off = 0; off < 64; off++) {
                Buffer.BlockCopy(pkp, 0, k1, off * pkp.Length, pkp.Length);
            }
            using (var aes = Aes.Create()) {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                aes.Key = k[..16].ToArray();
                aes.IV = k[16..32].ToArray();
                using var enc = aes.CreateEncryptor();
                e = enc.TransformFinalBlock(k1, 0, k1.Length);
            }
            int sum = 0;
            for (int x = 0; x < 16; x++) {
                sum += e[x];
            }
            // Because 256 ≡ 1 (mod 3), this byte sum mod 3 equals the first 16 bytes of E read as
            // one big number mod 3.
            k = (sum % 3) switch {
                0 => SHA256.HashData(e),
                1 => SHA384.HashData(e),
                _ => SHA512.HashData(e),
            };
            i++;
            // At round 64 the loop stops if E's last byte is ≤ 32, and at round 100 if it is ≤ 68.
            // The byte never exceeds 255, so the loop ends by round 287.
            if (i >= 64 && e[^1] <= i - 32) {
                break;
            }
        }
        // K may be 32, 48 or 64 bytes long; only the first 32 are used.
        return k[..32].ToArray();
    }

    private static byte[] AesNoPadEncrypt(byte[] key, byte[] data) {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;
        aes.Key = key;
        aes.IV = new byte[16];
        using var enc = aes.CreateEncryptor();
        return enc.TransformFinalBlock(data, 0, data.Length);
    }

    private static byte[] AesEcbEncrypt(byte[] key, byte[] block) {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        aes.Key = key;
        using var enc = aes.CreateEncryptor();
        return enc.TransformFinalBlock(block, 0, block.Length);
    }

    private static byte[] Utf8Password(string pw) {
        byte[] b = System.Text.Encoding.UTF8.GetBytes(pw);
        // UTF-8 bytes past 127 are dropped.
        return b.Length <= 127 ? b : b.AsSpan(0, 127).ToArray();
    }

    /// <summary>Algorithm 2 for R≤4: the password copied to its front, padded to 32 with Pad.</summary>
    private static byte[] PadPassword(byte[] pw) {
        var result = new byte[32];
        // Passwords longer than 32 bytes are cut to 32. An empty password yields Pad unchanged.
        int n = Math.Min(32, pw.Length);
        Array.Copy(pw, result, n);
        Array.Copy(Pad, 0, result, n, 32 - n);
        return result;
    }

    private static byte[] Concat(params byte[][] parts) {
        var result = new byte[parts.Sum(x => x.Length)];
        int o = 0;
        foreach (var part in parts) {
            Buffer.BlockCopy(part, 0, result, o, part.Length);
            o += part.Length;
        }
        return result;
    }
}
