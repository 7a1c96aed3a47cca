using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ObsaVio.DevicePlugin;
using Xunit;

namespace ObsaVio.DeviceDiscovery.Tests
{
    public class DriveJobTests
    {
        [Fact]
        public void PasswordAndHintAreSetAndReadBack()
        {
            using (var shell = new TestShell("2620 JOB-S1 JOB-1 2 E"))
            {
                var model = shell.Model<ApolloDeviceModel>("JOB-1");
                Assert.True(model.SetPassword("secret"));
                model.PasswordHint = "the usual";
                Assert.Equal("the usual", model.PasswordHint);
                Assert.True(model.IsSecuritySet);
                // Once a password is set, setting another one is refused.
                Assert.False(model.SetPassword("another"));
            }
        }

        [Fact]
        public void PluggedBackDriveIsLockedUntilTheRightPasswordAndFiveWrongOnesLockItOut()
        {
            const string drive = "2620 JOB-S2 JOB-2 2 E";
            using (var shell = new TestShell(drive))
            {
                Assert.True(shell.Model<ApolloDeviceModel>("JOB-2").SetPassword("secret"));
                shell.Plug();
                TestShell.WaitFor(() => shell.Removed.Count == 1);
                shell.Plug(drive);
                var model = shell.Model<ApolloDeviceModel>("JOB-2");

                Assert.True(model.IsLocked);
                Assert.False(model.Unlock("wrong"));
                Assert.True(model.IsLocked);
                Assert.True(model.Unlock("secret"));
                Assert.False(model.IsLocked);

                // The correct unlock above must reset the failure count. Counting the earlier
                // wrong try, these four would already make five, yet the drive is not locked out
                // until the next one.
                for (int i = 0; i < 4; i++)
                {
                    Assert.False(model.Unlock("wrong"));
                }
                Assert.False(model.IsLockedOut);
                Assert.False(model.Unlock("wrong"));
                Assert.True(model.IsLockedOut);
                // Once the drive is locked out, even the right password fails.
                Assert.False(model.Unlock("secret"));
            }
        }

        [Fact]
        public void ChangedPasswordReplacesTheOldOne()
        {
            using (var shell = new TestShell("2620 JOB-S3 JOB-3 2 E"))
            {
                var model = shell.Model<ApolloDeviceModel>("JOB-3");
                model.SetPassword("old");
                // A change needs the current password, and afterwards only the new password
                // unlocks.
                Assert.False(model.ChangePassword("wrong", "new"));
                Assert.True(model.ChangePassword("old", "new"));
                Assert.False(model.Unlock("old"));
                Assert.True(model.Unlock("new"));
            }
        }

        [Fact]
        public void RemovedPasswordLeavesNoSecurity()
        {
            using (var shell = new TestShell("2620 JOB-S4 JOB-4 2 E"))
            {
                var model = shell.Model<ApolloDeviceModel>("JOB-4");
                model.SetPassword("secret");
                // Removal also needs the current password, and it clears the security flag.
                Assert.False(model.RemovePassword("wrong"));
                Assert.True(model.RemovePassword("secret"));
                Assert.False(model.IsSecuritySet);
            }
        }

        [Fact]
        public void DriveTestsRunToTheEndOrAreAborted()
        {
            using (var shell = new TestShell("2620 JOB-S5 JOB-5 2 E"))
            {
                var model = shell.Model<ApolloDeviceModel>("JOB-5");
                // A quick SMART status check starts no test, so nothing is in process afterwards.
                Assert.True(model.QuickSMARTStatus());
                Assert.False(model.IsDiagnosticsInProcess);

                Assert.True(model.QuickDriveTest());
                var percents = new List<int>();
                while (model.IsDiagnosticsInProcess)
                {
                    percents.Add(model.DiagnosticPercent);
                }
                Assert.True(percents.Count > 1);
                Assert.Equal(percents.OrderBy(x => x), percents);
                Assert.Equal(100, model.DiagnosticPercent);
                Assert.Equal(new[] { 0 }, model.SelfTestStatus);

                Assert.True(model.ExtendedDriveTest());
                Assert.True(model.IsDiagnosticsInProcess);
                Assert.True(model.AbortDriveTest());
                Assert.False(model.IsDiagnosticsInProcess);
                Assert.Equal(new[] { 1 }, model.SelfTestStatus);
            }
        }

