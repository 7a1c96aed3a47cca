/*
 * Runs ApolloDeviceModel's erase against drives described to TestShell and checks what the erase
 * leaves behind: the completion dialog, cleared security and stored credential, the virtual CD and
 * temporary files. Each test waits for its model, may write a built virtual CD image through
 * WriteImage, starts EraseDrive and then blocks until the shell has recorded one dialog, because
 * the erase finishes asynchronously.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using ObsaVio.DeviceViewModel;
using Xunit;

namespace ObsaVio.DeviceDiscovery.Tests
{
    public class EraseTests
    {
        /// <summary>
        /// Registry key under the current user where a saved credential is a value named after the
        /// drive line's second field, here ERASE-S1; the first test plants one there.
        /// </summary>
        private const string CredentialsKey = "Software\\ObsaVio\\WD Security\\Credentials\\";
        /// <summary>
        /// Byte offset of the boot record in an image, 80 × 2048 = 163840; the first test reads
        /// block 80 back from the device and compares it with the image from this offset.
        /// </summary>
        private const int BootRecord = 80 * 2048;

        [Fact]
        public void ErasedDriveGetsItsVirtualCDBackAndLosesItsCredential()
        {
            using (var shell = new TestShell("25F3 ERASE-S1 ERASE-1 2 E"))
            using (var credentials = Registry.CurrentUser.CreateSubKey(CredentialsKey))
            {
                var model = shell.Model<ApolloDeviceModel>("ERASE-1");
                var image = WriteImage(model, BootImage());
                credentials.SetValue("ERASE-S1", "saved");
                model.SetPassword("secret");
                Assert.Equal("Quick NTFS ERASE-1 Data", model.DriveEraseArguments(new[] { "NTFS" }, new[] { "Data" }));

                model.EraseDrive(shell, new[] { "NTFS" }, new[] { "Data" });
                // EraseDrive returns while the work still runs; the dialog count is the signal
                // that it has ended.
                Assert.True(model.IsErasing);
                TestShell.WaitFor(() => shell.Dialogs.Count == 1);

                var dialog = Assert.IsType<InformationViewModel>(shell.Dialogs[0]);
                Assert.Equal("Erase Drive", dialog.Title);
                Assert.Equal("Your drive is erased.", dialog.Message);
                Assert.False(model.IsErasing);
                // The erase must re-enable the UI exactly once when it ends.
                Assert.Equal(1, shell.EnableCount);
                Assert.False(model.IsSecuritySet);
                Assert.True(model.DisableCDROM);
                Assert.Null(credentials.GetValue("ERASE-S1"));
                Assert.Equal(image.Skip(BootRecord).Take(512), model.Device.Read64KBytesVirtualCD(0, 0, 80).Take(512));
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ERASE-1.bin")));
            }
        }

        /// <summary>
        /// A virtual CD whose boot record fails a check is not kept: the bundled blank image
        /// replaces it.
        /// </summary>
        [Theory]
        [InlineData(0, 2)]
        [InlineData(25, (byte)'w')]
        [InlineData(376, 0)]
        [InlineData(379, 0)]
        [InlineData(380, 13)]
        [InlineData(384, 61)]
        public void InvalidBootRecordIsReplacedByTheBundledImage(int offset, byte value)
        {
            using (var shell = new TestShell("25F3 ERASE-S2 ERASE-2 2 E"))
            {
                var model = shell.Model<ApolloDeviceModel>("ERASE-2");
                var image = BootImage();
                // Each case overwrites one byte of the valid boot record with a value BootImage
                // does not put there, so only that byte differs; for example, offset 380 holds 6
                // and becomes 13.
                image[BootRecord + offset] = value;
                WriteImage(model, image);

                model.EraseDrive(shell, new[] { "NTFS" }, new[] { "Data" });
                TestShell.WaitFor(() => shell.Dialogs.Count == 1);
                Assert.Equal(0ul, model.Device.VCDCapacity);
            }
        }

        [Fact]
        public void UnknownFileSystemEndsInAFormatError()
        {
            using (var shell = new TestShell("2620 ERASE-S3 ERASE-3 2 E"))
            {
                var model = shell.Model<ApolloDeviceModel>("ERASE-3");
                // The file system name HFS+ cannot be formatted with, so the erase ends in an
                // error dialog and IsErasing must still be cleared.
                model.EraseDrive(shell, new[] { "HFS+" }, new[] { "Data" });
                TestShell.WaitFor(() => shell.Dialogs.Count == 1);

                var dialog = Assert.IsType<ErrorViewModel>(shell.Dialogs[0]);
                Assert.Equal("Erase Drive", dialog.Title);
                Assert.Equal("The drive could not be formatted with the chosen file system.", dialog.Message);
                Assert.False(model.IsErasing);
            }
        }

        private static byte[] BootImage()
        {
            var image = new byte[BootRecord + 2048];
            image[BootRecord] = 1;
            Encoding.ASCII.GetBytes("WD Unlocker").CopyTo(image, BootRecord + 25);
            BitConverter.GetBytes((ushort)0x1E5C).CopyTo(image, BootRecord + 376);
            BitConverter.GetBytes((ushort)2020).CopyTo(image, BootRecord + 378);
            new byte[] { 6, 15, 23, 59, 29 }.CopyTo(image, BootRecord + 380);
            return image;
        }

        /// <summary>
        /// Passes the image to the model through a temporary file, asserts that it was accepted,
        /// deletes the file and returns the same array so callers can compare device reads with it.
        /// </summary>
        private static byte[] WriteImage(ApolloDeviceModel model, byte[] image)
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            Assert.True(model.WriteVirtualCDImage(path));
            File.Delete(path);
            return image;
        }
    }
}
