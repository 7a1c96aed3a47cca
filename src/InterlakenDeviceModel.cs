/*
 * Models a two-slot RAID enclosure as one device whose one or two logical units (LUNs) are kept in
 * a sorted list, and fans queries, password operations and erase-argument building out to those
 * LUNs. Every reader copies the list under _syncRoot and then works on the copy outside the lock.
 * UpdateStatus pulls slot and volume-set data from the enclosure into the status properties. RAID
 * creation runs as a sequence: CreateRAID stores the format and label operands and sets the
 * waiting and pending flags. RemoveLogicalUnit then empties the list, SetDevice refills it until
 * the LUN count matches the volume-set count, and CompletePendingOperation runs the stored erase
 * and clears the flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlraRia;
using ObsaVio.DevicePlugin;

namespace ObsaVio.DeviceDiscovery
{
    /// <summary>
    /// Adds LUN aggregation and RAID slot/array status on top of the single-drive base model;
    /// status properties keep their last values until the next successful UpdateStatus.
    /// </summary>
    public class InterlakenDeviceModel : ApolloDeviceModel, IInterlakenDeviceModel
    {
        /// <summary>
        /// QuickFormat is an inconsistent operation. The Rebuild conducted by the Device can complete before the QuickFormat operation.
        /// This is a special case of the more generalized Drag/Drop post operations.
        /// 
        /// QFFormats and QFLabels are the variable used to record the operands for the QuickFormat of a Device, e.g., Drive Format
        /// </summary>
        protected byte _rebuildPercentage;
        /// <summary>
        /// Raw capacity as last read by the Capacity getter; SetDevice compares this cached value
        /// with a fresh read to report a capacity change.
        /// </summary>
        protected ulong _interlakenRawCapacity;
        /// <summary>
        /// Set by CreateRAID and cleared by SetDevice once enough LUNs have reappeared, or by
        /// CompletePendingOperation.
        /// </summary>
        protected bool _waitingForReEnumeration;
        /// <summary>
        /// Set only by CreateRAID and cleared only by CompletePendingOperation; it is exposed
        /// through PendingOperation.
        /// </summary>
        protected bool _pendingOperation;
        /// <summary>
        /// Kept sorted by ApolloDriveLunComparer so BinarySearch works. Every access holds
        /// _syncRoot, and readers take a ToArray snapshot so that slow device calls run without
        /// holding the lock.
        /// </summary>
        private readonly List<IApolloDrive2> Luns = new List<IApolloDrive2>();
        
        /// <summary>
        /// With checkStatus false the status properties keep their default values and the enclosure
        /// is not queried.
        /// </summary>
        public InterlakenDeviceModel(IApolloDrive device, bool checkStatus = true)
            : base(device)
        {
            _waitingForReEnumeration = false;
            if(checkStatus)
            {
                // Defaults are assigned before the query, so if TryUpdateStatus fails the model
                // reports a degraded array, no array and both slots absent.
                MetaDataStatus = MetaDataStatusCodes.DegradedArray;
                ArrayStatus = ArrayStatusCodes.NoArray;
                ArrayMode = ArrayModeCodes.NoArray;

                Slot1Status = SlotStatusCodes.Absent;
                Slot2Status = SlotStatusCodes.Absent;
                HasPhysicalDriveInSlot1 = false;
                HasPhysicalDriveInSlot2 = false;

                TryUpdateStatus();
            }
        }

        /// <summary>
        /// Interlaken support 1-2 LUN
        /// </summary>
        /// <param name="value"></param>
        public override bool SetDevice(IApolloDrive2 value)
        {
            // True when the LUN list changed or the capacity read differs from the cached value.
            // The caller can use this to decide whether the model needs refreshing.
            bool result = false;

            lock (_syncRoot)
            {
                _device = value;
                // A negative result is the bitwise complement of the insertion point, so ~idx
                // inserts at the position that keeps the list sorted.
                var idx = Luns.BinarySearch(value, ApolloDriveLunComparer.LunComparer);
                if (idx < 0)
                {
                    Luns.Insert(~idx, value);
                    result = true;
                }
                else if (!ApolloDriveLetterComparer.DriveLetterComparer.Equals(Luns[idx], value))
                {
                    // Same LUN number but different drive letters: the entry is replaced so later
                    // queries use the current drive object. An identical entry leaves result
                    // false.
                    Luns[idx] = value;
                    result = true;
                }

                // Short-circuit evaluation means TryUpdateStatus runs only after RemoveLogicalUnit
                // has emptied the list and CreateRAID has set the waiting flag. Waiting stays true
                // until the list size matches the refreshed volume-set count. For example, with 2
                // descriptors the first returning LUN keeps it true and the second clears it.
                if ((Luns.Count > 0) && (LogicalUnitsRemoved && WaitingForReEnumeration && TryUpdateStatus()))
                {
                    _waitingForReEnumeration = (Luns.Count != NumberOfVolumeSetDescriptors);
                }
            }

            // The left operand is read before the Capacity getter resets and refills the field, so
            // this compares the old cached value with a fresh read. That getter can block for up
            // to about three seconds, which is why it is called outside the lock.
            if (_interlakenRawCapacity != Capacity)
            {
                result = true;
            }

            return result;
        }


        /// <summary>
        /// Removing any known LUN clears the whole list rather than only that entry.
        /// LogicalUnitsRemoved becomes true only when the list is empty, which arms the
        /// re-enumeration check in SetDevice.
        /// </summary>
        public override void RemoveLogicalUnit(IApolloDrive unit)
        {
            lock (_syncRoot)
            {
                if (Luns.BinarySearch(unit as IApolloDrive2, ApolloDriveLunComparer.LunComparer) >= 0)
                {
                    Luns.Clear();
                }
                LogicalUnitsRemoved = (Luns.Count == 0);
            }
        }

        #region IDeviceModel implementation

        /// <summary>
        /// Explicit values: ENCRYPTION_OFF 0, LOCKED 1, UNLOCKED 2, UNLOCK_EXCEEDED 6, NOT_DEK 7,
        /// ENCRYPTION_NOT_SUPPORTED 8. IsSecurityMismatched compares raw lock-status numbers
        /// against these.
        /// </summary>
        internal enum LockStatus
        {
            ENCRYPTION_OFF = 0,
            LOCKED,
            UNLOCKED,
            UNLOCK_EXCEEDED = 6,
            NOT_DEK,
            ENCRYPTION_NOT_SUPPORTED
        };

        /// <summary>
        /// Get self tests from attached devices, instead of the virtual one.
        /// </summary>
        public override int[] SelfTestStatus
        {
            // Returns the results from the first LUN that reports either self test; -1 means a
            // test has no result. For example, LUN results (-1,-1) then (3,-1) give [3]. A LUN
            // that throws is skipped, and if no LUN reports a test the result is [-1].
            get
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    try
                    {
                        var status1 = ApolloDriveExtension.SelfTestStatus(lun, 1);
                        var status2 = ApolloDriveExtension.SelfTestStatus(lun, 2);
                        if (status1 == -1 && status2 == -1)
                        {
                            continue;
                        }
                        else
                        {
                            if (status1 != -1 && status2 != -1)
                            {
                                return new int[] { status1, status2 };
                            }
                            if (status1 != -1)
                            {
                                return new int[] { status1 };
                            }
                            return new int[] { status2 };
                        }
                    }
                    catch { }
                }
                return new int[] { -1 };
            }
        }

        /// <summary>
        /// Get StandByTimer from attached devices, instead of the virtual one.
        /// </summary>
        public override UInt32 StandByTimer
        {
            // Reads the timer from the first LUN that does not throw, and falls back to the
            // enclosure device when the list is empty or every LUN fails.
            get
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    try
                    {
                        return lun.StandByTimer;
                    }
                    catch { }
                }
                return Device.StandByTimer;
            }
            // Writes to the first LUN that accepts the value, then always writes to the enclosure
            // device too. A failure there is not caught.
            set
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    try
                    {
                        lun.StandByTimer = value;
                        break;
                    }
                    catch { }
                }
                Device.StandByTimer = value;
            }
        }

        /// <summary>
        /// Get diagnostic percent from attached devices, instead of the virtual one.
        /// </summary>
        public override int DiagnosticPercent
        {
            // Uses the first LUN that reports either diagnostic, and takes the lower value when
            // both are reported. For example, (40, 70) gives 40 and (-1, 55) gives 55. The result
            // is 0 when nothing is reported.
            get
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    try
                    {
                        var percent1 = ApolloDriveExtension.DiagnosticPercentComplete(lun, 1);
                        var percent2 = ApolloDriveExtension.DiagnosticPercentComplete(lun, 2);
                        if (percent1 == -1 && percent2 == -1)
                        {
                            continue;
                        }
                        else
                        {
                            if (percent1 != -1 && percent2 != -1)
                            {
                                return Math.Min(percent1, percent2);
                            }
                            if (percent1 != -1)
                            {
                                return percent1;
                            }
                            return percent2;
                        }
                    }
                    catch { }
                }
                return 0;
            }
        }

        /// <summary>
        /// Encryption is true if any LUN is encrypted
        /// </summary>
        public override bool IsEncrypted
        {
            // The loop stops at the first LUN that matches the product/firmware check, returning
            // false, or that is encrypted, returning true. A LUN that throws is skipped.
            get
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    try
                    {
                        if (lun.ProductID == "0110" && lun.FirmwareVersion.StartsWith("10"))
                        {
                            return false;
                        }
                        else if (lun.IsEncrypted)
                        {
                            return true;
                        }
                    }
                    catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// True as soon as one LUN reports encryption not configured; an empty list or all-throwing
        /// LUNs give false.
        /// </summary>
        public override bool HasAnyNotConfigured
        {
            get
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    try
                    {
                        if (!lun.IsEncryptionConfigured)
                        {
                            return true;
                        }
                    }
                    catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// The test reads the enclosure device's BusType, not the LUN's, so the loop only decides
        /// whether any LUN exists to run the check. An empty list gives false.
        /// </summary>
        public override bool IsTBTConnection
        {
            get
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    try
                    {
                        if (Device.BusType == 11) // special value for a TBT attached device
                            return true;
                    }
                    catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// IsSecuritySet is true if any LUN has security set
        /// </summary>
        public override bool IsSecuritySet
        {
            // Exceptions from a LUN are ignored, so an unreadable LUN counts as not set.
            get
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    try
                    {
                        if (lun.IsSecuritySet)
                        {
                            return true;
                        }
                    }
                    catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// All LUNs has the same PasswordGUID
        /// </summary>
        public override string PasswordGUID
        {
            // Reads come from the base model, while writes go to every LUN.
            get
            {
                return base.PasswordGUID;
            }
            // No try/catch: an exception from any LUN stops the loop and propagates, leaving
            // earlier LUNs already updated.
            set
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    lun.PasswordGUID = value;
                }
            }
        }

        /// <summary>
        /// All LUNs has the same PasswordHint
        /// </summary>
        public override string PasswordHint
        {
            get
            {
                return base.PasswordHint;
            }
            // The hint goes to every LUN in list order; as with PasswordGUID, an exception stops
            // partway.
            set
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    ApolloDriveExtension.SetPasswordHint(lun, value);
                }
            }
        }

        /// <summary>
        /// &amp;= is not short-circuit, so every LUN is tried even after one fails, and the result
        /// is true only if all succeed. An empty list returns true.
        /// </summary>
        public override bool ChangePassword(string currentPassword, string password)
        {
            bool result = true;
            var luns = Enumerable.Empty<IApolloDrive2>();
            lock (_syncRoot)
            {
                luns = Luns.ToArray();
            }
            foreach (IApolloDrive lun in luns)
            {
                result &= ApolloDriveExtension.ChangePassword(lun, currentPassword, password);
            }
            return result;
        }

        /// <summary>
        /// Same all-LUNs pattern as ChangePassword: every LUN is attempted, and an empty list
        /// returns true.
        /// </summary>
        public override bool RemovePassword(string password)
        {
            bool result = true;
            var luns = Enumerable.Empty<IApolloDrive2>();
            lock (_syncRoot)
            {
                luns = Luns.ToArray();
            }
            foreach (IApolloDrive lun in luns)
            {
                result &= ApolloDriveExtension.RemovePassword(lun, password);
            }
            return result;
        }

        /// <summary>
        /// Sets the same password on every LUN; the result is the AND of the per-LUN results.
        /// </summary>
        public override bool SetPassword(string password)
        {
            bool result = true;
            var luns = Enumerable.Empty<IApolloDrive2>();
            lock (_syncRoot)
            {
                luns = Luns.ToArray();
            }
            foreach (IApolloDrive lun in luns)
            {
                result &= ApolloDriveExtension.SetPassword(lun, password);
            }
            return result;
        }

        /// <summary>
        /// Unlocks every LUN with one password; any single failure makes the result false, but the
        /// rest are still attempted.
        /// </summary>
        public override bool Unlock(string password)
        {
            bool result = true;
            var luns = Enumerable.Empty<IApolloDrive2>();
            lock (_syncRoot)
            {
                luns = Luns.ToArray();
            }
            foreach (IApolloDrive lun in luns)
            {
                result &= ApolloDriveExtension.Unlock(lun, password);
            }
            return result;
        }

        /// <summary>
        /// Get both lun drive letters. 1-2 LUN
        /// </summary>
        public override string[] Volumes
        {
            // Joins the volumes resolved from each LUN's drive letters; Union drops a volume that
            // appears under both LUNs.
            get
            {
                IEnumerable<string> volumes = Enumerable.Empty<string>();
                try
                {
                    var luns = Enumerable.Empty<IApolloDrive2>();
                    lock (_syncRoot)
                    {
                        luns = Luns.ToArray();
                    }
                    foreach (var lunVolumes in luns.Select(x => x.DriveLetters).Select(x => GetVolumes(x.ToCharArray())))
                    {
                        volumes = volumes.Union(lunVolumes);
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged and the property still returns an array rather than
                    // propagating.
                    Console.Error.WriteLine(ex.Message);
                }
                return volumes.ToArray();
            }
        }

        /// <summary>
        /// True if any LUN reports lock-out; LUNs that throw are ignored.
        /// </summary>
        public override bool IsLockedOut
        {
            get
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    try
                    {
                        if (lun.IsLockedOut)
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The value comes only from the LUNs, so assigning it has no effect.
        /// </summary>
        public override bool IsLocked
        {
            get
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    try
                    {
                        if (lun.IsLocked)
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return false;
            }
            // Assignments are accepted and discarded.
            set { }
        }

        /// <summary>
        /// A single LUN can never mismatch. Pass one decides whether any LUN has security active;
        /// pass two reports a mismatch only if the LUNs' PasswordGUIDs differ.
        /// </summary>
        public override bool IsSecurityMismatched
        {
            get
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                if (luns.Count() < 2) return false;
                var isSecurityMismatched = false;
                foreach (var lun in luns)
                {
                    try
                    {
                        // For product 2680 the raw value is a bit field and is translated into a
                        // LockStatus value, checking bits in this order: 0, 4, 1, 2. For example,
                        // raw 0x07 has bit 0 set, bit 4 clear, bit 1 set and bit 2 set, so it
                        // becomes LOCKED. Raw 0x11 becomes UNLOCK_EXCEEDED whatever bits 1 and 2
                        // hold.
                        var lastStatus = ApolloDriveExtension.LockStatus(lun);
                        if (lun.ProductID == "2680")
                        {
                            if ((lastStatus & 0x01) == 0x00)
                            {
                                lastStatus = (short)LockStatus.ENCRYPTION_NOT_SUPPORTED;
                            }
                            else
                            {
                                if (((lastStatus & 0x10) >> 4) == 0x01)
                                {
                                    lastStatus = (short)LockStatus.UNLOCK_EXCEEDED;
                                }
                                else
                                {
                                    if (((lastStatus & 0x02) >> 1) == 0x00)
                                    {
                                        lastStatus = (short)LockStatus.ENCRYPTION_OFF;
                                    }
                                    else
                                    {
                                        if (((lastStatus & 0x04) >> 2) == 0x01)
                                        {
                                            lastStatus = (short)LockStatus.LOCKED;
                                        }
                                        else
                                        {
                                            lastStatus = (short)LockStatus.UNLOCKED;
                                        }
                                    }
                                }
                            }
                        }
                        // Any LUN that is locked, unlocked or over its unlock limit is enough to
                        // move on to the GUID comparison.
                        if (lastStatus == (int)LockStatus.LOCKED || lastStatus == (int)LockStatus.UNLOCKED || lastStatus == (int)LockStatus.UNLOCK_EXCEEDED)
                        {
                            isSecurityMismatched = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                        // A LUN whose status cannot be read is treated as having security, so the
                        // GUIDs are still compared.
                        isSecurityMismatched = true;
                    }
                }
                if (!isSecurityMismatched)
                {
                    return false;
                }
                // Each GUID is compared against the first one read; any difference, or a LUN whose
                // GUID cannot be read, counts as a mismatch.
                var lastGUID = string.Empty;
                foreach (var lun in luns)
                {
                    try
                    {
                        var guid = lun.PasswordGUID;
                        if (lastGUID == string.Empty)
                        {
                            lastGUID = guid;
                        }
                        if (lastGUID != guid)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// DummyDiskLUN is true if any LUN shows up dummy device
        /// </summary>
        public override bool HasAnyDummyDiskLUN
        {
            // Any LUN that reports -1, or whose lock status cannot be read, makes the enclosure
            // count as having a dummy LUN.
            get
            {
                var luns = Enumerable.Empty<IApolloDrive2>();
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                foreach (var lun in luns)
                {
                    try
                    {
                        if (ApolloDriveExtension.LockStatus(lun) == -1) // LockStatus is DISK_IS_DUMMY if dummy device
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// JBODDiskLUN is true if any volume set is in JBOD mode
        /// </summary>
        public override bool HasAnyJBODDiskLUN
        {
            // Reads the first two volume-set descriptors directly. Any exception, including one
            // from reading either descriptor, yields false.
            get
            {
                try
                {
                    var status = InterlakenDriveExtension.InterlakenRAIDStatusParameterData(Device);
                    return status.VolumeSetDescriptors[0].ArrayMode == ArrayModeCodes.JBOD
                        || status.VolumeSetDescriptors[1].ArrayMode == ArrayModeCodes.JBOD;
                }
                catch { }
                return false;
            }
        }
        #endregion

        #region interlaken implementation

        /// <summary>
        /// Throws on any device or parsing error; callers go through TryUpdateStatus. Physical
        /// presence comes from the slot-detail page and array state from the RAID status page.
        /// Volume set 0 supplies the defaults that the switch may override.
        /// </summary>
        protected void UpdateStatus()
        {
            var slotDetailData = InterlakenDriveExtension.InterlakenRAIDSlotDetailParameterData(Device, 255);
            HasPhysicalDriveInSlot1 = (slotDetailData.SlotDetailDescriptors[0].Valid == 1);
            HasPhysicalDriveInSlot2 = (slotDetailData.SlotDetailDescriptors[1].Valid == 1);

            var raidData = InterlakenDriveExtension.InterlakenRAIDStatusParameterData(Device);
            MetaDataStatus = raidData.MetadataStatus;
            NumberOfVolumeSetDescriptors = raidData.NumberOfVolumeSetDescriptors;
            ArrayMode = raidData.VolumeSetDescriptors[0].ArrayMode;
            ArrayStatus = raidData.VolumeSetDescriptors[0].ArrayStatus;
            RebuildPercentage = raidData.VolumeSetDescriptors[0].RebuildPercentageComplete;

            /* Assume we get a fixed list of LUNS, 0-2 */
            switch (NumberOfVolumeSetDescriptors)
            {
                // One volume set spans both slots, so both slot statuses come from its descriptor.
                // Any count other than 1 or 2 leaves the slot statuses at their previous values.
                case 1:
                    Slot1Status = raidData.VolumeSetDescriptors[0].SlotDescriptors[0].SlotStatus;
                    Slot2Status = raidData.VolumeSetDescriptors[0].SlotDescriptors[1].SlotStatus;
                    break;
                case 2:
                    // With two volume sets: if set 1 has no array, set 0's values stand. If only
                    // set 1 is an array, set 1 supplies mode, status and rebuild percentage. If
                    // both are JBOD, set 0's status is used unless it is AutoRebuild, in which
                    // case set 1's status is taken. Any other pairing is reported as unknown.
                    if (raidData.VolumeSetDescriptors[1].ArrayMode != ArrayModeCodes.NoArray)
                    {
                        if (raidData.VolumeSetDescriptors[0].ArrayMode == ArrayModeCodes.NoArray)
                        {
                            ArrayMode = raidData.VolumeSetDescriptors[1].ArrayMode;
                            ArrayStatus = raidData.VolumeSetDescriptors[1].ArrayStatus;
                            RebuildPercentage = raidData.VolumeSetDescriptors[1].RebuildPercentageComplete;
                        }
                        else if (raidData.VolumeSetDescriptors[0].ArrayMode == ArrayModeCodes.JBOD &&
                            raidData.VolumeSetDescriptors[1].ArrayMode == ArrayModeCodes.JBOD)
                        {
                            if (ArrayStatus == ArrayStatusCodes.AutoRebuild)
                            {
                                ArrayStatus = raidData.VolumeSetDescriptors[1].ArrayStatus;
                            }
                        }
                        else
                        {
                            ArrayMode = ArrayModeCodes.UnknownArrayMode;
                            ArrayStatus = ArrayStatusCodes.UnknownArrayStatus;
                        }
                    }

                    // Each slot's status is read from its own volume set: slot 1 from set 0 and
                    // slot 2 from set 1.
                    Slot1Status = raidData.VolumeSetDescriptors[0].SlotDescriptors[0].SlotStatus;
                    Slot2Status = raidData.VolumeSetDescriptors[1].SlotDescriptors[1].SlotStatus;
                    break;
            }
            /*
             * handle repeated/missing statuses:
             * e.g. Interlaken with 2 Drives
             *  1-Drive lose power --> OK (perfect world)
             *  to
             *      1-Drive fail --> Slot#1 Absent, Slot#2 NotSync 
             *      2-Drive fail --> Slot#1 NotSync, Slot#2 Absent 
             *      1-Drive switch off --> Slot#1 Absent, Slot#2 NotSync 
             *      2-Drive switch off --> Slot#1 NotSync, Slot#2 Absent 
             *      1-Drive unplugged --> Slot#1 Absent, Slot#2 NotSync 
             *      2-Drive unplugged --> Slot#1 NotSync, Slot#2 Absent 
             */

            if (Slot1Status == SlotStatusCodes.NotSync && !HasPhysicalDriveInSlot1)
            {
                // NotSync in a slot that the slot-detail page shows as empty is turned into
                // Absent, so a drive that is missing is not shown as unsynchronised.
                Slot1Status = SlotStatusCodes.Absent;
            }

            if (Slot2Status == SlotStatusCodes.NotSync && !HasPhysicalDriveInSlot2)
            {
                Slot2Status = SlotStatusCodes.Absent;
            }
        }

        /// <summary>
        /// Swallows and logs any error from UpdateStatus so that constructors, SetDevice and
        /// UpdateModel never throw because of it. The boolean tells SetDevice whether the refreshed
        /// volume-set count can be trusted.
        /// </summary>
        protected bool TryUpdateStatus()
        {
            try
            {
                UpdateStatus();
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return false;
        }
        #endregion

        #region IInterlakenDeviceModel implementation
        /// <summary>
        /// Filled by UpdateStatus; SetDevice compares the LUN count against it to decide when
        /// re-enumeration is complete.
        /// </summary>
        private byte NumberOfVolumeSetDescriptors { get; set; }

        public MetaDataStatusCodes MetaDataStatus { get; private set; }

        public ArrayStatusCodes ArrayStatus { get; private set; }

        public ArrayModeCodes ArrayMode { get; private set; }

        public SlotStatusCodes Slot1Status { get; private set; }

        public SlotStatusCodes Slot2Status { get; private set; }

        public bool HasPhysicalDriveInSlot1 { get; private set; }

        public bool HasPhysicalDriveInSlot2 { get; private set; }

        /// <summary>
        /// Refresh failures are logged and ignored, and the previous status values remain.
        /// </summary>
        public override void UpdateModel()
        {
            TryUpdateStatus();
        }
        public byte RebuildPercentage
        {
            get
            {
                return _rebuildPercentage;
            }
            private set
            {
                _rebuildPercentage = value;
            }
        }

        /// <summary>
        /// Set by CreateRAID and read back by CompletePendingOperation; together they hold the
        /// per-LUN formats and labels for the erase that follows the rebuild.
        /// </summary>
        private string[] QFFormats { get; set; }

        private string[] QFLabels { get; set; }

        #endregion IInterlakenDeviceModel implementation

        #region IModel implementation

        /// <summary>
        /// Refreshes status, builds erase arguments from the stored operands, runs the erase and
        /// refreshes the application models. The finally block clears all three flags even if the
        /// erase throws, so a failed operation is never retried.
        /// </summary>
        public override void CompletePendingOperation(IAppDataModel model)
        {
            try
            {
                TryUpdateStatus();
                var args = DriveEraseArguments(QFFormats, QFLabels);
                var helper = new DriveEraseHelper(model, this, true);
                helper.EraseDrive(args);
                model.UpdateModels();
            }
            finally
            {
                LogicalUnitsRemoved = false;
                _waitingForReEnumeration = false;
                _pendingOperation = false;
            }
        }

        /// <summary>
        /// Returns false only when CreateInterlakenRAID throws; errors from key resets and CD-ROM
        /// changes are logged and skipped. The flags and operands are set only after the RAID
        /// command succeeds.
        /// </summary>
        public bool CreateRAID(ArrayModeCodes arrayMode, byte noOpLUN, string [] formats, string [] labels)
        {
            try
            {
                /* Reset encryption keys of the LUNs */
                IApolloDrive2[] luns;
                lock (_syncRoot)
                {
                    luns = Luns.ToArray();
                }
                for (var lun = 0; lun < luns.Count(); lun++)
                {
                    try
                    {
                        // noOpLUN is matched against the position in the sorted LUN list, and that
                        // LUN keeps its encryption key while every other LUN is reset.
                        if (noOpLUN != lun)
                        {
                            luns[lun].ResetEncryptionKey(null, 0, 0xFF, 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                    }
                }

                /* Disable CDROM on new RAID HDD */
                try
                {
                    if (ApolloDriveExtension.IsCDROMSupported(Device))
                        ApolloDriveExtension.SetDisableCDROM(Device, true);
                } catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }

                // After this call the LUNs are expected to disappear and reappear; the flags set
                // next let RemoveLogicalUnit and SetDevice track that.
                Device.CreateInterlakenRAID((Byte)arrayMode, noOpLUN);

                // Set under the lock because SetDevice and RemoveLogicalUnit read and change these
                // flags while holding it.
                lock (_syncRoot)
                {
                    LogicalUnitsRemoved = false;
                    _waitingForReEnumeration = true;
                    _pendingOperation = true;
                    QFFormats = formats;
                    QFLabels = labels;
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns false and logs if the device call throws.
        /// </summary>
        public bool RebuildRAID()
        {
            try
            {
                Device.RebuildInterlakenRAID(255);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns false and logs if the device call throws.
        /// </summary>
        public bool DuplicateCDROM(byte ucMasterSlot)
        {
            try
            {
                Device.DuplicateVirtualCDImage(ucMasterSlot);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Makes up to three attempts, sleeping one second after each failure, so a dead device
        /// blocks the caller for about three seconds. The cache is zeroed first, so if every
        /// attempt fails both the result and the cache are 0.
        /// </summary>
        public override UInt64 Capacity
        {
            get
            {
                _interlakenRawCapacity = 0;
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        _interlakenRawCapacity = Device.InterlakenRawCapacity;
                        return _interlakenRawCapacity;
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                    }
                    Thread.Sleep(1000);
                }
                return _interlakenRawCapacity;
            }
        }

        public override bool WaitingForReEnumeration
        {
            get
            {
                return _waitingForReEnumeration;
            }
        }

        public override bool PendingOperation
        {
            get
            {
                return _pendingOperation;
            }
        }

        private bool LogicalUnitsRemoved { get; set; }
        #endregion IModel implementation

        /// <summary>
        /// Builds one "type format id label " segment per LUN in list order. A missing or empty
        /// format or label at that index falls back to the first one. For example, formats ["NTFS"]
        /// and labels ["A","B"] with two LUNs give "{type} NTFS id0 A {type} NTFS id1 B ".
        /// </summary>
        protected string Arguments(string[] formats, string[] labels)
        {
            IEnumerable<string> luns = Enumerable.Empty<string>();
            lock (_syncRoot)
            {
                luns = Luns.Select((x, index) => string.Format("{0} {1} {2} {3} ", EraseType, string.IsNullOrEmpty(formats.ElementAtOrDefault(index)) ? formats.FirstOrDefault() : formats.ElementAtOrDefault(index), x.DeviceUniqueID, string.IsNullOrEmpty(labels.ElementAtOrDefault(index)) ? labels.FirstOrDefault() : labels.ElementAtOrDefault(index))).ToList();
            }
            return string.Concat(luns);
        }

        /// <summary>
        /// Chooses which LUNs get erased. With fewer than two LUNs, a single entry is addressed to
        /// the enclosure device's own ID. With two LUNs, a null label means that LUN is left out.
        /// Otherwise both LUNs are listed.
        /// </summary>
        public override string DriveEraseArguments(string[] formats, string[] labels)
        {
            IApolloDrive2[] luns;
            lock (_syncRoot)
            {
                luns = Luns.ToArray();
            }

            if (luns.Count() < 2)
            {
                return string.Format("{0} {1} {2} {3}", EraseType, formats.First(), Device.DeviceUniqueID, labels.First());
            }

            if (labels.Count() > 1)
            {
                // A null second label means only the first LUN is erased, with the first format
                // and label.
                if (labels[1] == null)
                {
                    return string.Format("{0} {1} {2} {3}", EraseType, formats[0], luns[0].DeviceUniqueID, labels[0]);
                }
                if (labels[0] == null)
                {
                    // Only the second LUN is erased; it uses the second format if one was given,
                    // otherwise the first.
                    return string.Format("{0} {1} {2} {3}", EraseType, formats.Length > 1 ? formats[1] : formats[0], luns[1].DeviceUniqueID, labels[1]);
                }
            }

            // A single label is split into two by suffix, so "Data" becomes "Data-1" and "Data-2".
            // With two or more labels the first two are used as given and any extras are ignored.
            var label1 = labels.Length > 1 ? labels[0] : string.Format("{0}-1", labels.First());
            var label2 = labels.Length > 1 ? labels[1] : string.Format("{0}-2", labels.First());
            return Arguments(formats, new string[]{label1, label2});
        }
    }
}