        [Fact]
        public void SleepTimerIsReadBackFromTheDriveAndTheEnclosureUnits()
        {
            using (var shell = new TestShell("2620 JOB-S6 JOB-6 2 E", "2643 JOB-E6 JOB-E6-1 11 G", "2643 JOB-E6 JOB-E6-2 11 H"))
            {
                var model = shell.Model<ApolloDeviceModel>("JOB-6");
                // The timer is written and read back on a plain drive and on the enclosure's
                // model.
                model.StandByTimer = 60;
                Assert.Equal(60u, model.StandByTimer);

                var enclosure = shell.Model<InterlakenDeviceModel>("JOB-E6");
                enclosure.StandByTimer = 45;
                Assert.Equal(45u, enclosure.StandByTimer);
            }
        }

        [Fact]
        public void VirtualCDIsDisabledAndWritten()
        {
            using (var shell = new TestShell("2620 JOB-S7 JOB-7 2 E", "2680 JOB-S8 JOB-8 2 F"))
            {
                // Product 2680 is expected to report no CD-ROM support, unlike 2620.
                Assert.False(shell.Model<ApolloDeviceModel>("JOB-8").IsCDROMSupported);
                var model = shell.Model<ApolloDeviceModel>("JOB-7");
                Assert.True(model.IsCDROMSupported);
                model.DisableCDROM = true;
                Assert.True(model.DisableCDROM);
                model.DisableCDROM = false;
                Assert.False(model.DisableCDROM);

                var image = Path.GetTempFileName();
                File.WriteAllBytes(image, Enumerable.Range(0, 5000).Select(x => (byte)x).ToArray());
                Assert.True(model.WriteVirtualCDImage(image));
                Assert.Equal(5000ul, model.Device.VCDCapacity);
                File.Delete(image);
                Assert.False(model.WriteVirtualCDImage(image));
            }
        }

        [Fact]
        public void SecurityStateComesFromTheDriveAndItsUnits()
        {
            using (var shell = new TestShell(
                "2620 JOB-S9 JOB-9 2 E",
                "0820 JOB-S10 JOB-10 2 F",
                "2630 JOB-S11 JOB-11 2 G",
                "2643 JOB-E12 JOB-E12-1 11 H",
                "2643 JOB-E12 JOB-E12-2 11 I"))
            {
                var model = shell.Model<ApolloDeviceModel>("JOB-9");
                // Product 2620 is expected to be encrypting with no other flag set. 0820 is
                // expected to have non-encrypting security with something not configured, and 2630
                // to be a TCG drive.
                Assert.False(model.IsLocked || model.IsLockedOut || model.IsSecuritySet || model.HasAnyNotConfigured);
                Assert.False(model.IsNonEncryptingSecurity || model.IsTCGDrive || model.IsTBTConnection || model.IsSecurityMismatched || model.HasAnyDummyDiskLUN);
                Assert.True(model.IsEncrypted);

                var nonEncrypting = shell.Model<ApolloDeviceModel>("JOB-10");
                Assert.True(nonEncrypting.IsNonEncryptingSecurity && nonEncrypting.HasAnyNotConfigured);
                Assert.False(nonEncrypting.IsEncrypted);
                Assert.True(shell.Model<ApolloDeviceModel>("JOB-11").IsTCGDrive);

                var enclosure = shell.Model<InterlakenDeviceModel>("JOB-E12");
                TestShell.WaitFor(() => enclosure.Volumes.Length == 2);
                // The enclosure's lines carry product 2643 and bus type 11.
                Assert.True(enclosure.IsTBTConnection);
                enclosure.PasswordGUID = "guid-1";
                // Differing GUIDs on the model and the device count as a mismatch only once
                // security is set.
                enclosure.Device.PasswordGUID = "guid-2";
                Assert.False(enclosure.IsSecurityMismatched);
                Assert.True(enclosure.SetPassword("secret"));
                Assert.True(enclosure.IsSecuritySet);
                Assert.True(enclosure.IsSecurityMismatched);
                // Setting the model's GUID again clears the mismatch.
                enclosure.PasswordGUID = "guid-3";
                Assert.Equal("guid-3", enclosure.PasswordGUID);
                Assert.False(enclosure.IsSecurityMismatched);
            }
        }

