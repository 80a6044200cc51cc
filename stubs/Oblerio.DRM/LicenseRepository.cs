// Stand-in for the maker's DRM client library (Oblerio.DRM): the local licence repository, kept in the
// file drm.licenses in the repository folder. New keys are activated at the licence service, whose
// stand-in always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using Oblerio.DRM.Client.DrmService;
using Oblerio.DRM.Contract.Data;
using Oblerio.DRM.Contract.Logging;

namespace Oblerio.DRM.Client.LicenseManagement
{
    /// <summary>
    /// One licence a line: "key;article number;status;registration type;hardware id;MAC address;customer",
    /// lines starting with # are comments.
    /// </summary>
    internal class LicenseRepository : ILicenseRepository
    {
        private static readonly Regex _keyRegex = new Regex("^[A-Za-z0-9]{5}(-[A-Za-z0-9]{5}){7}$");

        private readonly object _lock = new object();
        private readonly string _path;
        private readonly LicenseArticleRepository _articles;
        private readonly DrmServiceSynchronizer _service;
        private readonly ILogger _logger;
        private List<License> _licenses = new List<License>();

        internal LicenseRepository(string path, LicenseArticleRepository articles, DrmServiceSynchronizer service, ILogger logger)
        {
            _path = path;
            _articles = articles;
            _service = service;
            _logger = logger;
            Load();
            // The licences' articles may have changed with the catalogue.
            _articles.Reloaded += (s, e) => RepositoryUpdated?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<LicensesChangedEventArgs> LicensesAdded;
        public event EventHandler<LicensesChangedEventArgs> LicensesDeleted;
        public event EventHandler<LicensesChangedEventArgs> LicensesStatusUpdated;
        public event EventHandler RepositoryUpdated;

        private void Load()
        {
            var licenses = new List<License>();
            if (File.Exists(_path))
            {
                foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    if (line.Trim().Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    var f = line.Split(new[] { ';' }, 7);
                    licenses.Add(new License
                    {
                        LicenseKey = f[0],
                        ArticleNumber = f[1],
                        Status = (LicenseStatus)Enum.Parse(typeof(LicenseStatus), f[2]),
                        RegistrationType = (LicenseRegistrationType)Enum.Parse(typeof(LicenseRegistrationType), f[3]),
                        HardwareId = f[4].Length == 0 ? null : f[4],
                        MacAddress = f[5].Length == 0 ? null : f[5],
                        CustomerName = f[6].Length == 0 ? null : f[6],
                        Articles = _articles,
                    });
                }
            }
            lock (_lock)
            {
                _licenses = licenses;
            }
            _logger.InfoFormat("{0} licences loaded from {1}", licenses.Count, _path);
        }

        private void Save()
        {
            var lines = new List<string> { "# key;article number;status;registration type;hardware id;MAC address;customer" };
            lines.AddRange(_licenses.Select(l => string.Join(";", l.LicenseKey, l.ArticleNumber, l.Status, l.RegistrationType,
                l.HardwareId, l.MacAddress, l.CustomerName)));
            File.WriteAllLines(_path, lines, Encoding.UTF8);
        }

        public IEnumerable<ILicense> GetLicenses()
        {
            lock (_lock)
            {
                return _licenses.Select(l => l.Clone()).ToList();
            }
        }

        internal License Find(string key)
        {
            lock (_lock)
            {
                return _licenses.FirstOrDefault(l => l.IsTheSameLicense(key))?.Clone();
            }
        }

        public Task<IReadOnlyCollection<ILicense>> AddLicensesAsync(IEnumerable<string> licenseKeys, string customerName, CancellationToken cancellationToken)
        {
            var keys = licenseKeys.ToList();
            return Task.Run<IReadOnlyCollection<ILicense>>(() =>
            {
                var errors = new List<ErrorDetail>();
                var toActivate = new List<string>();
                foreach (var key in keys)
                {
                    if (!_keyRegex.IsMatch(key ?? ""))
                    {
                        errors.Add(new ErrorDetail(key, customerName, AddLicenseError.InvalidLicenseKey));
                    }
                    else if (Find(key) != null)
                    {
                        errors.Add(new ErrorDetail(key, customerName, AddLicenseError.AlreadyExisting));
                    }
                    else
                    {
                        toActivate.Add(key);
                    }
                }

                // What a key stands for (its article) is only known to the licence service.
                if (toActivate.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!_service.IsOnlineAllowed(OnlineOperation.ActivateLicense))
                    {
                        errors.AddRange(toActivate.Select(k => new ErrorDetail(k, customerName, AddLicenseError.ServiceNotAvailable)));
                    }
                    else
                    {
                        try
                        {
                            _service.Call("activate " + string.Join(",", toActivate));
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Licence activation failed", ex);
                            errors.AddRange(toActivate.Select(k => new ErrorDetail(k, customerName, AddLicenseError.ServiceNotAvailable)));
                        }
                    }
                }

                if (errors.Count > 0)
                {
                    throw new AddLicenseException("The licences could not be added.", errors);
                }
                return new List<ILicense>();
            }, cancellationToken);
        }

