using System.Security.Cryptography.X509Certificates;
using Garrobex.Pdf.Signing;

namespace DalraTor.Services;

/// <summary>Where signing certificates live on Windows.
/// <para>
/// The Windows certificate store shows every certificate in <c>CurrentUser\My</c>: anything
/// imported through the Windows certificate manager or installed by a card or token provider.
/// The key stays behind whatever provider installed it, and signing goes through it.
/// </para>
/// <para>
/// A PFX opened from disk is not stored anywhere. It is a private key sitting in a file, and
/// writing it down anywhere is out of the question, so signing with one is a choice made each
/// time the file is opened.
/// </para>
/// </summary>
public static class CertificateStore
{
    /// <summary>Certificates we can sign with; those whose private key is missing come last.</summary>
    public static List<Entry> PersonalCertificates()
    {
        var found = new List<Entry>();
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // A missing store is not created. It throws instead, and the outer catch then returns
            // an empty list.
            store.Open(OpenFlags.OpenExistingOnly);
            foreach (var c in store.Certificates)
            {
                if (!c.HasPrivateKey) continue;
                if (c.NotAfter < DateTime.Now) continue;   // a signature on an expired certificate is invalid
                // If the certificate says nothing about what it may do, there is nothing to
                // warn about. But if it names uses and neither NonRepudiation nor
                // DigitalSignature is among them, the PDF viewer would treat the signature
                // as invalid, so it does not get to be offered.
                bool usable = true;
                // Any single key-usage extension that lacks both flags is enough to drop the
                // certificate.
                foreach (X509Extension ext in c.Extensions)
                    if (ext is X509KeyUsageExtension ku
                        && (ku.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) == 0)
                        usable = false;
                if (!usable) continue;
                // Resolving the key is what tells us the key is actually there. A certificate
                // can exist while the provider behind it has gone or the private-key container
                // has been moved to another machine; those are marked and listed last.
                bool keyPresent;
                // Any exception while opening the key counts as the key being absent. The
                // certificate is still listed.
                try { using var key = CmsSignature.OpenRsaKey(c); keyPresent = key is not null || c.GetECDsaPrivateKey() is not null; }
                catch { keyPresent = false; }
                found.Add(new Entry(c, Describe(c) + (keyPresent ? "" : "  (private key not available on this PC)"),
                    keyPresent ? "Windows certificate store" : "Windows certificate store (key missing)"));
            }
        }
        catch { /* the store is occasionally unreadable on stripped-down machines */ }
        // Sort order depends on the word "missing" in Source, so renaming that label changes which
        // entries sink. Ties are sorted by Display, ignoring case.
        return found.OrderBy(e => e.Source.Contains("missing") ? 1 : 0).ThenBy(e => e.Display, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Load a PFX. The certificate is not copied anywhere; nothing is written.</summary>
    public static Entry LoadPfx(string path, string password)
    {
        // PersistKeySet is deliberately NOT set: the key is held in the process, used, and gone.
        var cert = new X509Certificate2(path, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        if (!cert.HasPrivateKey) throw new InvalidOperationException("The file contains no private key.");
        // Source holds only the file name, not the full path.
        return new Entry(cert, Describe(cert), Path.GetFileName(path));
    }

    public static string Describe(X509Certificate2 c)
    {
        string who = c.GetNameInfo(X509NameType.SimpleName, false);
        string issuer = c.GetNameInfo(X509NameType.SimpleName, true);
        // The expiry date is shown as yyyy-MM-dd whatever the machine's culture.
        return $"{who}  —  issued by {issuer}, expires {c.NotAfter:yyyy-MM-dd}";
    }

    public sealed record Entry(X509Certificate2 Certificate, string Display, string Source);
}
