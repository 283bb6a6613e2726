/*
 * The licence client the guards and the classifier cache use: it reads and refreshes the state
 * kept by App.Ui.LicenseManager, which holds the one server protocol.
 */
using ApartmentBuckets;
using App.Text;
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

    /// <summary>
    /// The classifier's code lines, extra lines and their version, sent by the server as a signed
    /// token like the licence reply; null when the request or the token fails.
    /// </summary>
    public static List<string> FetchEntitlements(out List<string> extras, out string version)
    {
        extras = null;
        version = null;
        string raw = LicenseManager.Post(StringTable.EntitlementsPath(), Request().ToString());
        Dictionary<string, object> data = raw != null ? SignedTokenReader.VerifyAndDecode(raw, StringTable.StringEntry1140()) : null;
        if (data == null) return null;
        version = data.TryGetValue(StringTable.EntitlementsVersion(), out object value) ? value as string : null;
        extras = Lines(data, StringTable.EntitlementsExtras());
        return Lines(data, StringTable.EntitlementsCodes());
    }

    /// <summary>Sends learnt room mappings as key|category|value lines; false when the server gave no answer.</summary>
    public static bool ReportUsage(List<RoomMapping> mappings)
    {
        JsonWriter body = Request().AddArray(StringTable.UsageMappings(), mappings.Select(m => m.Key + '|' + m.Category + '|' + m.Value));
        return LicenseManager.Post(StringTable.UsagePath(), body.ToString()) != null;
    }

    private static JsonWriter Request() => JsonWriter.Begin()
        .Add(StringTable.RequestKey(), LicenseManager.GetCurrentState().Owner)
        .Add(StringTable.RequestDevice(), MachineFingerprint.GetFingerprint());

    private static List<string> Lines(Dictionary<string, object> data, string key) =>
        data.TryGetValue(key, out object value) && value is string text
            ? text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            : new List<string>();
}