        public Task DeleteLicensesAsync(IEnumerable<string> licenseKeys, bool deleteAssigned, bool returnAnonymous)
        {
            var keys = licenseKeys.ToList();
            return Task.Run(() =>
            {
                var errors = new List<ErrorDetail>();
                var deleted = new List<ILicense>();
                foreach (var key in keys)
                {
                    var license = Find(key);
                    if (license == null)
                    {
                        errors.Add(new ErrorDetail(key, DeleteLicenseError.NotExisting));
                        continue;
                    }
                    if (license.Status == LicenseStatus.Assigned && !deleteAssigned)
                    {
                        errors.Add(new ErrorDetail(key, DeleteLicenseError.LicenseAssigned));
                        continue;
                    }
                    // An anonymous licence goes back to the licence service, so it can be used again.
                    if (license.RegistrationType == LicenseRegistrationType.Anonymous && returnAnonymous)
                    {
                        if (!_service.IsOnlineAllowed(OnlineOperation.ReturnLicense))
                        {
                            errors.Add(new ErrorDetail(key, DeleteLicenseError.ServiceNotAvailable));
                            continue;
                        }
                        try
                        {
                            _service.Call("return " + key);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Licence return failed", ex);
                            errors.Add(new ErrorDetail(key, DeleteLicenseError.ServiceNotAvailable));
                            continue;
                        }
                    }
                    lock (_lock)
                    {
                        _licenses.RemoveAll(l => l.IsTheSameLicense(key));
                        Save();
                    }
                    deleted.Add(license);
                }

                if (deleted.Count > 0)
                {
                    LicensesDeleted?.Invoke(this, new LicensesChangedEventArgs(deleted));
                }
                if (errors.Count > 0)
                {
                    throw new DeleteLicenseException("The licences could not be deleted.", errors);
                }
            });
        }

        public IEnumerable<ILicense> FromEncryptedLicenseData(byte[] data, byte[] hardwareId)
        {
            return LicenseBlock.Read(data).Select(f =>
            {
                var known = Find(f[0]);
                return new License
                {
                    LicenseKey = f[0],
                    ArticleNumber = f[1],
                    HardwareId = f[2],
                    CustomerName = f[3].Length == 0 ? null : f[3],
                    RegistrationType = known?.RegistrationType ?? (f[3].Length == 0 ? LicenseRegistrationType.Anonymous : LicenseRegistrationType.Personal),
                    Status = LicenseStatus.Assigned,
                    MacAddress = known?.MacAddress,
                    Articles = _articles,
                };
            }).ToList();
        }

        /// <summary>Sets the status and hardware binding of the known licences among the given ones and saves them.</summary>
        internal void UpdateStatus(IEnumerable<ILicense> licenses, LicenseStatus status, string hardwareId, string macAddress)
        {
            var updated = new List<ILicense>();
            lock (_lock)
            {
                foreach (var license in _licenses.Where(l => licenses.Any(x => l.IsTheSameLicense(x.LicenseKey))))
                {
                    license.Status = status;
                    license.HardwareId = hardwareId;
                    license.MacAddress = macAddress;
                    updated.Add(license.Clone());
                }
                if (updated.Count > 0)
                {
                    Save();
                }
            }
            if (updated.Count > 0)
            {
                LicensesStatusUpdated?.Invoke(this, new LicensesChangedEventArgs(updated));
            }
        }

        private class ErrorDetail : IAddLicenseErrorDetail, IDeleteLicenseErrorDetail
        {
            public ErrorDetail(string key, string customerName, AddLicenseError error)
            {
                LicenseKey = key;
                CustomerName = customerName;
                Error = error;
            }

            public ErrorDetail(string key, DeleteLicenseError error)
            {
                LicenseKey = key;
                DeleteError = error;
            }

            public string LicenseKey { get; }
            public string CustomerName { get; }
            public AddLicenseError Error { get; }
            public DeleteLicenseError DeleteError { get; }
            DeleteLicenseError IDeleteLicenseErrorDetail.Error => DeleteError;
        }
    }
}
