/*
 * Collects licenses to assign to and remove from one device: Add and Remove append to two separate
 * lists, which the interface properties hand out directly.
 */
using System;
using System.Collections.Generic;
using Oblerio.DRM.Client.Contract.Device.Licensing;
using Oblerio.DRM.Client.Contract.LicenseManagement;

namespace SydaRio.Communication.Drm
{

    public class DrmDeviceLicensesAssignment : IDeviceLicensesAdjustment
    {
        public Guid DeviceId { get; set; }

        public ICollection<ILicense> LicensesToAssign
        {
            get { return _assigned; }
        }
        public ICollection<ILicense> LicensesToRemove
        {
            get { return _removed; }
        }
        public StorageLocation Storage { get; set; }

        public void Add(ILicense license)
        {
            _assigned.Add(license);
        }

        /// <summary>
        /// Only the removal list changes, so a license can sit in both lists, and duplicates are
        /// kept.
        /// </summary>
        public void Remove(ILicense license)
        {
            _removed.Add(license);
        }

        private List<ILicense> _assigned = new List<ILicense>();
        private List<ILicense> _removed = new List<ILicense>();
    }
}
