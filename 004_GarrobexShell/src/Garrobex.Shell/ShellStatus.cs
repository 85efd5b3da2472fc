namespace Garrobex.Shell;

/// <summary>Status codes the <see cref="Native"/> entry points return to the shell host.</summary>
public static class ShellStatus
{
    /// <summary>The call succeeded.</summary>
    public const int Ok = 0;

    /// <summary>A pointer was null, a size not positive, or the handle or page index not valid.</summary>
    public const int InvalidArgument = 1;

    /// <summary>The document is encrypted and needs a password.</summary>
    public const int Password = 2;

    /// <summary>The bytes are not a PDF the engine can read.</summary>
    public const int Unsupported = 3;

    /// <summary>Any other failure.</summary>
    public const int Failure = 4;
}
