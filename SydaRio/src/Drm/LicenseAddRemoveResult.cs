/*
 * Wraps the outcome of adding or removing a license: a success carries the license, and a failure
 * carries the error code taken from the error detail. ErrorText looks up a localized message
 * through a resource name built from the error value, and falls back to a generic message with the
 * numeric code.
 */
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Properties;

namespace SydaRio.Drm
{
    public class LicenseAddResult
    {
        public LicenseAddResult(ILicense license)
        {
            License = license;
        }
        public LicenseAddResult(IAddLicenseErrorDetail detail)
        {            
            // A null detail, as passed by the parameterless constructor, yields the enum's default
            // value; License stays null on this path.
            Error = detail?.Error ?? default(AddLicenseError);
        }

        public LicenseAddResult() : this((IAddLicenseErrorDetail)null)
        {
        }

        public ILicense License { get; private set; }

        public AddLicenseError Error { get; private set; }

        /// <summary>
        /// An undefined error value such as 7 formats as "7", so the key Drm_AddLicenseError_7 is
        /// missing, GetString returns null and the fallback message shows 7.
        /// </summary>
        public string ErrorText => Resources.ResourceManager.GetString($"Drm_AddLicenseError_{Error}", Resources.Culture)
                                  ?? string.Format(Resources.Drm_AddLicenseError_UnknownWithNumber, (int)Error);
    }

    public class LicenseRemoveResult
    {
        public LicenseRemoveResult(ILicense license)
        {
            License = license;
        }

        public LicenseRemoveResult(IDeleteLicenseErrorDetail detail)
        {            
            // Same rule as for adding: a null detail gives the default error and leaves License
            // null.
            Error = detail?.Error ?? default(DeleteLicenseError);
        }

        public LicenseRemoveResult() : this((IDeleteLicenseErrorDetail)null)
        {
        }

        public ILicense License { get; private set; }

        public DeleteLicenseError Error { get; private set; }

        public string ErrorText
            => Resources.ResourceManager.GetString($"Drm_DeleteLicenseError_{Error}", Resources.Culture)
               ?? string.Format(Resources.Drm_DeleteLicenseError_UnknownWithNumber, (int)Error);
    }
}
