/*
 * Pairs a license state with the remaining evaluation time and formats them as a localized status
 * text from resource strings.
 */
using System;
using SydaRio.Properties;

namespace SydaRio.Drm
{
    internal class LicenseStateInfo
    {
        public LicenseStateInfo(TimeSpan remainingEvaluationTime, LicenseState state)
        {
            RemainingEvaluationTime = remainingEvaluationTime;
            State = state;
        }

        public TimeSpan RemainingEvaluationTime { get; private set; }

        public LicenseState State { get; private set; }

        public override string ToString()
        {
            // Looks up the resource named "Drm_LicenseState_" followed by the enum name, fills it
            // with whole days and the leftover hours, and inserts the result into the outer text.
            // For example, 3 days 5 hours 30 minutes gives 3 and 5.
            return string.Format(
                Resources.Drm_LicenseStateInfo_Text,
                string.Format(
                    Resources.ResourceManager.GetString(string.Format("Drm_LicenseState_{0}", State), Resources.Culture),
                    (int)RemainingEvaluationTime.TotalDays,
                    RemainingEvaluationTime.Hours));
        }
    }
}
