// Stand-in for the maker's DRM client library (Oblerio.DRM): the licence-management contract (licences,
// articles, the local repository, its events and errors).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Oblerio.DRM.Client.Contract.LicenseManagement
{
    public enum StorageLocation
    {
        Device = 0,
        MemoryCard = 1,
        Flash = Device,
    }

    public enum LicenseStatus
    {
        Free,
        Reset,
        Assigned,
        Activated,
    }

    public enum LicenseType
    {
        Runtime,
        RuntimeEvaluationExtension,
        Engineering,
    }

    public enum LicenseRegistrationType
    {
        Anonymous,
        Personal,
    }

    public enum AddLicenseError
    {
        Unknown = 0,
        InvalidLicenseKey,
        AlreadyExisting,
        /// <summary>The licence service could not be contacted, or refused.</summary>
        ServiceNotAvailable,
    }

    public enum DeleteLicenseError
    {
        Unknown = 0,
        NotExisting,
        LicenseAssigned,
        /// <summary>The licence service could not be contacted, or refused.</summary>
        ServiceNotAvailable,
    }

    /// <summary>A recorded misuse of a licence.</summary>
    public class LicenseMisuse
    {
    }

    public interface ILicenseArticle
    {
        string ArticleNumber { get; }
        string ArticleDescription { get; }
        bool IsFlexible { get; }
        bool Display { get; }
        bool Transferable { get; }
        short? Points { get; }
        short ProductCode { get; }
    }

    public interface ILicense
    {
        ILicenseArticle ArticleInfo { get; }
        string ArticleNumber { get; }
        string LicenseKey { get; }
        LicenseStatus Status { get; }
        LicenseType LicenseType { get; }
        LicenseRegistrationType RegistrationType { get; }
        string CustomerName { get; }
        string HardwareId { get; }
        string MacAddress { get; }
        string SerialNumber { get; }
        bool IsTheSameLicense(string licenseKey);
        string GetLocalizedStatus(CultureInfo cultureInfo);
    }

    public class LicensesChangedEventArgs : EventArgs
    {
        public LicensesChangedEventArgs(IEnumerable<ILicense> affectedLicenses)
        {
            AffectedLicenses = affectedLicenses;
        }

        public IEnumerable<ILicense> AffectedLicenses { get; }
    }

    public interface IAddLicenseErrorDetail
    {
        string LicenseKey { get; }
        string CustomerName { get; }
        AddLicenseError Error { get; }
    }

    public class AddLicenseException : Exception
    {
        public AddLicenseException(string message, IEnumerable<IAddLicenseErrorDetail> details, Exception innerException = null)
            : base(message, innerException)
        {
            AddLicenseErrorDetails = details;
        }

        public IEnumerable<IAddLicenseErrorDetail> AddLicenseErrorDetails { get; }
    }

    public interface IDeleteLicenseErrorDetail
    {
        string LicenseKey { get; }
        DeleteLicenseError Error { get; }
    }

    public class DeleteLicenseException : Exception
    {
        public DeleteLicenseException(string message, IEnumerable<IDeleteLicenseErrorDetail> details, Exception innerException = null)
            : base(message, innerException)
        {
            DeleteLicenseErrorDetails = details;
        }

        public IEnumerable<IDeleteLicenseErrorDetail> DeleteLicenseErrorDetails { get; }
    }

    /// <summary>The local licence repository.</summary>
    public interface ILicenseRepository
    {
        IEnumerable<ILicense> GetLicenses();

        /// <summary>Adds licence keys; a key is activated at the licence service first.</summary>
        Task<IReadOnlyCollection<ILicense>> AddLicensesAsync(IEnumerable<string> licenseKeys, string customerName, CancellationToken cancellationToken);

        /// <summary>
        /// Deletes licences. A licence registered to a customer is only deleted here; an anonymous one is
        /// returned to the licence service first when <paramref name="returnAnonymous"/> is set.
        /// </summary>
        Task DeleteLicensesAsync(IEnumerable<string> licenseKeys, bool deleteAssigned, bool returnAnonymous);

        /// <summary>Reads the licences in the data a device returned for one storage.</summary>
        IEnumerable<ILicense> FromEncryptedLicenseData(byte[] data, byte[] hardwareId);

        event EventHandler<LicensesChangedEventArgs> LicensesAdded;
        event EventHandler<LicensesChangedEventArgs> LicensesDeleted;
        event EventHandler<LicensesChangedEventArgs> LicensesStatusUpdated;
        event EventHandler RepositoryUpdated;
    }
}
