/*
 * Guards a feature behind the licence. It accepts the current state if licensed, then tries a
 * forced refresh, and only then opens LicenseDialog. It returns whatever licence state the manager
 * holds afterwards.
 */
using System;
using App.Text;
using Autodesk.Revit.UI;

namespace App.Ui
{
    internal static class LicenseGuard
    {
        public static bool EnsureLicensed(string feature = null)
        {
            if (LicenseManager.GetCurrentState().IsLicensed) return true;
            // The forced refresh contacts the endpoint even when no key is stored, and blocks the
            // caller until it returns.
            LicenseManager.Refresh(true);
            if (LicenseManager.GetCurrentState().IsLicensed) return true;
            try
            {
                LicenseDialog dialog = new LicenseDialog(feature);
                dialog.ShowDialog();
            }
            catch (Exception e)
            {
                // If the dialog cannot be shown, the failure is logged and a Revit task dialog
                // reports the feature and the current status instead.
                ApartmentValidation.Logger.AppendLine(StringTable.StringEntry1192() + e.Message);
                TaskDialog.Show(StringTable.StringEntry763(),
                    (string.IsNullOrEmpty(feature)
                        ? StringTable.StringEntry1193()
                        : StringTable.StringEntry804() + feature + StringTable.StringEntry129())
                    + StringTable.StringEntry1194() + LicenseManager.GetCurrentState().GetStatusText());
            }
            return LicenseManager.GetCurrentState().IsLicensed;
        }
    }
}
