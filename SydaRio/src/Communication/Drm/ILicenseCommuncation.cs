/*
 * Internal contract, visible only inside its assembly, for reading the current license state and
 * the list of licenses.
 */
using System.Collections.Generic;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Drm;

namespace SydaRio.Communication.Drm
{
    internal interface ILicenseCommuncation
    {
        LicenseStateInfo ReadLicenseState();
        IEnumerable<ILicense> ReadLicenses();
    }
}
