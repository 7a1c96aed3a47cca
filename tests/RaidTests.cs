/*
 * Exercises InterlakenDeviceModel on two-unit enclosures: switching between mirror and JBOD, how
 * erase arguments are spread over the units, rebuild progress and copying the virtual CD. A RAID
 * change leaves the model waiting for re-enumeration, and TestShell then completes it; the test
 * sees this as one information dialog. The last test skips the shell and gives the model
 * hand-built RAID status bytes through CraftedUnit.
 */
using System.IO;
using System.Linq;
using AlraRia;
using ObsaVio.DevicePlugin;
using ObsaVio.DeviceViewModel;
using Xunit;

namespace ObsaVio.DeviceDiscovery.Tests
{
    public class RaidTests
    {
        /// <summary>
        /// Model returns as soon as one volume appears, so this waits for both units' volumes, G
        /// and H, before a test relies on the starting state.
        /// </summary>
        private static InterlakenDeviceModel Enclosure(TestShell shell, string id)
        {
            var model = shell.Model<InterlakenDeviceModel>(id);
            TestShell.WaitFor(() => model.Volumes.Length == 2);
            return model;
        }

        /// <summary>
        /// A finished RAID change shows exactly one information dialog; its title names the new
        /// mode, and the message is the same for each mode.
        /// </summary>
        private static void AssertConfigured(TestShell shell, string title)
        {
            TestShell.WaitFor(() => shell.Dialogs.Count == 1);
            var dialog = Assert.IsType<InformationViewModel>(shell.Dialogs[0]);
            Assert.Equal(title, dialog.Title);
            Assert.Equal("Your drive is configured and formatted.", dialog.Message);
        }

        [Fact]
        public void MirrorIsCreatedAndFormattedOnceItsUnitComesBack()
        {
            using (var shell = new TestShell("2643 RAID-E1 RAID-E1-1 11 G", "2643 RAID-E1 RAID-E1-2 11 H"))
            {
                var model = Enclosure(shell, "RAID-E1");
                Assert.Equal(ArrayModeCodes.JBOD, model.ArrayMode);
                model.SetPassword("secret");

                Assert.True(model.CreateRAID(ArrayModeCodes.arrayModeMirror, 0xFF, new[] { "NTFS" }, new[] { "Data" }));
                // CreateRAID returns before the change is done, and TestShell's AddDevice
                // completes the pending operation once the model stops waiting.
                Assert.True(model.WaitingForReEnumeration && model.PendingOperation);
                Assert.False(model.IsSecuritySet);
                Assert.True(model.DisableCDROM);

                AssertConfigured(shell, "Your drive is configured to RAID 1");
                Assert.Equal(ArrayModeCodes.arrayModeMirror, model.ArrayMode);
                Assert.False(model.PendingOperation);
                // In mirror mode only one volume remains, so the erase arguments name only the
                // first unit.
                Assert.Equal(new[] { "G:" }, model.Volumes);
                Assert.Equal("Quick NTFS RAID-E1-1 Data", model.DriveEraseArguments(new[] { "NTFS" }, new[] { "Data" }));
            }
        }

        [Fact]
        public void JBODBringsBackBothUnitsEachWithItsOwnLabel()
        {
            using (var shell = new TestShell("2643 RAID-E2 RAID-E2-1 11 G", "2643 RAID-E2 RAID-E2-2 11 H"))
            {
                var model = Enclosure(shell, "RAID-E2");
                Assert.True(model.CreateRAID(ArrayModeCodes.JBOD, 0xFF, new[] { "NTFS" }, new[] { "Data" }));

                AssertConfigured(shell, "Your drive is configured to JBOD");
                Assert.True(model.HasAnyJBODDiskLUN);
                // With one file system and one label, both units are listed, each label gets -1 or
                // -2 appended, and each entry ends with a space.
                Assert.Equal("Quick NTFS RAID-E2-1 Data-1 Quick NTFS RAID-E2-2 Data-2 ", model.DriveEraseArguments(new[] { "NTFS" }, new[] { "Data" }));
                // A null label leaves that unit out: {"A", null} keeps unit 1 with the first file
                // system, {null, "B"} keeps unit 2 with the second, and when only one file system
                // is given, unit 2 uses it.
                Assert.Equal("Quick NTFS RAID-E2-1 A", model.DriveEraseArguments(new[] { "NTFS", "exFAT" }, new[] { "A", null }));
                Assert.Equal("Quick exFAT RAID-E2-2 B", model.DriveEraseArguments(new[] { "NTFS", "exFAT" }, new[] { null, "B" }));
                Assert.Equal("Quick NTFS RAID-E2-2 B", model.DriveEraseArguments(new[] { "NTFS" }, new[] { null, "B" }));
            }
        }

