// Stand-in for the disks behind the drives that the AlraRia drive-manager COM server reports: a
// plain drive's one disk, or the two slots of a RAID enclosure whose units share ProductID and
// SerialNumber. It runs the self tests, holds the virtual CD images and the array mode, and
// answers in the struct layouts of InterlakenDriveExtension.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ObsaVio.DeviceDiscovery;
using ObsaVio.DevicePlugin;

namespace AlraRia
{
    internal class Enclosure
    {
        internal const uint VCDBlockSize = 2048;
        private const int VCDTransferSize = 65536;
        private const ulong DiskCapacity = 2000398934016;
        private const int ReEnumerationDelay = 1500;
        private const int VolumeSetOffset = 8, VolumeSetSize = 40, SlotsOffset = 36;
        private const int SlotDetailOffset = 4, SlotDetailSize = 80;
        private const byte InProcess = 0xF, Aborted = 0x1, Passed = 0x0;

        internal static readonly object State = new object();
        private static readonly Dictionary<string, Enclosure> Boxes = new Dictionary<string, Enclosure>();

        /// <summary>
        /// Raised when the enclosure's units go away or come back on their own.
        /// </summary>
        internal static event Action Changed;

        private readonly List<ApolloDrive> units = new List<ApolloDrive>();
        private readonly byte[][] virtualCD = { new byte[0], new byte[0] };
        private List<ApolloDrive> present = new List<ApolloDrive>();
        private ArrayModeCodes mode = ArrayModeCodes.NoArray;
        private bool reconfiguring;
        private Timer reEnumeration;
        private bool rebuilding;
        private int rebuildSlot;
        private int rebuildPercentage;
        private SelfTestCodes selfTest = SelfTestCodes.None;
        private int selfTestStatus = Passed;
        private int remainingTenths;

        /// <summary>
        /// Puts a new unit in its enclosure; a second unit makes the enclosure two JBOD volumes.
        /// </summary>
        internal static void Attach(ApolloDrive unit)
        {
            Enclosure box;
            if (!Boxes.TryGetValue(unit.ProductID + unit.SerialNumber, out box))
            {
                box = new Enclosure();
                Boxes.Add(unit.ProductID + unit.SerialNumber, box);
            }
            box.units.Add(unit);
            unit.Box = box;
            if (box.units.Count > 1 && box.mode == ArrayModeCodes.NoArray)
            {
                box.mode = ArrayModeCodes.JBOD;
            }
        }

        /// <summary>
        /// The units that the host sees: none while the array is being made, every attached one
        /// for JBOD, else the one unit of the array.
        /// </summary>
        internal IEnumerable<IApolloDrive> Visible(List<ApolloDrive> attached)
        {
            present = attached;
            if (reconfiguring)
            {
                return Enumerable.Empty<IApolloDrive>();
            }
            if (mode == ArrayModeCodes.NoArray || mode == ArrayModeCodes.JBOD)
            {
                return attached;
            }
            return units.Where(attached.Contains).Take(1);
        }

        internal ulong UnitCapacity
        {
            get
            {
                return mode == ArrayModeCodes.arrayModeStripe ? 2 * DiskCapacity : DiskCapacity;
            }
        }

        internal ulong RawCapacity
        {
            get
            {
                return DiskCapacity * (ulong)units.Count;
            }
        }

        #region Self tests

        internal void PerformDiagnostics(uint code)
        {
            lock (State)
            {
                switch ((SelfTestCodes)code)
                {
                    case SelfTestCodes.Default:
                        // A quick status check reads the SMART attributes against their
                        // thresholds, which these disks always meet; no test is started.
                        break;
                    case SelfTestCodes.Short:
                    case SelfTestCodes.Extended:
                        selfTest = (SelfTestCodes)code;
                        selfTestStatus = InProcess;
                        remainingTenths = 10;
                        break;
                    case SelfTestCodes.Abort:
                        if (selfTest != SelfTestCodes.None)
                        {
                            selfTest = SelfTestCodes.None;
                            selfTestStatus = Aborted;
                            remainingTenths = 0;
                        }
                        break;
                    default:
                        throw new ArgumentException("Unknown self-test code " + code);
                }
            }
        }

        /// <summary>
        /// Byte 8 holds the running test's code in its top three bits and all ones in its low
        /// nibble while a test runs.
        /// </summary>
        internal byte[] SelfTestResults()
        {
            lock (State)
            {
                var data = new byte[512];
                data[8] = (byte)(selfTest == SelfTestCodes.None ? 0 : ((int)selfTest << 5) | 0xF);
                return data;
            }
        }

        /// <summary>
        /// Byte 363 holds the self-test status in its high nibble and the tenths still to run in
        /// its low nibble. A running test advances each time it is read.
        /// </summary>
        internal byte[] SmartData(short diskID)
        {
            lock (State)
            {
                if (diskID < 1 || diskID > Math.Max(1, units.Count))
                {
                    throw new ArgumentOutOfRangeException("nDiagnosticDriveID");
                }
                var data = new byte[512];
                data[363] = (byte)((selfTestStatus << 4) | remainingTenths);
                if (selfTest != SelfTestCodes.None)
                {
                    remainingTenths = Math.Max(0, remainingTenths - (selfTest == SelfTestCodes.Short ? 2 : 1));
                    if (remainingTenths == 0)
                    {
                        selfTest = SelfTestCodes.None;
                        selfTestStatus = Passed;
                    }
                }
                return data;
            }
        }

