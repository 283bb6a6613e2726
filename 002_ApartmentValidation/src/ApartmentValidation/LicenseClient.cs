/*
 * The licence client the guards and the classifier cache use: it reads and refreshes the state
 * kept by App.Ui.LicenseManager, which holds the one server protocol.
 */
using App.Ui;

namespace ApartmentValidation;

internal static class LicenseClient
{
    public static LicenseInfo GetCurrentLicense()
    {
        return LicenseManager.GetCurrentState();
    }

    public static bool HasFreshCache()
    {
        return LicenseManager.HasFreshCache();
    }

    public static void Refresh(bool force)
    {
        LicenseManager.Refresh(force);
    }

    /// <summary>Asks the server again and describes the state it leaves.</summary>
    public static LicenseStatus ValidateOnline()
    {
        LicenseInfo info = LicenseManager.Refresh(true);
        return new LicenseStatus
        {
            IsExpired = info.ExpiresOn.HasValue && info.ExpiresOn.Value <= DateTime.UtcNow,
            IsTrial = info.Status == JobStage.Queued,
            DaysRemaining = info.DaysRemaining,
            Status = info.GetStatusText()
        };
    }
}
