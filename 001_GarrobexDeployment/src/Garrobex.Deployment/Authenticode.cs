using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Garrobex.Deployment;

/// <summary>
/// Checks the Authenticode signature of a downloaded installer before it is run elevated: Windows must
/// trust the signature (WinVerifyTrust, revocation checked along the chain), and the signer must be the
/// expected publisher.
/// </summary>
public static class Authenticode
{
    /// <summary>
    /// Null when <paramref name="path"/> carries a signature Windows trusts, made by
    /// <paramref name="publisher"/>; otherwise why it does not, in words to show the user.
    /// Off Windows nothing can be verified, and that is what is reported.
    /// </summary>
    public static string? Verify(string path, string publisher)
    {
        if (!OperatingSystem.IsWindows())
            return "The signature was not verified: signatures can only be checked on Windows.";

        int result = WinVerifyTrustFile(Path.GetFullPath(path));
        if (result != 0)
            return $"Windows does not trust its signature (0x{result:X8}).";

        string signer;
        try
        {
#pragma warning disable SYSLIB0057 // X509CertificateLoader cannot read the signer out of a signed file
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            signer = certificate.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return "The signer's certificate could not be read.";
        }

        bool expected = signer.Equals(publisher, StringComparison.OrdinalIgnoreCase)
                        || signer.StartsWith(publisher + " ", StringComparison.OrdinalIgnoreCase);
        return expected ? null : $"It is signed by \"{signer}\", not by {publisher}.";
    }

    private static int WinVerifyTrustFile(string path)
    {
        IntPtr filePath = Marshal.StringToHGlobalUni(path);
        var file = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath };
        IntPtr filePtr = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WinTrustData
            {
                Size = Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,            // WTD_UI_NONE
                RevocationChecks = 1,    // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1,         // WTD_CHOICE_FILE
                File = filePtr,
                StateAction = 0,         // WTD_STATEACTION_IGNORE
            };
            return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);   // INVALID_HANDLE_VALUE: no UI
        }
        finally
        {
            Marshal.FreeHGlobal(filePtr);
            Marshal.FreeHGlobal(filePath);
        }
    }

    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public IntPtr FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);
}
