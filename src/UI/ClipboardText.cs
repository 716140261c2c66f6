using System.Threading;
using System.Windows.Forms;

namespace Chess.UI;

/// <summary>Robust clipboard bridge. Windows' clipboard is system-global and another app
/// (password managers, remote-desktop tools, anti-virus hooks) often holds it open for a
/// moment, which makes the raw <see cref="System.Windows.Forms.Clipboard"/> API throw
/// ExternalException("requested Clipboard operation did not succeed").</summary>
internal static class ClipboardText
{
    public static bool TrySet(string text)
    {
        try
        {
            // SetDataObject retries on its own, up to 10 times at 100 ms apart, so a held
            // clipboard can block the UI thread for about a second before this returns false.
            Clipboard.SetDataObject(text, copy: true, retryTimes: 10, retryDelay: 100);
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }

    public static string? TryGet()
    {
        // Each failed try sleeps 100 ms on the calling thread, so a clipboard held throughout
        // blocks for about a second and then gives null, the same result as non-text content.
        for (int i = 0; i < 10; i++)
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                Thread.Sleep(100);
            }
        }
        return null;
    }
}
