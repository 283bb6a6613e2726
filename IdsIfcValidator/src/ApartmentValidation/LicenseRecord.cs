/*
 * Mutable holder for one license entry: key, product code, customer name, optional issue and
 * expiry dates, and a trial flag. Each property reads and writes its own private field with no
 * checks, so any value, including null strings and null dates, is accepted as given.
 */
using System;

namespace ApartmentValidation
{
    internal sealed class LicenseRecord
    {
        public string LicenseKey { get { return licenseKey; } set { licenseKey = value; } }

        public string ProductCode { get { return productCode; } set { productCode = value; } }

        public string CustomerName { get { return customerName; } set { customerName = value; } }

        public DateTime? IssuedOn { get { return issuedOn; } set { issuedOn = value; } }

        public DateTime? ExpiresOn { get { return expiresOn; } set { expiresOn = value; } }

        public bool IsTrial { get { return isTrial; } set { isTrial = value; } }

        private string licenseKey;
        private string productCode;
        private string customerName;
        private DateTime? issuedOn;
        private DateTime? expiresOn;
        private bool isTrial;
    }
}
