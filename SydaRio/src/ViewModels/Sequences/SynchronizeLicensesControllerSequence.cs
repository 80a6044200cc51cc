/*
 * Runs one license synchronization for a single controller against the DRM service. Licenses are
 * reserved from a shared locker either before the controller is read (from the configured license
 * list) or afterwards, once the controller's current licenses are known. The sequence then builds
 * one device assignment listing licenses to add and remove, synchronizes it, logs the resulting
 * licenses, and updates the locker's usage and outcome counters. LockLicenses fills
 * _requiredLicenseArticles, and DoExecute consumes that list to pull concrete licenses. Progress
 * advances through 0, 5, 10, 25, 30, 80 and 90, and the finally block sets it to 100 on every
 * exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblerio.DRM.Client.Contract.Device.Licensing;
using Oblerio.DRM.Client.Contract.Device.Synchronization;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.ConfigurationFile.LicensesSection;
using SydaRio.Data;
using SydaRio.Drm;
using SydaRio.Communication.Drm;
using SydaRio.Properties;

namespace SydaRio.ViewModels.Sequences
{
    /// <summary>
    /// Sequence for synchronizing required licenses with the device
    /// </summary>
    internal class SynchronizeLicensesControllerSequence : ControllerSequence
    {
        /// <summary>
        /// Static, so a single SynchronizeAsync call runs at a time across every instance of this
        /// sequence in the process, whichever controller it serves.
        /// </summary>
        private static readonly object _syncMutex = new object();
        /// <summary>
        /// Drm type to use for communication
        /// </summary>
        private readonly DrmIntegration _drm;
        /// <summary>
        /// Locker type storing the license pools for the controller(s) found by SydaRio
        /// </summary>
        private readonly LicenseLocker _locker;
        /// <summary>
        /// List of required license articles
        /// </summary>
        private List<LockLicenseRequirement> _requiredLicenseArticles;
        /// <summary>
        /// Initializes a new instance of <see cref="SynchronizeLicensesControllerSequence" />
        /// </summary>
        /// <param name="model">Log model</param>
        /// <param name="controller">The controller this sequence belongs to</param>
        /// <param name="locker">The locker type from which to lock licenses from</param>
        /// <param name="drm">The drm communicator</param>
        /// <param name="isChildSequence">Whether this sequence is a child sequence in a wrapper sequence</param>
        public SynchronizeLicensesControllerSequence(LogViewModel model, Controller controller, LicenseLocker locker, DrmIntegration drm, bool isChildSequence = false) : base(model, controller, isChildSequence)
        {
            _locker = locker;
            _drm = drm;
        }

        /// <summary>
        /// Whether locking licenses shall be deferred until synchronization has been completed
        /// </summary>
        public bool LockLicensesLater { get; set; }

        /// <summary>
        /// Whether unlocking the IO-Check port shall be skipped
        /// </summary>
        public bool SkipUnlockIoCheck { get; set; }

        /// <inheritdoc />
        protected override bool DoExecute()
        {
            Progress = 0;

            try
            {
                // Recreated on each execution so requirements from an earlier run never carry
                // over; either LockLicenses or the deferred branch below fills it.
                _requiredLicenseArticles = new List<LockLicenseRequirement>();

                // In the up-front mode licenses are reserved before the controller has been read;
                // in the deferred mode reservation waits until the controller's licenses are
                // known.
                if (!LockLicensesLater)
                {
                    CreateLogEntry(LogEntryStatus.Info, Resources.Drm_DeviceSynchronization_ReservingLicenses);

                    LockLicenses();

                    Progress = 5;
                }

                // A using statement accepts null and then disposes nothing, so both locks are
                // taken only when unlocking is needed. They are released in reverse order when the
                // block ends, which keeps the ports open for the whole synchronization.
                var unlockRequired = !SkipUnlockIoCheck && Controller.Communication.SecuredPorts.IoCheckPort.IsReachable == false;
                using (unlockRequired ? UnlockSshIfRequired(false) : null)
                using(unlockRequired ? Controller.Communication.SecuredPorts.UnlockIoCheckPort() : null) 
                {
                    CreateLogEntry(LogEntryStatus.Info, Resources.Drm_DeviceSynchronization_PreparingSynchronization);

                    var assignments = new List<IDeviceLicensesAdjustment>();
                    // A single assignment for this controller; a Flash target maps to device
                    // storage and any other target to the memory card.
                    var assignment = new DrmDeviceLicensesAssignment
                    {
                        DeviceId = _drm.GetDeviceId(Controller.Communication),
                        Storage = Data.Configuration.LicensesSection.Target == LicenseTarget.Flash ? StorageLocation.Device : StorageLocation.MemoryCard
                    };
                    assignments.Add(assignment);

                    Progress = 10;

                    // The log callback forwards the communication's messages into this sequence's
                    // log; LastReadLicenses is read from this object after synchronization.
                    using (var licensesComm = new DrmLicenseCommunication(Controller.Communication, Controller.Information, _drm, (s, t) => CreateLogEntry(s, t)))
                    {
                        // Configured entries are split: entries with a positive Count or positive
                        // Points are to be added, entries with a negative Count are removals, and
                        // entries with both zero are ignored.
                        var licenses = Data.Configuration.LicensesSection.GetLicenses().ToList();
                        var fromConfig = licenses.Where(x => x.Count > 0 || x.Points > 0).ToList();
                        var toRemove = licenses.Where(x => x.Count < 0).ToList();
                        
                        CreateLogEntry(LogEntryStatus.Info, Resources.Drm_DeviceSynchronization_ReadingLicenses);

                        // The controller is only read when there is something to add or remove;
                        // otherwise the assignment stays empty and synchronization still runs.
                        if (fromConfig.Any() || toRemove.Any())
                        {
                            var licensesOnController = licensesComm.ReadLicenses().ToList();

                            // Feeds the controller's article numbers into the locker so that
                            // GetMatchingArticle below can resolve configured numbers against
                            // them.
                            _locker.MergeAvailableLicenses(licensesOnController.Select(x =>  new OrderNumber(x.ArticleNumber)));
                            // Licenses whose article info marks them hidden are not printed;
                            // licenses without article info are.
                            PrintLicenses(licensesOnController.Where(x => x.ArticleInfo == null || x.ArticleInfo.Display).ToList());

                            Progress = 25;

                            if (toRemove.Count > 0)
                            {
                                foreach (var license in toRemove)
                                {
                                    var originalArticleNumber = new OrderNumber(license.ArticleNumber);
                                    // The mapped article is used only to look up a description;
                                    // matching against the controller's licenses uses the original
                                    // configured number.
                                    var articleNumber = _locker.GetMatchingArticle(originalArticleNumber);
                                    
                                    var article = _drm.FindArticle(articleNumber.ToString());

                                    // Count is negative for removals, so e.g. Count -2 runs two
                                    // iterations, each removing one distinct license.
                                    for (int i = 0; i < -license.Count; i++)
                                    {
                                        // Licenses already queued for removal are excluded by key,
                                        // so each iteration picks a different one. With two
                                        // matches on the controller and Count -3, the third
                                        // iteration finds none and logs a warning.
                                        var matching = licensesOnController.FirstOrDefault(x => LicenseLocker.MatchesLicense(originalArticleNumber, x.ArticleNumber) && !assignment.LicensesToRemove.Any(r => r.IsTheSameLicense(x.LicenseKey)));
                                        if (matching != null)
                                        {
                                            assignment.Remove(matching);
                                        }
                                        else
                                        {
                                            // Falls back to the short article number when the DRM
                                            // service does not know the article.
                                            CreateLogEntry(LogEntryStatus.Warning, string.Format(Resources.Drm_DeviceSynchronization_AttemptingToRemoveNotExisting, originalArticleNumber.NormalizedShort, article?.ArticleDescription ?? originalArticleNumber.NormalizedShort));
                                        }
                                    }
                                }

                                Progress = 30;
                            }

                            foreach (var license in fromConfig)
                            {
                                var originalArticleNumber = new OrderNumber(license.ArticleNumber);
                                var articleNumber = _locker.GetMatchingArticle(originalArticleNumber);

                                var article = _drm.FindArticle(articleNumber.ToString());

                                // A non-flexible article already present on the controller is
                                // skipped with a warning. Only the deferred path uses this skip to
                                // keep it out of the reservation, since the up-front path reserved
                                // before this check.
                                if (article != null && !article.IsFlexible && licensesOnController.Any(x => LicenseLocker.MatchesLicense(originalArticleNumber, x.ArticleNumber)))
                                {
                                    CreateLogEntry(LogEntryStatus.Warning, string.Format(Resources.Drm_DeviceSynchronization_ExplicitLicenseAlreadyAssigned, originalArticleNumber.NormalizedShort, article.ArticleDescription));
                                    continue;
                                }

                                if (LockLicensesLater)
                                {
                                    // Unlike LockLicenses, the deferred path adds one requirement
                                    // per configured entry without merging entries of the same
                                    // article.
                                    _requiredLicenseArticles.Add(new LockLicenseRequirement
                                    {
                                        OrderNumber = originalArticleNumber,
                                        Count = license.Count,
                                        Points = license.Points
                                    });
                                }
                            }

                            if (LockLicensesLater)
                            {
                                // The deferred reservation knows the controller's current licenses
                                // as well as the keys reserved for this controller and for others.
                                _locker.LockLicenses(_requiredLicenseArticles, licensesOnController, Data.LicenseKeySelection.GetKeysReservedForController(Controller.Address).ToList(), Data.LicenseKeySelection.GetKeysReservedForControllerOtherThan(Controller.Address).ToList());
                            }

                            // Each requirement's LockedLicenses are turned into concrete licenses
                            // taken from the locker and added to the assignment, and its
                            // RemovedLicenses are queued for removal.
                            foreach (var requiredResult in _requiredLicenseArticles)
                            {
                                foreach (OrderNumber lockedArticle in requiredResult.LockedLicenses)
                                {
                                    // When the locker cannot supply a license, the sequence stops
                                    // before synchronizing and returns false; this path records no
                                    // fail counter.
                                    ILicense license = _locker.Pull(lockedArticle);
                                    var article = _drm.FindArticle(lockedArticle.ToString());

                                    if (license == null)
                                    {
                                        CreateLogEntry(LogEntryStatus.Error, string.Format(Resources.Drm_DeviceSynchronization_CouldNotGetLicense, lockedArticle, article != null ? article.ArticleDescription : lockedArticle.NormalizedShort));
                                        return false;
                                    }

                                    assignment.Add(license);
                                }
                                foreach (ILicense license in requiredResult.RemovedLicenses)
                                {
                                    assignment.Remove(license);
                                }
                            }
                        }

                        CreateLogEntry(LogEntryStatus.Info, Resources.Drm_DeviceSynchronization_StartingSynchronization);

                        IDeviceSynchronizationResult result;

                        // Wait blocks this thread; a faulted task surfaces as an
                        // AggregateException, handled by the matching catch below.
                        lock (_syncMutex)
                        {
                            Task<ISynchronizationResult> task = _drm.Synchronization.SynchronizeAsync(assignments, new RetrySettings() { RetryCount = 1, Delay = 10000 });

                            task.Wait();
                            // One assignment was submitted, so only the first device result is
                            // used.
                            result = task.Result.DeviceSynchronizationResults.FirstOrDefault();
                        }

                        var failed = false;

                        // Counts as failure when there is no result, the result reports no
                        // success, or no licensing info came back.
                        if (result == null || !result.IsSynchronizationSuccessful || result.DeviceLicensingInfo == null)
                        {
                            if (result != null && result.FailedReason != DeviceSynchronizationFailedReason.ReasonUnknown)
                            {
                                // The resource key is built from the enum name, e.g. reason X
                                // looks up "Drm_DeviceSynchronizationFailedReason_X"; a
                                // communication exception's message takes precedence when present.
                                var reason = Resources.ResourceManager.GetString($"Drm_DeviceSynchronizationFailedReason_{result.FailedReason}", Resources.Culture);
                                
                                if (result.DeviceCommunicationException != null)
                                {
                                    reason = result.DeviceCommunicationException.Message;
                                }
                                
                                CreateLogEntry(LogEntryStatus.Error, string.Format(Resources.Drm_DeviceSynchronization_SynchronizationNotSuccessful, reason));
                            }
                            else
                            {
                                CreateLogEntry(LogEntryStatus.Error, Resources.Drm_DeviceSynchronization_SynchronizationNotSuccessful_Unknown);    
                            }

                            // One fail is counted per unsuccessful synchronization; the catch
                            // blocks count exceptions separately.
                            _locker.AddFail();

                            failed = true;
                        }

                        // LastReadLicenses reflects the state after synchronization; it stays null
                        // when the licenses could not be read. Licenses whose article info marks
                        // them hidden are left out of both the log and the usage.
                        var licensesOnController1 = licensesComm.LastReadLicenses?.Where(x => x.ArticleInfo == null || x.ArticleInfo.Display).ToList();
                        // The post-sync licenses are logged and their usage recorded even when
                        // synchronization failed, before returning false.
                        PrintLicenses(licensesOnController1);
                        AddUsage(licensesOnController1);

                        if (failed)
                        {
                            return false;
                        }

                        // Success is counted before the licensing state is classified, so a
                        // synchronized device in evaluation mode counts both as success and as
                        // eval.
                        _locker.AddSuccess();
                        Progress = 80;

                        // Three outcomes: fully licensed, evaluation with time left, or evaluation
                        // with exactly zero time left. A negative remaining time matches none of
                        // them and records nothing further.
                        if (!result.DeviceLicensingInfo.IsInEvaluationMode)
                        {
                            _locker.AddLicensed();
                            CreateLogEntry(LogEntryStatus.Success, Resources.Drm_DeviceSynchronization_LicensedCorrectly);
                        }
                        else if (result.DeviceLicensingInfo.RemainingEvaluationTime.TotalSeconds > 0)
                        {
                            _locker.AddEval();
                            // Shows whole days and the hour component, e.g. 2 days 5 hours gives
                            // TotalDays 2.2, cast to 2, and Hours 5.
                            CreateLogEntry(LogEntryStatus.Warning, string.Format(Resources.Drm_DeviceSynchronization_EvaluationMode, (int)result.DeviceLicensingInfo.RemainingEvaluationTime.TotalDays, result.DeviceLicensingInfo.RemainingEvaluationTime.Hours));
                        }
                        else if (result.DeviceLicensingInfo.RemainingEvaluationTime == TimeSpan.Zero)
                        {
                            _locker.AddExceed();
                            CreateLogEntry(LogEntryStatus.Warning, string.Format(Resources.Drm_DeviceSynchronization_EvaluationExceeded, (int)result.DeviceLicensingInfo.RemainingEvaluationTime.TotalDays));
                        }

                        Progress = 90;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the sequence quietly, with no log entry and no fail counter.
                return false;
            }
            catch (AggregateException ex)
            {
                // The inner exception's message is preferred, since Wait wraps the real failure.
                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Resources.LogViewModel_EntryText_Exception, (ex.InnerException ?? ex).Message.Trim()));

                _locker.AddFail();

                return false;
            }
            catch (Exception ex)
            {
                CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Resources.LogViewModel_EntryText_Exception, ex.Message.Trim()));

                _locker.AddFail();

                return false;
            }
            finally
            {
                Progress = 100;
            }

            return true;
        }

        /// <summary>
        /// Prints a list of licenses
        /// </summary>
        /// <param name="licensesOnController">The licenses in the list</param>
        private void PrintLicenses(List<ILicense> licensesOnController)
        {
            // Null means the licenses could not be read, which is logged differently from an empty
            // list.
            if (licensesOnController == null)
            {
                CreateLogEntry(LogEntryStatus.Info, Resources.Drm_DeviceSynchronization_LicensesUnknown);
                return;
            }

            if (licensesOnController.Count == 0)
            {
                CreateLogEntry(LogEntryStatus.Info, Resources.Drm_DeviceSynchronization_LicensesNoLicenses);
                return;
            }

            CreateLogEntry(LogEntryStatus.Info, Resources.Drm_DeviceSynchronization_LicensesFollowing);
            foreach (var license in licensesOnController)
            {
                // A license without article info prints empty parentheses; the key is shortened
                // for the log.
                CreateLogEntry(LogEntryStatus.Info, $"{license.ArticleNumber} ({license.ArticleInfo?.ArticleDescription}) - {license.LicenseKey.ShortenLicenseKey()}");
            }
        }

        /// <summary>
        /// Adds license usage in the locker for this controller
        /// </summary>
        /// <param name="licenses">The licenses to mark as used</param>
        private void AddUsage(IEnumerable<ILicense> licenses)
        {
            // A null list, meaning the licenses are unknown, records no usage.
            foreach (var license in licenses ?? Enumerable.Empty<ILicense>())
            {
                // The controller's own MAC address is used when its identification is known;
                // otherwise each license's MAC address is used.
                _locker.AddUsage(Controller.Address, Controller.Information.Identification != null ? Controller.Information.Identification.MacAddress : license.MacAddress, license);
            }
        }

        /// <summary>
        /// Locks licenses from the locker, stored in the <see cref="_requiredLicenseArticles" /> list
        /// </summary>
        private void LockLicenses()
        {
            // Configured entries are merged into one requirement per article number. Entries with
            // zero Points add to Count, and every entry adds its Points. For example, entries
            // Count 1 and Count 2 for one article give Count 3, while an entry with Count 1 and
            // Points 4 adds only 4 points.
            foreach (var required in Data.Configuration.LicensesSection.GetLicenses().Select(e => new { ArticleNumber = new OrderNumber(e.ArticleNumber), e.Count, e.Points }).ToList())
            {
                // Looks for an existing requirement whose OrderNumber equals the configured
                // article, so repeated entries are merged.
                var license = _requiredLicenseArticles.FirstOrDefault(x => x.OrderNumber == required.ArticleNumber);
                if (license == null)
                {
                    license = new LockLicenseRequirement
                    {
                        OrderNumber = required.ArticleNumber
                    };
                    _requiredLicenseArticles.Add(license);
                }

                if (required.Points == 0)
                {
                    license.Count += required.Count;
                }
                
                license.Points += required.Points;
            }

            // Passes null for the controller's licenses because the controller has not been read
            // yet in the up-front mode.
            _locker.LockLicenses(_requiredLicenseArticles, null, Data.LicenseKeySelection.GetKeysReservedForController(Controller.Address).ToList(), Data.LicenseKeySelection.GetKeysReservedForControllerOtherThan(Controller.Address).ToList());
        }
    }
}
