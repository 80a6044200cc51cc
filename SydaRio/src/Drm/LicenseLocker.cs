/*
 * Reserves licenses from the DRM license repository to meet per-controller requirements and hands
 * them out later. LockLicenses picks licenses and records their keys in _lockedLicenseIds, Pull
 * returns those reserved licenses one at a time by matching article and marks each as pulled, and
 * Reset clears both lists for the next run. A requirement is met either by a point total within a
 * product code or by a count of licenses matching an order number, with a cap of ten licenses per
 * controller. All instances share one static mutex around repository reads and reservation state.
 * The class also caches available articles, keeps outcome tallies, and exports collected usage
 * rows as semicolon-separated text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Communication.Drm;
using SydaRio.Data;
using SydaRio.Properties;

namespace SydaRio.Drm
{
    class LicenseLocker
    {
        private ISydaRioDrmIntegration _drm;
        /// <summary>
        /// Static, so every LicenseLocker instance locks on this same object, not just its own.
        /// </summary>
        private static readonly object _licenseMutex = new object();

        /// <summary>
        /// Keys reserved by LockLicenses since the last Reset; later LockLicenses calls leave them
        /// out of the free pool, and Pull walks them in insertion order.
        /// </summary>
        private readonly List<string> _lockedLicenseIds = new List<string>();
        /// <summary>
        /// Keys from _lockedLicenseIds that Pull has already returned; Pull does not return a key
        /// listed here again until Reset.
        /// </summary>
        private readonly List<string> _pulledLicenseIds = new List<string>();

        /// <summary>
        /// Outcome tallies raised by the Add methods, read through the matching properties and
        /// zeroed by Reset.
        /// </summary>
        private int _successCount;
        private int _failCount;
        private int _licensedCount;
        private int _evalCount;
        private int _exceedCount;

        /// <summary>
        /// Rows collected by AddUsage and written out by WriteUsageList; Reset clears them.
        /// </summary>
        private readonly List<LicenseUsageEntry> _usageList = new List<LicenseUsageEntry>();

        internal LicenseLocker(ISydaRioDrmIntegration drm)
        {
            _drm = drm;
        }

        public class NotEnoughLicensesException : ApplicationException
        {
            public string ArticleNumber { get; private set; }

            public NotEnoughLicensesException(string articleNumber, ISydaRioDrmIntegration drm)
            : base(string.Format(Resources.Drm_NotEnoughLicensesException_Message, articleNumber, GetName(drm, articleNumber)))
            {
            }

            /// <summary>
            /// Supplies the second format argument: the article description when FindArticle knows
            /// the number, otherwise the number itself, so the message always names something.
            /// </summary>
            private static string GetName(ISydaRioDrmIntegration drm, string articleNumber)
            {
                var article = drm.FindArticle(articleNumber);
                if (article == null)
                    return articleNumber;
                return article.ArticleDescription;
            }
        }

        public class TooManyLicensesException : ApplicationException
        {
            /// <summary>
            /// Format arguments are passed as additional, maximum, on-device, an order that differs
            /// from the parameter order; the resource string decides how they read.
            /// </summary>
            public TooManyLicensesException(int countOnDevice, int maximumAllowed, int additionalNumber)
                : base(string.Format(Resources.Drm_TooManyLicensesException_Message, additionalNumber, maximumAllowed, countOnDevice))
            {

            }
        }

        /// <summary>
        /// Pairs a candidate license with whether it came from the controller. Equals is not
        /// overridden, so Contains and Remove on lists of these compare by reference, and each
        /// wrapper counts as its own entry even when two have equal points.
        /// </summary>
        private class SelectedLicense
        {
            public ILicense License { get; }
            public bool FromDevice { get; }

            public SelectedLicense(ILicense license, bool fromDevice = false)
            {
                License = license;
                FromDevice = fromDevice;
            }
        }

        /// <summary>
        /// Works through the requirements in order against one shared free pool. A point-based
        /// requirement draws on licenses of its product code and reuses controller licenses where
        /// it can; a count-based requirement draws on licenses matching its order number. Picked
        /// licenses leave the pool, so later requirements can't take them. Results go into each
        /// requirement's LockedLicenses and RemovedLicenses. If a NotEnoughLicensesException is
        /// thrown, keys already reserved for earlier requirements stay in _lockedLicenseIds until
        /// Reset.
        /// </summary>
        public void LockLicenses(List<LockLicenseRequirement> requiredLicenses, List<ILicense> licensesOnController, List<string> reservedLicenseKeys, List<string> blockedLicenseKeys)
        {
            lock (_licenseMutex)
            {
                const int maxLicensesPerController = 10;
                // Slots already in use on the controller. lockedOverall then tracks the projected
                // total as licenses are added, released or removed, and is checked against the cap
                // at the end.
                int lockedOnController = licensesOnController?.Count ?? 0;
                int lockedOverall = lockedOnController;
                // Pool of Free or Reset licenses, minus keys this locker has already reserved and
                // any blocked keys; a null blocked list blocks nothing.
                List<ILicense> free =
                    _drm.LicenseRepository.GetLicenses()
                        .Where(l => l.Status == LicenseStatus.Free || l.Status == LicenseStatus.Reset)
                        .Where(l => !_lockedLicenseIds.Contains(l.LicenseKey) && (blockedLicenseKeys == null || !blockedLicenseKeys.Contains(l.LicenseKey))) // Only free licenses are free
                        .ToList();

                foreach (var required in requiredLicenses)
                {
                    // Point-based requirement: licenses of the matching product code are added up
                    // by points until required.Points is covered.
                    if (required.Points > 0)
                    {
                        // Largest first, so the first pass covers the total with few licenses
                        // without overshooting; a null Points sorts as zero.
                        var relevantLicenses = free
                            .Where(x => x.ArticleInfo.ProductCode == required.OrderNumber.Part2Number)
                            .OrderByDescending(x => x.ArticleInfo.Points ?? 0).ToList();

                        var alreadyLocked = (licensesOnController?.Count > 0)
                            ? licensesOnController
                                .Where(x => x.ArticleInfo.ProductCode == required.OrderNumber.Part2Number)
                                .Select(x => new SelectedLicense(x, fromDevice: true)).ToList()
                            : new List<SelectedLicense>();
                        List<SelectedLicense> pickedLicenses = new List<SelectedLicense>();
                        List<SelectedLicense> chosenLicenses = new List<SelectedLicense>();
                        // The nullable Sum gives 0 for an empty list.
                        int alreadyLockedPoints = licensesOnController != null ? alreadyLocked.Sum(x => (int?) x.License.ArticleInfo.Points) ?? 0 : 0;
                        int requiredPoints = required.Points;
                        int pickedPoints = 0;
                        // First pass: take each license that still fits in the remaining points.
                        // Example: with 5 required and free licenses of 3, 2 and 1 points, the
                        // pass takes 3 (2 left), then 2 (0 left), and skips 1 because it no longer
                        // fits.
                        foreach (var license in relevantLicenses)
                        {
                            if (requiredPoints >= license.ArticleInfo.Points)
                            {
                                // A controller license with the same points is used in place of
                                // the free one, so an installed license counts first and no new
                                // slot is taken.
                                var alike = alreadyLocked.FirstOrDefault(x => x.License.ArticleInfo.Points == license.ArticleInfo.Points);
                                if (alike != null)
                                {
                                    chosenLicenses.Add(alike);
                                    requiredPoints -= license.ArticleInfo.Points.Value;
                                    alreadyLockedPoints -= license.ArticleInfo.Points.Value;
                                    alreadyLocked.Remove(alike);
                                }
                                else if (maxLicensesPerController - lockedOverall <= 0)
                                {
                                    // Controller is full, so the license is only noted here. A
                                    // nonzero pickedPoints later suppresses the not-enough check,
                                    // and the licenses taken in the next pass push lockedOverall
                                    // past the cap.
                                    pickedPoints = license.ArticleInfo.Points.GetValueOrDefault();
                                    pickedLicenses.Add(new SelectedLicense(license));
                                }
                                else
                                {
                                    chosenLicenses.Add(new SelectedLicense(license));
                                    lockedOverall++;
                                    requiredPoints -= license.ArticleInfo.Points.Value;
                                }
                            }
                        }

                        // Drops the licenses taken in the first pass, so the later passes only see
                        // unused ones.
                        foreach (var pickedLicense in chosenLicenses)
                        {
                            relevantLicenses.Remove(pickedLicense.License);
                        }

                        // use existing licenses in above-case ->
                        //     choose license which has more points -> try next primary / lockedOnController
                        if (requiredPoints > 0 && pickedLicenses.Count > 0)
                        {
                            // Second pass, run only when the cap blocked the first: it takes the
                            // remaining licenses largest first, ignoring the cap, until the points
                            // are covered; any overshoot is trimmed by the excess step.
                            foreach (var license in relevantLicenses)
                            {
                                chosenLicenses.Add(new SelectedLicense(license));
                                lockedOverall++;
                                requiredPoints -= license.ArticleInfo.Points.Value;
                                if (requiredPoints <= 0)
                                    break;
                            }
                            foreach (var chosenLicense in chosenLicenses)
                            {
                                relevantLicenses.Remove(chosenLicense.License);
                            }
                        }

                        // use existing licenses in above case ->
                        // larger licenses first (min 1)
                        // remaining: pick largest license
                        if (requiredPoints > 0 && relevantLicenses.Count > 0)
                        {
                            // Third pass: takes the smallest single license that covers the rest.
                            // Example: with 2 points left and unused licenses of 5 and 3,
                            // ascending order reaches 3 first, takes it and leaves -1, which the
                            // excess step handles.
                            foreach (var license in relevantLicenses.OrderBy(x => x.ArticleInfo.Points ?? 0))
                            {
                                if (license.ArticleInfo.Points >= requiredPoints)
                                {
                                    chosenLicenses.Add(new SelectedLicense(license));
                                    lockedOverall++;
                                    requiredPoints -= license.ArticleInfo.Points.Value;
                                }
                                if (requiredPoints <= 0)
                                   break;
                            }
                        }

                        // technically not enough licenses
                        if (requiredPoints - alreadyLockedPoints > 0 && pickedPoints == 0)
                        {
                            // Reached when the points still missing exceed what the unused
                            // controller licenses provide and the cap never blocked a pick;
                            // controller points can therefore cover a shortfall.
                            throw new NotEnoughLicensesException(required.OrderNumber.ToString(), _drm);
                        }

                        // enough licenses even though already locked --> add them in to algorithm
                        if (licensesOnController?.Count > 0)
                        {
                            // Unused controller licenses join the selection, so the excess step
                            // can weigh them against the newly picked ones.
                            chosenLicenses.AddRange(alreadyLocked);
                            requiredPoints -= alreadyLockedPoints;
                        }

                        // points exceeded?
                        if (requiredPoints < 0)
                        {
                            // Candidates for trimming, sorted by points descending, with
                            // controller licenses first among equal points.
                            var exceedingLicenses =
                                chosenLicenses.OrderByDescending(x => x.License.ArticleInfo.Points).ThenByDescending(x => x.FromDevice)
                                .ToList();
                            // Points over the target that can be shed by cancelling licenses whose
                            // points fit within it.
                            int excess = -requiredPoints;

                            List<SelectedLicense> cancelled = new List<SelectedLicense>();

                            foreach (var largerLicense in exceedingLicenses)
                            {
                                // if this license is already cancelled, we should not check it
                                if (cancelled.Contains(largerLicense))
                                    continue;
                                // Technically, we can remove "all smaller" elements, or the "equal to else" element.
                                // First, check if we can remove all smaller elements
                                bool ignoreSelf = largerLicense.License.ArticleInfo.Points <= excess &&
                                                  exceedingLicenses
                                                      .Where(x => x.License.ArticleInfo.Points < largerLicense.License.ArticleInfo.Points)
                                                      .Sum(x => (int?)x.License.ArticleInfo.Points) >= largerLicense.License.ArticleInfo.Points;
                                // If the current large license fits within the excess and the
                                // smaller ones together reach its size, licenses of its size are
                                // left out, so smaller ones are shed first. Example: with excess 3
                                // and chosen licenses of 3, 2 and 1, ignoreSelf is true, so 2 and
                                // then 1 are cancelled and the 3 stays. Among equal points, newly
                                // picked licenses are tried before controller ones.
                                foreach (var currentLicense in
                                        exceedingLicenses
                                        .Where(x => !(ignoreSelf && x.License.ArticleInfo.Points == largerLicense.License.ArticleInfo.Points)
                                                    && x.License.ArticleInfo.Points <= largerLicense.License.ArticleInfo.Points)
                                        .OrderByDescending(x => x.License.ArticleInfo.Points)
                                        .ThenBy(x => x.FromDevice)
                                        .ToList())
                                {
                                    // Greedy: each candidate that fits in the excess still left is
                                    // cancelled. Example: with 2 required, a new 2-point license
                                    // chosen and an unused 3-point controller license added, the
                                    // excess is 3; the 3 fits and is cancelled, and the 2 stays.
                                    if (excess >= currentLicense.License.ArticleInfo.Points && !cancelled.Contains(currentLicense))
                                    {
                                        excess -= currentLicense.License.ArticleInfo.Points.Value;
                                        cancelled.Add(currentLicense);
                                    }
                                }
                            }

                            // Cancelled controller licenses are reported through RemovedLicenses,
                            // and each cancellation frees one slot in the projected total.
                            foreach (var lowerLicense in cancelled)
                            {
                                chosenLicenses.Remove(lowerLicense);
                                if (lowerLicense.FromDevice)
                                {
                                    required.RemovedLicenses.Add(lowerLicense.License);
                                }
                                lockedOverall--;
                            }
                        }

                        // Only newly picked licenses are reserved, because controller ones already
                        // hold their slot.
                        var locked = chosenLicenses.Where(x => !x.FromDevice).ToList();
                        required.LockedLicenses.AddRange(locked.Select(x => new OrderNumber(x.License.ArticleNumber)));
                        _lockedLicenseIds.AddRange(locked.Select(x => x.License.LicenseKey));


                        // Removes every selection from the shared pool so later requirements
                        // cannot reuse it.
                        foreach (var picked in chosenLicenses)
                        {
                            free.Remove(picked.License);
                        }
                    }
                    else if (required.Count > 0)
                    {
                        // Count-based requirement: any free license whose order number passes
                        // MatchesLicense qualifies.
                        var suitable = free.Where(x => MatchesLicense(required.OrderNumber, new OrderNumber(x.ArticleNumber))).ToList();
                        if (suitable.Count >= required.Count)
                        {
                            List<ILicense> chosen = null;
                            // A single license is taken from the reserved keys when one is
                            // suitable. Otherwise, and for larger counts, the first suitable
                            // licenses in repository order are taken.
                            if (required.Count == 1)
                            {
                                // with reservation (WBC-UPL-51)
                                if (reservedLicenseKeys?.Count > 0)
                                {
                                    var desired = suitable.FirstOrDefault(l => reservedLicenseKeys.Contains(l.LicenseKey));
                                    if (desired != null)
                                    {
                                        chosen = new List<ILicense>(new[] { desired });
                                    }
                                }
                            }

                            // without reservation
                            if (chosen == null)
                                chosen = suitable.Take(required.Count).ToList();

                            foreach (var license in chosen)
                            {
                                free.Remove(license);
                                _lockedLicenseIds.Add(license.LicenseKey);
                                // Records the requested order number, not the license's own
                                // article number, once for each license.
                                required.LockedLicenses.Add(required.OrderNumber);
                                lockedOverall++;
                            }
                        }
                        else
                        {
                            // Fewer matching free licenses than requested; nothing is reserved for
                            // this requirement.
                            throw new NotEnoughLicensesException(required.OrderNumber.ToString(), _drm);
                        }
                    }
                    else if (required.Count < 0)
                    {
                        // A negative count releases that many slots; for example, a Count of -2
                        // lowers the projected total by 2.
                        lockedOverall += required.Count;
                    }
                }

                // Checked once, after all requirements, so releases from later requirements can
                // offset earlier picks. The exception reports how many licenses would be added
                // beyond those already on the controller.
                if (maxLicensesPerController - lockedOverall < 0)
                {
                    throw new TooManyLicensesException(lockedOnController, maxLicensesPerController, lockedOverall - lockedOnController);
                }
            }
        }

        public static bool MatchesLicense(OrderNumber required, string test)
        {
            return MatchesLicense(required, new OrderNumber(test));
        }


        /// <summary>
        /// Matches when the required number has nonzero first and second parts and MainEquals the
        /// test number, and its derivative parts either are both zero, which accepts any
        /// derivative, or equal the test's.
        /// </summary>
        public static bool MatchesLicense(OrderNumber required, OrderNumber test)
        {
            return required.Part1Number != 0 && required.Part2Number != 0 && required.MainEquals(test) &&
                   ((required.DerivativePart1Number == 0 && required.DerivativePart2Number == 0) || // D = 0 (if P1!=0&&P2!=0)
                    (required.DerivativePart1Number == test.DerivativePart1Number && required.DerivativePart2Number == test.DerivativePart2Number));  // D set --> must be equal only give access
        }

        /// <summary>
        /// Returns the next reserved, not yet pulled license whose article matches, in reservation
        /// order, reading the repository again for each key. Keys no longer in the repository are
        /// skipped. Returns null when nothing matches, so each reserved license comes back at most
        /// once per Reset.
        /// </summary>
        public ILicense Pull(OrderNumber article)
        {
            lock (_licenseMutex)
            {
                foreach (string key in _lockedLicenseIds.Where(x => !_pulledLicenseIds.Contains(x)))
                {
                    ILicense onDrm = _drm.LicenseRepository.GetLicenses().FirstOrDefault(x => x.LicenseKey == key);
                    if (onDrm != null)
                    {
                        // ArticleNumber must match available License (001 does not match the 002/003 license)
                        if (MatchesLicense(article, new OrderNumber(onDrm.ArticleNumber)))
                        {
                            _pulledLicenseIds.Add(key);
                            return onDrm;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Counts every repository license per article number, whatever its status, then uses up
        /// one per required article. Throws at the first required article that is missing from the
        /// repository, and afterwards for any article whose count went negative. Example: with two
        /// licenses of article A and A required three times, the count ends at -1 and the method
        /// throws for A.
        /// </summary>
        public void VerifyLicenses(int controllers, List<string> requiredLicenseArticles)
        {
            var collected = new Dictionary<string, int>();
            lock (_licenseMutex)
            {
                foreach (var license in _drm.LicenseRepository.GetLicenses())
                {
                    if (!collected.ContainsKey(license.ArticleNumber))
                    {
                        collected.Add(license.ArticleNumber, 1);
                    }
                    else
                    {
                        collected[license.ArticleNumber]++;
                    }
                }
            }

            foreach (string requiredLicenseArticle in requiredLicenseArticles)
            {
                if (!collected.ContainsKey(requiredLicenseArticle))
                {
                    throw new NotEnoughLicensesException(requiredLicenseArticle, _drm);
                }

                collected[requiredLicenseArticle]--;
            }

            foreach (var KeyCountPair in collected)
            {
                if (KeyCountPair.Value < 0)
                {
                    throw new NotEnoughLicensesException(KeyCountPair.Key, _drm);
                }
            }
        }

        /// <summary>
        /// Starts a fresh run by dropping reservations, pulls, tallies and usage rows;
        /// AvailableArticles is kept.
        /// </summary>
        public void Reset()
        {
            lock (_licenseMutex)
            {
                _lockedLicenseIds.Clear();
                _pulledLicenseIds.Clear();

                _successCount = _failCount = _licensedCount = _evalCount = _exceedCount = 0;
                _usageList.Clear();
            }
        }

        /// <summary>
        /// Null until FetchAvailableArticles runs. GetMatchingArticle and MergeAvailableLicenses
        /// read it, so that call has to come first.
        /// </summary>
        public List<OrderNumber> AvailableArticles { get; private set; }
        public void FetchAvailableArticles()
        {
            lock (_licenseMutex)
            {
                // One entry per distinct order number built from the repository licenses, whatever
                // their status.
                AvailableArticles = _drm.LicenseRepository.GetLicenses()
                    .Select(l => new OrderNumber(l.ArticleNumber)).Distinct().ToList();
            }
        }

        public OrderNumber GetMatchingArticle(OrderNumber article)
        {
            lock (_licenseMutex)
            {
                // Falls back to the requested article itself when no available article matches.
                return AvailableArticles.FirstOrDefault(available => MatchesLicense(article, available)) ?? article;
            }
        }

        public void MergeAvailableLicenses(IEnumerable<OrderNumber> articles)
        {
            lock (_licenseMutex)
            {
                // Adds only articles not yet listed; Distinct and Contains rely on OrderNumber's
                // equality.
                foreach (var article in articles.Distinct())
                {
                    if (!AvailableArticles.Contains(article))
                    {
                        AvailableArticles.Add(article);
                    }
                }
            }
        }

        public void AddSuccess() { _successCount++; }
        public void AddFail() { _failCount++; }
        public void AddLicensed() { _licensedCount++; }
        public void AddEval() { _evalCount++; }
        public void AddExceed() { _exceedCount++; }

        public int SuccessCount => _successCount;
        public int FailCount => _failCount;
        public int LicensedCount => _licensedCount;
        public int EvalCount => _evalCount;
        public int ExceedCount => _exceedCount;

        private class LicenseUsageEntry
        {
            public string IpAddress;
            public string MacAddress;
            public string HardwareId;
            public string ArticleNumber;
            public string ArticleDescription;
            public string Key;
            public string CustomerName;
            public string LicenseSerial;
        }

        /// <summary>
        /// Appends one export row. The description falls back to the article number when
        /// ArticleInfo is missing, and only the shortened form of the key is stored.
        /// </summary>
        public void AddUsage(string ip, string mac, ILicense license)
        {
            _usageList.Add(new LicenseUsageEntry()
            {
                IpAddress = ip,
                MacAddress = mac,
                HardwareId = license.HardwareId,
                ArticleNumber = license.ArticleNumber,
                ArticleDescription = license.ArticleInfo?.ArticleDescription ?? license.ArticleNumber,
                Key = license.LicenseKey.ShortenLicenseKey(),
                CustomerName = license.CustomerName,
                LicenseSerial = license.SerialNumber
            });
        }

        /// <summary>
        /// Writes a header row taken from resources, then one row per usage entry sorted by IP
        /// address and then article number, with fields separated by semicolons. Disposing the
        /// StreamWriter also closes the stream passed in.
        /// </summary>
        public void WriteUsageList(Stream file)
        {
            // Write UTF8 BOM to make Excel happy
            file.Write(new byte[]{0xef, 0xbb, 0xbf}, 0, 3);

            // Actually write the stuff
            const string format = "{0};{1};{2};{3};{4};{5};{6};{7}";
            using (var writer = new StreamWriter(file, Encoding.UTF8))
            {
                writer.WriteLine(format, Resources.SelectController_Column_IP, Resources.ManageLicensesViewModel_Column_MacAddress,
                    Resources.ManageLicensesViewModel_Column_HardwareId, Resources.ManageLicensesViewModel_Column_ArticleNumber, 
                    Resources.ManageLicensesViewModel_Column_ArticleDescription, Resources.ManageLicensesViewModel_Column_LicenseKey, 
                    Resources.ManageLicensesViewModel_Column_Customer, Resources.ManageLicensesViewModel_Column_Serial);
                foreach (var entry in _usageList.OrderBy(x => x.IpAddress).ThenBy(x => x.ArticleNumber))
                {
                    writer.WriteLine(format, entry.IpAddress, entry.MacAddress, entry.HardwareId, entry.ArticleNumber, 
                        entry.ArticleDescription, entry.Key, entry.CustomerName, entry.LicenseSerial);
                }
            }
        }
    }
}