        #endregion Self tests

        #region RAID

        internal byte[] RaidStatus()
        {
            lock (State)
            {
                var data = new byte[VolumeSetOffset + 2 * VolumeSetSize];
                bool jbod = mode == ArrayModeCodes.JBOD;
                data[3] = (byte)(rebuilding ? MetaDataStatusCodes.DegradedArray : MetaDataStatusCodes.Normal);
                data[5] = 2;
                data[6] = 1;
                data[7] = (byte)(jbod ? 2 : 1);
                for (int set = 0; set < data[7]; set++)
                {
                    int offset = VolumeSetOffset + set * VolumeSetSize;
                    data[offset] = (byte)(mode == ArrayModeCodes.NoArray ? ArrayStatusCodes.NoArray : rebuilding ? ArrayStatusCodes.AutoRebuild : ArrayStatusCodes.Normal);
                    data[offset + 1] = (byte)mode;
                    data[offset + 3] = (byte)rebuildPercentage;
                    for (int slot = 0; slot < 2; slot++)
                    {
                        data[offset + SlotsOffset + 2 * slot] = (byte)(rebuilding && slot == rebuildSlot ? SlotStatusCodes.NotSync : SlotStatusCodes.Normal);
                        data[offset + SlotsOffset + 2 * slot + 1] = (byte)slot;
                    }
                }
                if (rebuilding)
                {
                    rebuildPercentage = Math.Min(100, rebuildPercentage + 25);
                    rebuilding = rebuildPercentage < 100;
                }
                return data;
            }
        }

        internal byte[] SlotDetail()
        {
            lock (State)
            {
                var data = new byte[SlotDetailOffset + 2 * SlotDetailSize];
                data[3] = 2;
                for (int slot = 0; slot < units.Count && slot < 2; slot++)
                {
                    int offset = SlotDetailOffset + slot * SlotDetailSize;
                    data[offset] = (byte)units[slot].BusType;
                    data[offset + 1] = (byte)(present.Contains(units[slot]) ? 1 : 0);
                    data[offset + 3] = SlotDetailSize - 4;
                }
                return data;
            }
        }

        /// <summary>
        /// The units go while the array is made, and come back after a while: one unit, or two
        /// for JBOD.
        /// </summary>
        internal void CreateRAID(byte arrayMode)
        {
            lock (State)
            {
                var newMode = (ArrayModeCodes)arrayMode;
                if (units.Count < 2)
                {
                    throw new InvalidOperationException("A single disk cannot hold an array.");
                }
                if (newMode != ArrayModeCodes.arrayModeStripe && newMode != ArrayModeCodes.arrayModeMirror && newMode != ArrayModeCodes.JBOD)
                {
                    throw new ArgumentException("Unknown array mode " + arrayMode);
                }
                mode = newMode;
                rebuilding = false;
                rebuildPercentage = 0;
                reconfiguring = true;
                reEnumeration = new Timer(x =>
                {
                    lock (State)
                    {
                        reconfiguring = false;
                    }
                    RaiseChanged();
                }, null, ReEnumerationDelay, Timeout.Infinite);
            }
            RaiseChanged();
        }

        /// <summary>
        /// Copies the master slot's disk onto the other one; 255 lets the enclosure pick slot 0.
        /// </summary>
        internal void Rebuild(byte masterSlot)
        {
            lock (State)
            {
                if (mode != ArrayModeCodes.arrayModeMirror)
                {
                    throw new InvalidOperationException("Only a mirror can be rebuilt.");
                }
                int master = masterSlot == 255 ? 0 : masterSlot;
                if (master > 1)
                {
                    throw new ArgumentOutOfRangeException("ucMasterSlot");
                }
                rebuildSlot = 1 - master;
                rebuildPercentage = 0;
                rebuilding = true;
            }
        }

        private static void RaiseChanged()
        {
            var handler = Changed;
            if (handler != null)
            {
                handler();
            }
        }

        #endregion RAID

        #region Virtual CD

        internal ulong VCDCapacity
        {
            get
            {
                lock (State)
                {
                    return (ulong)virtualCD[0].Length;
                }
            }
        }

        internal byte[] ReadVirtualCD(byte slot, uint startingBlock)
        {
            lock (State)
            {
                var image = virtualCD[slot];
                var data = new byte[VCDTransferSize];
                long offset = (long)startingBlock * VCDBlockSize;
                if (offset < image.Length)
                {
                    Array.Copy(image, offset, data, 0, Math.Min(VCDTransferSize, image.Length - offset));
                }
                return data;
            }
        }

        internal void WriteVirtualCD(byte slot, string imagePath)
        {
            var image = File.ReadAllBytes(imagePath);
            lock (State)
            {
                virtualCD[slot] = image;
            }
        }

        internal void DuplicateVirtualCD(byte masterSlot)
        {
            lock (State)
            {
                virtualCD[1 - masterSlot] = (byte[])virtualCD[masterSlot].Clone();
            }
        }

        #endregion Virtual CD
    }
}
