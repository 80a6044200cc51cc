/*
 * Disposable license store whose licenses can be listed, added by key and customer name, removed,
 * or parsed from raw data for a hardware ID. Adding and removing take a cancellation token, and
 * changes are announced through events. The file also defines license error and license state
 * values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Oblerio.DRM.Client.Contract.LicenseManagement;

namespace SydaRio.Drm
{
    public interface ILicenseRepository : IDisposable
    {
        bool AllowOnline { get; set; }
        IEnumerable<ILicense> GetLicenses();
        LicenseAddResult Add(string key, string customerName, CancellationToken cancellationToken);
        LicenseRemoveResult Remove(ILicense license, CancellationToken cancellationToken);

        IEnumerable<ILicense> FromData(byte[] data, byte[] hardwareId);
        event EventHandler<LicensesChangedEventArgs> LicensesAdded;
        event EventHandler<LicensesChangedEventArgs> LicensesDeleted;
        event EventHandler<LicensesChangedEventArgs> LicensesStatusUpdated;
        event EventHandler RepositoryUpdated;
    }

    public enum LicenseError
    {
        PersonalWrongName,
        AnonymousCannotActivate,
        AlreadyExisting,
    }

    /// <summary>
    /// Unknown is value 0, so an unset LicenseState reads as Unknown, not Licensed.
    /// </summary>
    public enum LicenseState
    {
        Unknown,
        NotSupported,
        Licensed,
        Evaluation,
        Expired,
    }
}
