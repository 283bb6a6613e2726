/*
 * Holds one licence snapshot as LicenseManager builds it from an endpoint answer or the cached
 * token, and turns its status and expiry into the text shown to the user. Only the Draft and
 * Queued stages count as licensed.
 */
using System;
using App.Text;

namespace App.Ui
{
    /// <summary>
    /// Licence state and its display text.
    /// </summary>
    internal sealed class LicenseInfo
    {
        public JobStage Status
        {
            get { return aws; }
            set { aws = value; }
        }

        public DateTime? ExpiresOn
        {
            get { return awt; }
            set { awt = value; }
        }

        public string ProductKey
        {
            get => awu;
            set => awu = value;
        }

        public string Owner
        {
            get => awv;
            set => awv = value;
        }

        public bool IsLicensed
        {
            get { return this.Status == JobStage.Draft || this.Status == JobStage.Queued; }
        }

        /// <summary>
        /// Rounds the time left up to whole days, so 2.1 days left gives 3. A past expiry gives 0,
        /// and so does a missing one.
        /// </summary>
        public int DaysRemaining
        {
            get
            {
                if (!this.ExpiresOn.HasValue)
                    return 0;
                return Math.Max(0, (int)Math.Ceiling((this.ExpiresOn.Value - DateTime.UtcNow).TotalDays));
            }
        }

        /// <summary>True when the licence has an end date, so the guard checks the cache or the server.</summary>
        public bool C() => this.ExpiresOn.HasValue;

        /// <summary>The base licence allows the action.</summary>
        public bool D() => this.IsLicensed;

        /// <summary>
        /// Returns the same text as GetStatusText.
        /// </summary>
        public string E() => this.GetStatusText();

        public string GetStatusText()
        {
            switch (this.Status)
            {
                case JobStage.Draft:
                    // A Draft licence with DaysRemaining up to 3650 shows the day count, which is
                    // 0 when there is no expiry date. More than 3650 days shows a text without a
                    // count.
                    return this.DaysRemaining <= 3650 ? string.Format(StringTable.StringEntry1127(), (object)this.DaysRemaining) : StringTable.StringEntry1128();
                case JobStage.Queued:
                    // Queued always shows the day count.
                    return string.Format(StringTable.StringEntry1129(), (object)this.DaysRemaining);
                case JobStage.Running:
                    return StringTable.StringEntry1130();
                case JobStage.Suspended:
                    return StringTable.StringEntry1131();
                case JobStage.Resumed:
                    return StringTable.StringEntry1132();
                case JobStage.Finished:
                    return StringTable.StringEntry1133();
                default:
                    // Unknown, and any stage not listed above, falls through to this default text.
                    return StringTable.StringEntry1134();
            }
        }

        private JobStage aws;

        private DateTime? awt;

        private string awu;

        private string awv;
    }
}