        [Fact]
        public void MirrorRebuildProgressRises()
        {
            using (var shell = new TestShell("2643 RAID-E3 RAID-E3-1 11 G", "2643 RAID-E3 RAID-E3-2 11 H"))
            {
                var model = Enclosure(shell, "RAID-E3");
                // As JBOD the capacity is the sum of both units, and RebuildRAID fails because
                // there is no mirror to rebuild.
                Assert.Equal(2 * 2000398934016ul, model.Capacity);
                Assert.False(model.RebuildRAID());
                model.CreateRAID(ArrayModeCodes.arrayModeMirror, 0xFF, new[] { "NTFS" }, new[] { "Data" });
                AssertConfigured(shell, "Your drive is configured to RAID 1");

                Assert.True(model.RebuildRAID());
                // Progress is read by UpdateModel, so a second update must show a higher
                // percentage than the first.
                model.UpdateModel();
                var started = model.RebuildPercentage;
                Assert.Equal(ArrayStatusCodes.AutoRebuild, model.ArrayStatus);
                model.UpdateModel();
                Assert.True(model.RebuildPercentage > started);
            }
        }

        [Fact]
        public void VirtualCDIsCopiedToTheOtherSlot()
        {
            using (var shell = new TestShell("2643 RAID-E4 RAID-E4-1 11 G", "2643 RAID-E4 RAID-E4-2 11 H"))
            {
                var model = Enclosure(shell, "RAID-E4");
                var image = Path.GetTempFileName();
                // 3000 bytes counting up from 1 and wrapping at 256, so a copy taken from the
                // wrong place would not match.
                File.WriteAllBytes(image, Enumerable.Range(1, 3000).Select(x => (byte)x).ToArray());
                model.WriteVirtualCDImage(image);
                File.Delete(image);

                // After the copy the same bytes read back through Read64KBytesVirtualCD(1, 1, 0),
                // while DuplicateCDROM(2) returns false.
                Assert.True(model.DuplicateCDROM(0));
                Assert.Equal(Enumerable.Range(1, 3000).Select(x => (byte)x), model.Device.Read64KBytesVirtualCD(1, 1, 0).Take(3000));
                Assert.False(model.DuplicateCDROM(2));
            }
        }

        /// <summary>
        /// A unit whose RAID answers are given byte by byte: each volume set is status, mode,
        /// rebuild percentage, slot 1 status, slot 2 status.
        /// </summary>
        private class CraftedUnit : ApolloDrive
        {
            /// <summary>
            /// Byte 7 holds the set count, and each set sits 40 bytes after the one before it, so
            /// the second set uses bytes 48, 49, 51, 84 and 86; a third set would run past the 88
            /// bytes.
            /// </summary>
            private readonly byte[] status = new byte[88];
            /// <summary>
            /// Byte 5 marks a drive in slot 1 and byte 85 a drive in slot 2; the same array answers
            /// for every ucSourceID.
            /// </summary>
            private readonly byte[] slots = new byte[164];

            public CraftedUnit(bool hasDriveInSlot2, params object[][] sets)
                : base("2643", "CRAFTED", "CRAFTED-1", 11, "G")
            {
                status[7] = (byte)sets.Length;
                for (int i = 0; i < sets.Length; i++)
                {
                    // Convert.ToByte turns each enum or byte from Set into its numeric value.
                    var values = sets[i].Select(x => System.Convert.ToByte(x)).ToArray();
                    status[8 + 40 * i] = values[0];
                    status[9 + 40 * i] = values[1];
                    status[11 + 40 * i] = values[2];
                    status[44 + 40 * i] = values[3];
                    status[46 + 40 * i] = values[4];
                }
                slots[5] = 1;
                slots[85] = (byte)(hasDriveInSlot2 ? 1 : 0);
            }

