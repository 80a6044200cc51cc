/*
 * Exposes each [Timings] entry as a TimeSpan read through the base section's GetSeconds, so
 * callers never parse the text. Only IpkInstallationTimeout and UploadRetries add their own
 * fallback.
 */
using System;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// The [Timings] section, in seconds; a missing time is zero (the user of the time picks its
    /// default), except IpkInstallationTimeout, which has its own.
    /// </summary>
    public class TimingsSection : Section
    {
        /// <summary>
        /// Used whenever IpkInstallationTimeout reads as zero.
        /// </summary>
        private static readonly TimeSpan _defaultIpkInstallationTimeout = TimeSpan.FromMinutes(10);

        public TimingsSection() : base("Timings") { }

        public TimeSpan ActivationTimeout { get { return GetSeconds("ActivationTimeout"); } }
        public TimeSpan ConfirmTimeout { get { return GetSeconds("ConfirmTimeout"); } }
        public TimeSpan DeviceUploadTimeout { get { return GetSeconds("DeviceUploadTimeout"); } }
        public TimeSpan ErrorTimeout { get { return GetSeconds("ErrorTimeout"); } }
        public TimeSpan MinimumPollInterval { get { return GetSeconds("MinimumPollInterval"); } }
        public TimeSpan RebootTimeout { get { return GetSeconds("RebootTimeout"); } }
        public TimeSpan StatusTimeout { get { return GetSeconds("StatusTimeout"); } }
        public TimeSpan UpdateTimeout { get { return GetSeconds("UpdateTimeout"); } }

        public TimeSpan IpkInstallationTimeout
        {
            get
            {
                var timeout = GetSeconds("IpkInstallationTimeout");
                // An explicit "IpkInstallationTimeout=0" can't be told from a missing entry, so it
                // also yields ten minutes.
                return timeout != TimeSpan.Zero ? timeout : _defaultIpkInstallationTimeout;
            }
        }

        /// <summary>
        /// Null when not configured.
        /// </summary>
        public int? UploadRetries
        {
            get
            {
                // int.MinValue is a sentinel for a missing entry, so "UploadRetries=0" still gives
                // 0 rather than null, keeping "no retries" apart from "not configured".
                var retries = GetInt("UploadRetries", int.MinValue);
                return retries != int.MinValue ? retries : (int?)null;
            }
        }
    }
}
