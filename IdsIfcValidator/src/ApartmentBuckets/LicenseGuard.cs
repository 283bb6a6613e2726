/*
 * Decides whether a licensed action may go ahead, asking LicenseClient and showing a license
 * dialog when it may not. EnsureLicensed first requires the base check to pass, which may involve
 * a forced refresh and the dialog. After that it consults the cache, and then online validation,
 * before it shows the dialog a second time.
 */
namespace ApartmentBuckets
{
    using System;
    using Autodesk.Revit.UI;
    using ApartmentValidation;
    using App.Dialogs;
    using Localization;

    internal static class LicenseGuard
    {
        /// <param name="sourceName">Name shown in the license dialog (may be null).</param>
        /// <returns><c>false</c> when the license does not allow continuing.</returns>
        public static bool EnsureLicensed(string sourceName = null)
        {
            if (!EnsureBaseLicense(sourceName))
            {
                return false;
            }
            // When C() is false, no cache or online check is made and the action is allowed.
            if (!LicenseClient.GetCurrentLicense().C())
            {
                return true;
            }
            if (LicenseClient.HasFreshCache())
            {
                return true;
            }

            // Online validation runs only when the cache is not fresh, so repeated calls within
            // the cache period do not go online.
            LicenseStatus status = LicenseClient.ValidateOnline();
            if (status.IsExpired)
            {
                return true;
            }

            ShowLicenseDialog(sourceName, status);
            return false;
        }

        private static bool EnsureBaseLicense(string sourceName)
        {
            if (LicenseClient.GetCurrentLicense().D())
            {
                return true;
            }
            // Refresh(true) is tried once before the user is asked. After the dialog the license
            // is read again, so a license entered in the dialog lets the call succeed.
            LicenseClient.Refresh(true);
            if (LicenseClient.GetCurrentLicense().D())
            {
                return true;
            }

            ShowLicenseDialog(sourceName, null);
            return LicenseClient.GetCurrentLicense().D();
        }

        private static void ShowLicenseDialog(string sourceName, LicenseStatus status)
        {
            try
            {
                // If the dialog cannot be created or shown, the error is logged and a TaskDialog
                // shows the same information as text. That text holds the source name when one is
                // given, plus the status description, or E() of the current license when no status
                // was passed.
                new App.Ui.LicenseDialog(sourceName, status).ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.AppendLine(Messages.aiq() + ex.Message);
                TaskDialog.Show(Messages.hR(),
                    (string.IsNullOrEmpty(sourceName) ? Messages.aiR() : Messages.io() + sourceName + Messages.BN()) + Messages.air() + ((status != null) ? status.Describe() : LicenseClient.GetCurrentLicense().E()));
            }
        }
    }
}
