/*
 * Wraps a Series750 update package so that callers can test it against a controller's order
 * number, firmware version and hardware index, and can read the package's firmware revision and
 * release index. The package is loaded either from a path through the base constructor or from a
 * stream through Load.
 */
using System;
using System.IO;
using SydaRio.Data;
using Oblerio.FirmwareUpdate.Series750.UpdatePackage;

namespace SydaRio.FirmwareUpdate
{
    public class FirmwareUpdateFile : UpdatePackage
    {
        public FirmwareUpdateFile(string path) : base(path)
        {
        }

        public FirmwareUpdateFile(Stream file)
        {
            Load(file);
        }

        public bool AllowsUpdate(OrderNumber identificationOrderNumber, Version version, int hardwareIndex)
        {
            // Four checks run in order: the short normalized order number before the full one, and
            // downgrade before upgrade within each. The first match allows the update, and the
            // hardware index is passed as text, for example 2 becomes "2".
            return AllowsDowngrade(identificationOrderNumber.NormalizedShort, version.ToString(), hardwareIndex.ToString()) ||
                AllowsUpgrade(identificationOrderNumber.NormalizedShort, version.ToString(), hardwareIndex.ToString()) ||
                AllowsDowngrade(identificationOrderNumber.Normalized, version.ToString(), hardwareIndex.ToString()) ||
                AllowsUpgrade(identificationOrderNumber.Normalized, version.ToString(), hardwareIndex.ToString());
        }

        public string SoftwareRevision
        {
            // The control file info is fetched again on every property read.
            get { return GetControlFileInfo().FirmwareDescription.Revision.ToString(); }
        }

        public string SoftwareReleaseIndex
        {
            get { return GetControlFileInfo().FirmwareDescription.ReleaseIndex.ToString(); }
        }
    }
}