            public override byte[] GetInterlakenRAIDStatusParameterData()
            {
                return status;
            }

            public override byte[] GetInterlakenRAIDSlotDetailParameterData(byte ucSourceID)
            {
                return slots;
            }
        }

        private static object[] Set(ArrayStatusCodes status, ArrayModeCodes mode, byte percentage, SlotStatusCodes slot1, SlotStatusCodes slot2)
        {
            return new object[] { status, mode, percentage, slot1, slot2 };
        }

        [Fact]
        public void StatusIsTakenFromTheVolumeSetsThatHoldAnArray()
        {
            var normal = SlotStatusCodes.Normal;
            var mirror = new InterlakenDeviceModel(new CraftedUnit(true, Set(ArrayStatusCodes.Normal, ArrayModeCodes.arrayModeMirror, 0, normal, SlotStatusCodes.NotSync)));
            Assert.Equal(ArrayModeCodes.arrayModeMirror, mirror.ArrayMode);
            Assert.Equal(SlotStatusCodes.NotSync, mirror.Slot2Status);
            // The set still says NotSync for slot 2, but with byte 85 clear the model reports slot
            // 2 as Absent.
            var pulled = new InterlakenDeviceModel(new CraftedUnit(false, Set(ArrayStatusCodes.Normal, ArrayModeCodes.arrayModeMirror, 0, normal, SlotStatusCodes.NotSync)));
            Assert.Equal(SlotStatusCodes.Absent, pulled.Slot2Status);
            Assert.True(pulled.HasPhysicalDriveInSlot1 && !pulled.HasPhysicalDriveInSlot2);

            var firstEmpty = new InterlakenDeviceModel(new CraftedUnit(true,
                Set(ArrayStatusCodes.NoArray, ArrayModeCodes.NoArray, 0, SlotStatusCodes.Absent, SlotStatusCodes.Absent),
                Set(ArrayStatusCodes.AutoRebuild, ArrayModeCodes.JBOD, 40, normal, SlotStatusCodes.NotSync)));
            // The empty first set is passed over: mode, status and percentage come from the second
            // set, while slot 1 reads Absent and slot 2 reads NotSync.
            Assert.Equal(ArrayModeCodes.JBOD, firstEmpty.ArrayMode);
            Assert.Equal(ArrayStatusCodes.AutoRebuild, firstEmpty.ArrayStatus);
            Assert.Equal(40, firstEmpty.RebuildPercentage);
            Assert.Equal(SlotStatusCodes.Absent, firstEmpty.Slot1Status);
            Assert.Equal(SlotStatusCodes.NotSync, firstEmpty.Slot2Status);

            var jbod = new InterlakenDeviceModel(new CraftedUnit(true,
                Set(ArrayStatusCodes.AutoRebuild, ArrayModeCodes.JBOD, 0, normal, normal),
                Set(ArrayStatusCodes.Normal, ArrayModeCodes.JBOD, 0, normal, normal)));
            Assert.Equal(ArrayModeCodes.JBOD, jbod.ArrayMode);
            // Both sets are JBOD; with statuses AutoRebuild and Normal, the reported status is
            // Normal.
            Assert.Equal(ArrayStatusCodes.Normal, jbod.ArrayStatus);

            var mixed = new InterlakenDeviceModel(new CraftedUnit(true,
                Set(ArrayStatusCodes.Normal, ArrayModeCodes.JBOD, 0, normal, normal),
                Set(ArrayStatusCodes.Normal, ArrayModeCodes.arrayModeMirror, 0, normal, normal)));
            // Sets with different modes give unknown mode and unknown status.
            Assert.Equal(ArrayModeCodes.UnknownArrayMode, mixed.ArrayMode);
            Assert.Equal(ArrayStatusCodes.UnknownArrayStatus, mixed.ArrayStatus);
        }
    }
}
