/*
 * Holds the outcome of a license check and turns it into a message for the user. The two flags are
 * tested before the Status text, so an expired license is reported as expired even if it is also a
 * trial, and a trial wins over any status string. Records starts as an empty list, not null.
 */
namespace ApartmentValidation
{
    using System.Collections.Generic;
    using Localization;

    internal sealed class LicenseStatus
    {
        public bool IsExpired { get { return isExpired; } set { isExpired = value; } }

        public string Status { get { return status; } set { status = value; } }

        public bool IsTrial { get { return isTrial; } set { isTrial = value; } }

        public int DaysRemaining { get { return daysRemaining; } set { daysRemaining = value; } }

        public int UsageCount { get { return usageCount; } set { usageCount = value; } }

        public List<LicenseRecord> Records { get { return records; } set { records = value; } }

        /// <summary>
        /// Status is compared with fixed Messages values by ordinal string equality, and the first
        /// match wins. Only the first known value also puts UsageCount and DaysRemaining into the
        /// text. An unrecognised Status falls through to a generic message that includes the raw
        /// status only when it is neither null nor empty.
        /// </summary>
        public string Describe()
        {
            if (this.IsExpired) { return Messages.aiI(); }
            if (this.IsTrial) { return Messages.aii(); }

            string current = this.Status;
            if (current == Messages.iu()) { return Messages.aiJ() + this.UsageCount + Messages.iv() + this.DaysRemaining + Messages.BR(); }
            if (current == Messages.aII()) { return Messages.MQ(); }
            if (current == Messages.aIh()) { return Messages.MT(); }
            if (current == Messages.aIj()) { return Messages.aij(); }
            if (current == Messages.aIu()) { return Messages.aiK(); }
            return Messages.aik() + (string.IsNullOrEmpty(this.Status) ? Messages.e() : Messages.BQ() + this.Status + Messages.BR());
        }

        private bool isExpired;
        private string status;
        private bool isTrial;
        private int daysRemaining;
        private int usageCount;
        private List<LicenseRecord> records = new List<LicenseRecord>();
    }
}
