/*
 * License storage behind one interface, with an empty base class and two concrete backends.
 * DrmLicenseRepository wraps the DRM library's repository: it blocks on that library's async
 * calls, maps library exceptions to result objects and forwards event subscriptions straight to
 * it. DemoLicenseRepository keeps an in-memory list of sample licenses, adds artificial delays and
 * raises its own add and delete events. Callers use the result objects rather than exceptions to
 * learn whether an add or remove worked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Oblerio.DRM.Client.Contract.LicenseManagement;

namespace SydaRio.Drm
{
    /// <summary>
    /// Plain data holder. Both lists are created in the constructor and cannot be replaced, so they
    /// are never null.
    /// </summary>
    internal class LockLicenseRequirement
    {
        public LockLicenseRequirement()
        {
            LockedLicenses = new List<Data.OrderNumber>();
            RemovedLicenses = new List<ILicense>();
        }

        public Data.OrderNumber OrderNumber { get; set; }
        public int Count { get; set; }
        public int Points { get; set; }
        public List<Data.OrderNumber> LockedLicenses { get; }
        public List<ILicense> RemovedLicenses { get; }
    }

    /// <summary>
    /// Base class whose members do nothing or return empty values. Derived classes override only
    /// the members they need.
    /// </summary>
    internal class LicenseRepository : ILicenseRepository
    {
        /// <summary>
        /// Protected, so only the derived repositories can create instances.
        /// </summary>
        protected LicenseRepository()
        {
        }

        public bool AllowOnline { get; set; }

        public virtual IEnumerable<ILicense> GetLicenses()
        {
            return Enumerable.Empty<ILicense>();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The base returns null here, while the derived classes return a LicenseAddResult.
        /// </summary>
        public virtual LicenseAddResult Add(string key, string customerName, CancellationToken cancellationToken)
        {
            return null;
        }

        public virtual LicenseRemoveResult Remove(ILicense license, CancellationToken cancellationToken)
        {
            return new LicenseRemoveResult();
        }

        /// <summary>
        /// The base returns null, not an empty sequence.
        /// </summary>
        public virtual IEnumerable<ILicense> FromData(byte[] data, byte[] hardwareId)
        {
            return null;
        }

        public virtual event EventHandler<LicensesChangedEventArgs> LicensesAdded;
        public virtual event EventHandler<LicensesChangedEventArgs> LicensesDeleted;
        public virtual event EventHandler<LicensesChangedEventArgs> LicensesStatusUpdated;
        public virtual event EventHandler RepositoryUpdated;
    }

    /// <summary>
    /// Carries no message or inner exception.
    /// </summary>
    public class LicenseException : ApplicationException
    {
        public LicenseException() : base()
        {
        }
    }

    internal class DrmLicenseRepository : LicenseRepository
    {
        /// <summary>
        /// The library repository that does the real work; every override below delegates to it.
        /// </summary>
        private readonly Oblerio.DRM.Client.Contract.LicenseManagement.ILicenseRepository _repository;

        internal DrmLicenseRepository(Oblerio.DRM.Client.Contract.LicenseManagement.ILicenseRepository repository)
        {
            this._repository = repository;
        }

        public override IEnumerable<ILicense> GetLicenses()
        {
            // Only runtime and runtime-evaluation-extension licenses are shown; all other license
            // types from the library are filtered out.
            return _repository.GetLicenses().Where(x => x.LicenseType == LicenseType.Runtime || x.LicenseType == LicenseType.RuntimeEvaluationExtension);
        }

        public override LicenseAddResult Add(string key, string customerName, CancellationToken cancellationToken)
        {
            try
            {
                // Passes the single key as a one-element array and returns only the first license
                // the library gives back.
                var t = _repository.AddLicensesAsync(new[] { key }, customerName, cancellationToken);
                // Blocks until the task ends. A cancelled token makes Wait throw
                // OperationCanceledException, which the catch below does not handle, so it reaches
                // the caller.
                t.Wait(cancellationToken);
                var licenses = t.Result;
                // A null or empty result list falls through to the empty LicenseAddResult at the
                // end.
                if (licenses != null && licenses.Count > 0)
                    return new LicenseAddResult(licenses.FirstOrDefault());
            }
            catch (AggregateException ex)
            {
                // Only AddLicenseException is turned into an error result. Any other fault is
                // written out and falls through to the empty result below.
                if (ex.InnerException is AddLicenseException)
                {
                    foreach (var detail in (ex.InnerException as AddLicenseException).AddLicenseErrorDetails)
                    {
                        Console.WriteLine("{0}/{1}: {2}", detail.LicenseKey, detail.CustomerName, detail.Error);
                    }
                    Console.WriteLine(ex.InnerException.ToString());
                    return new LicenseAddResult((ex.InnerException as AddLicenseException).AddLicenseErrorDetails.FirstOrDefault());
                }
                Console.WriteLine(ex.InnerException.ToString());
            }

            // The empty result is returned both when nothing was added and when a fault other than
            // AddLicenseException occurs.
            return new LicenseAddResult();
        }

        public override LicenseRemoveResult Remove(ILicense license, CancellationToken cancellationToken)
        {
            try
            {
                // Deletes by key only. The two true flags are passed through to the library
                // unchanged, and cancellation again surfaces as OperationCanceledException from
                // Wait.
                _repository.DeleteLicensesAsync(new[] { license.LicenseKey }, true, true).Wait(cancellationToken);
                // On success, returns a result built from the license that was passed in.
                return new LicenseRemoveResult(license);
            }
            catch (AggregateException ex)
            {
                // Only DeleteLicenseException yields an error result. Other faults are written out
                // and end in the empty result.
                if (ex.InnerException is DeleteLicenseException)
                {
                    var dex = ex.InnerException as DeleteLicenseException;
                    foreach (var detail in dex.DeleteLicenseErrorDetails)
                    {
                        Console.WriteLine("{0}: {1}", detail.LicenseKey, detail.Error);
                    }
                    Console.WriteLine(ex.InnerException.ToString());
                    return new LicenseRemoveResult(dex.DeleteLicenseErrorDetails.FirstOrDefault());
                }
                Console.WriteLine(ex.InnerException.ToString());
            }

            return new LicenseRemoveResult();
        }

        public override IEnumerable<ILicense> FromData(byte[] data, byte[] hardwareId)
        {
            // Forwards the encrypted bytes and hardware id unchanged; nothing in this class adds
            // to or filters the result.
            return _repository.FromEncryptedLicenseData(data, hardwareId);
        }

        /// <summary>
        /// Subscriptions attach directly to the library's event, so handlers receive the library
        /// repository as the sender. The same holds for the three events below.
        /// </summary>
        public override event EventHandler<LicensesChangedEventArgs> LicensesAdded
        {
            add { _repository.LicensesAdded += value; }
            remove { _repository.LicensesAdded -= value; }
        }
        public override event EventHandler<LicensesChangedEventArgs> LicensesDeleted
        {
            add { _repository.LicensesDeleted += value; }
            remove { _repository.LicensesDeleted -= value; }
        }
        public override event EventHandler<LicensesChangedEventArgs> LicensesStatusUpdated
        {
            add { _repository.LicensesStatusUpdated += value; }
            remove { _repository.LicensesStatusUpdated -= value; }
        }
        public override event EventHandler RepositoryUpdated
        {
            add { _repository.RepositoryUpdated += value; }
            remove { _repository.RepositoryUpdated -= value; }
        }
    }

    /// <summary>
    /// In-memory sample backend. Changes are lost when the instance is discarded, and the delays
    /// imitate server round-trips.
    /// </summary>
    internal class DemoLicenseRepository : LicenseRepository
    {
        private readonly List<ILicense> _licenses;

        internal DemoLicenseRepository()
        {
            // Builds 26 sample licenses: 10 free personal, 5 activated with a customer name, 5
            // free anonymous, and 1 plus 5 free licenses of two other articles. The groups differ
            // in the last characters of their keys, and the last two groups have no key.
            _licenses = Enumerable.Empty<DemoLicense>()
                .Concat(Enumerable.Range(0, 10).Select(x => new DemoLicense
                    {
                        ArticleNumber = "2759-0213 / 0210-1000",
                        ArticleDescription = "e!RUNTIME PLC 300",
                        RegistrationType = LicenseRegistrationType.Personal,
                        LicenseKey = "ABCDE-ABCDE-ABCDE-ABCDE-ABCDE-ABCDE-ABCDE-ABCX" + x,
                        Status = LicenseStatus.Free
                    }))
                .Concat(Enumerable.Range(0, 5).Select(x => new DemoLicense
                    {
                        ArticleNumber = "2759-0213 / 0210-1000",
                        ArticleDescription = "e!RUNTIME PLC 300",
                        RegistrationType = LicenseRegistrationType.Personal,
                        CustomerName = "Contoso",
                        LicenseKey = "ABCDE-ABCDE-ABCDE-ABCDE-ABCDE-ABCDE-ABCDE-ABCD" + x,
                        Status = LicenseStatus.Activated
                    }))
                .Concat(Enumerable.Range(0, 5).Select(x => new DemoLicense
                    {
                        ArticleNumber = "2759-0213 / 0210-1000",
                        ArticleDescription = "e!RUNTIME PLC 300",
                        RegistrationType = LicenseRegistrationType.Anonymous,
                        LicenseKey = "ABCDE-ABCDE-ABCDE-ABCDE-ABCDE-ABCDE-ABCDE-ABCY" + x,
                        Status = LicenseStatus.Free
                    }))
                .Concat(Enumerable.Range(0, 1).Select(x => new DemoLicense
                    {
                        ArticleNumber = "2759-0213 / 0210-1001",
                        ArticleDescription = "e!RUNTIME VISU 300",
                        Status = LicenseStatus.Free
                    }))
                .Concat(Enumerable.Range(0, 5).Select(x => new DemoLicense
                    {
                        ArticleNumber = "2759-0213 / 0210-1002",
                        ArticleDescription = "e!RUNTIME EtherCAT Master 300",
                        Status = LicenseStatus.Free
                    })).Cast<ILicense>().ToList();
        }

        /// <summary>
        /// Returns the live list, so later adds and removes show up to anyone holding this
        /// reference.
        /// </summary>
        public override IEnumerable<ILicense> GetLicenses()
        {
            return _licenses;
        }

        public override LicenseAddResult Add(string key, string customerName, CancellationToken cancellationToken)
        {
            // Sleeps one second on the calling thread, and the cancellation token is never
            // checked.
            Thread.Sleep(1000);

            // A non-empty customer name is accepted only if it equals the single name used in the
            // sample data. Any other name gets an empty result with no error detail.
            if (!string.IsNullOrEmpty(customerName) && customerName != "Contoso")
            {
                return new LicenseAddResult();
            }
            // A duplicate key also gets the empty result, and no event is raised.
            if (_licenses.Any(x => x.LicenseKey == key))
            {
                return new LicenseAddResult();
            }

            var artNo = "2759-0213 / 0210-1000";
            var artDesc = "e!RUNTIME PLC 300";
            // The article depends on the first letter of the key: "A..." gets the second article,
            // "B..." the third, and anything else the first. For example, key "B12" with an empty
            // customer name gives the third article with Anonymous registration.
            if (key.StartsWith("A"))
            {
                artNo = "2759-0213 / 0210-1001";
                artDesc = "e!RUNTIME VISU 300";
            }
            else if (key.StartsWith("B"))
            {
                artNo = "2759-0213 / 0210-1002";
                artDesc = "e!RUNTIME EtherCAT Master 300";
            }

            var license = new DemoLicense
            {
                ArticleNumber = artNo,
                ArticleDescription = artDesc,
                RegistrationType = string.IsNullOrEmpty(customerName) ? LicenseRegistrationType.Anonymous : LicenseRegistrationType.Personal,
                Status = LicenseStatus.Free,
                LicenseKey = key,
                CustomerName = customerName
            };
            _licenses.Add(license);
            // The event is raised with the demo repository as sender, and only after the license
            // is in the list.
            LicensesAdded?.Invoke(this, new LicensesChangedEventArgs(new[] { license }));
            return new LicenseAddResult(license);
        }

        /// <summary>
        /// Field-like overrides replace the base events, so subscribers here are notified only by
        /// the Add and Remove methods below.
        /// </summary>
        public override event EventHandler<LicensesChangedEventArgs> LicensesAdded;

        public override event EventHandler<LicensesChangedEventArgs> LicensesDeleted;

        public override event EventHandler<LicensesChangedEventArgs> LicensesStatusUpdated;

        /// <summary>
        /// Sleeps half a second, and the cancellation token is never checked.
        /// </summary>
        public override LicenseRemoveResult Remove(ILicense license, CancellationToken cancellationToken)
        {
            Thread.Sleep(500);

            // List.Remove returns false when the license is not present. The event and result
            // below follow either way.
            _licenses.Remove(license);
            LicensesDeleted?.Invoke(this, new LicensesChangedEventArgs(new[] { license }));

            return new LicenseRemoveResult(license);
        }

        public override IEnumerable<ILicense> FromData(byte[] data, byte[] hardwareId)
        {
            // Ignores both arguments and always returns one new license with a randomly generated
            // key.
            return new[]
            {
                new DemoLicense
                {
                    ArticleNumber = "2759-0213 / 0210-1000",
                    ArticleDescription = "e!RUNTIME PLC 300",
                    LicenseKey = GenerateKey(),
                }
            };
        }

        /// <summary>
        /// Shared by all instances, and used only by GenerateKey.
        /// </summary>
        private static Random _random = new Random();
        private string GenerateKey()
        {
            // Next(25) yields 0 to 24, so each of the 10 characters is a letter from 'A' to 'Y'.
            var s = new string(Enumerable.Range(0, 10).Select(x => (char)('A' + (_random.Next(25)))).ToArray());
            // Shows only the first and last five characters with "-...-" between them. For
            // example, "ABCDEFGHIJ" becomes "ABCDE-...-FGHIJ".
            return string.Format("{0}-...-{1}", s.Substring(0, 5), s.Substring(5, 5));
        }
    }
}