        [Fact]
        public void Product2680LockBitsDecideWhetherPasswordGUIDsAreCompared()
        {
            using (var shell = new TestShell("2680 JOB-E13 JOB-E13-1 2 E", "2680 JOB-E13 JOB-E13-2 2 F"))
            {
                var enclosure = shell.Model<InterlakenDeviceModel>("JOB-E13");
                TestShell.WaitFor(() => enclosure.Volumes.Length == 2);
                enclosure.PasswordGUID = "guid-1";
                enclosure.Device.PasswordGUID = "guid-2";
                // With product 2680 units, the differing GUIDs likewise cause no mismatch until a
                // password is set.
                Assert.False(enclosure.IsSecurityMismatched);
                Assert.True(enclosure.SetPassword("secret"));
                Assert.True(enclosure.IsSecurityMismatched);
            }
        }

        /// <summary>
        /// A valid handy-store block gives the iterations and salt to hash with; a block that fails
        /// its checksum or signature gives way to the defaults.
        /// </summary>
        [Fact]
        public void StoredIterationsAndSaltAreUsedOnlyFromAValidBlock()
        {
            using (var shell = new TestShell("2620 JOB-S14 JOB-14 2 E"))
            {
                var model = shell.Model<ApolloDeviceModel>("JOB-14");
                model.SetPassword("secret");
                model.PasswordHint = "hint";
                Assert.True(model.Unlock("secret"));

                // A valid block with five iterations changes how the password is hashed, so the
                // password set under the defaults no longer unlocks.
                var block = HandyStoreBlock(0x57440100, 5, "WDC.");
                model.Device.SetHandyStoreData(1, block);
                Assert.False(model.Unlock("secret"));

                // Byte 100 was zero, so flipping it adds 255 to the sum and breaks the checksum,
                // and the defaults apply again.
                block[100] ^= 0xFF;
                model.Device.SetHandyStoreData(1, block);
                Assert.True(model.Unlock("secret"));

                // A different signature is also ignored, even though HandyStoreBlock gives it a
                // correct checksum.
                model.Device.SetHandyStoreData(1, HandyStoreBlock(0x57440200, 5, "WDC."));
                Assert.True(model.Unlock("secret"));
            }
        }

        private static byte[] HandyStoreBlock(uint signature, int iterations, string salt)
        {
            // The layout is the signature at 0 in machine byte order, bytes 4 to 7 left zero, and
            // the iteration count at 8. The salt is UTF-16 from byte 12, so four characters fill
            // bytes 12 to 19, and the checksum sits in the last byte.
            var block = new byte[512];
            BitConverter.GetBytes(signature).CopyTo(block, 0);
            BitConverter.GetBytes(iterations).CopyTo(block, 8);
            Encoding.Unicode.GetBytes(salt).CopyTo(block, 12);
            // Makes all 512 bytes sum to zero modulo 256. For example, a sum of 300 gives 256 −
            // 300 = −44, stored as 212, and 300 + 212 = 512.
            block[511] = (byte)(256 - block.Take(511).Sum(x => x));
            return block;
        }
    }
}
