namespace TalkyLlm;

/// <summary>
/// Pay-as-you-go billing for one caller context (sku, install, chosen user).
/// Mirrors <see cref="ITalkyDialogue"/>: the <see cref="ITalkyEndpoint"/> never carries these,
/// and a null <see cref="ITalkyBilling"/> simply means the host added no billing UI.
/// </summary>
public interface ITalkyBilling
{
    TalkyContext Context { get; }

    /// <summary>Creates a portal hand-off URL and opens it in the system browser. Throws <see cref="TalkyBillingUnavailableException"/> when billing is unavailable.</summary>
    Task OpenPortalAsync(TalkyPortalSessionRequest request, CancellationToken cancellationToken = default);

    /// <summary>Current balance and backing for the context, or null when billing is unavailable.</summary>
    Task<TalkyBillingStatus?> SnapshotAsync(CancellationToken cancellationToken = default);
}

/// <summary>Opens a URL in the system browser.</summary>
public interface ITalkyBrowserOpener
{
    /// <returns>True when a browser was started.</returns>
    bool Open(Uri uri);
}

/// <summary>Launches the platform default browser.</summary>
public sealed class TalkySystemBrowserOpener : ITalkyBrowserOpener
{
    /// <summary>
    /// Any failure to launch reports false rather than throwing. A true result means only that the
    /// launcher process started.
    /// </summary>
    public bool Open(Uri uri)
    {
        try
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // Shell execution hands the URL to the default browser on Windows. Linux and other
                // platforms fall through to xdg-open.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
                return true;
            }
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                System.Diagnostics.Process.Start("open", uri.ToString());
                return true;
            }
            System.Diagnostics.Process.Start("xdg-open", uri.ToString());
            return true;
        }
        catch
        {
            return false;
        }
    }
}
