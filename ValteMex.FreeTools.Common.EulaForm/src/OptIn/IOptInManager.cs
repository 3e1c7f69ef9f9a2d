/*
 * Holds settable opted-in and skipped flags, plus a read-only flag saying whether to show the
 * dialog.
 */
namespace ValteMex.FreeTools.Common.EulaForm.OptIn
{
    public interface IOptInManager
    {
        bool HasUserOptedIn { get; set; }

        bool HasUserSkippedOptIn { get; set; }

        bool ShouldShowOptInDialog { get; }
    }
}
