/*
 * Checks that discovery gives one model per plain drive and one per two-unit enclosure, and that
 * it follows an unplug. It also checks that the three drive comparers order and equate drives by
 * their own keys, with null first.
 */
using System.Linq;
using AlraRia;
using ObsaVio.DevicePlugin;
using Xunit;

namespace ObsaVio.DeviceDiscovery.Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public void EachDriveAndEachEnclosureGetsOneModel()
        {
            // The enclosure's units sort first by DeviceUniqueID and last by product and serial.
            using (var shell = new TestShell(
                "2620 DISC-P1 Z-DISC-1 2 E,F",
                "25F3 DISC-P2 Z-DISC-2 4 I",
                "1234 DISC-P3 M-DISC-3 8 J",
                "2643 DISC-E1 A-DISC-E1 11 G",
                "2643 DISC-E1 A-DISC-E2 11 H"))
            {
                var enclosure = shell.Model<InterlakenDeviceModel>("A-DISC-E");
                TestShell.WaitFor(() => enclosure.Volumes.Length == 2);
                Assert.Equal(new[] { "G:", "H:" }, enclosure.Volumes);
                Assert.Equal(new[] { "E:", "F:" }, shell.Model<ApolloDeviceModel>("Z-DISC-1").Volumes);
                shell.Model<ApolloDeviceModel>("Z-DISC-2");
                // Five lines give three models: the enclosure's two lines give one, and M-DISC-3
                // gets none of its own.
                Assert.Equal(3, shell.Models.Count);

                shell.Plug(
                    "25F3 DISC-P2 Z-DISC-2 4 I",
                    "1234 DISC-P3 M-DISC-3 8 J",
                    "2643 DISC-E1 A-DISC-E1 11 G",
                    "2643 DISC-E1 A-DISC-E2 11 H");
                TestShell.WaitFor(() => shell.Removed.OfType<IApolloDeviceModel>().Any(x => x.DeviceUniqueID == "Z-DISC-1"));
                Assert.Equal(2, shell.Models.Count);
            }
        }

        [Fact]
        public void ComparersOrderByTheirKeysWithNullFirst()
        {
            var a = new ApolloDrive("2620", "B", "2", 2, "E");
            var b = new ApolloDrive("2620", "C", "1", 2, "D");

            // With a and b, DriveComparer puts a first because "B" < "C". The other two put b
            // first because "1" < "2" and "D" < "E".
            Assert.True(ApolloDriveComparer.DriveComparer.Compare(a, b) < 0);
            Assert.True(ApolloDriveLunComparer.LunComparer.Compare(a, b) > 0);
            Assert.True(ApolloDriveLetterComparer.DriveLetterComparer.Compare(a, b) > 0);
            // Apart from the common fourth argument, each Equals pair shares only that comparer's
            // key: the first two arguments, the third, or the fifth.
            Assert.True(ApolloDriveComparer.DriveComparer.Equals(a, new ApolloDrive("2620", "B", "3", 2, "F")));
            Assert.True(ApolloDriveLunComparer.LunComparer.Equals(b, new ApolloDrive("2621", "D", "1", 2, "F")));
            Assert.True(ApolloDriveLetterComparer.DriveLetterComparer.Equals(b, new ApolloDrive("2621", "D", "5", 2, "D")));

            Assert.True(ApolloDriveComparer.DriveComparer.Compare(null, a) < 0);
            Assert.True(ApolloDriveLunComparer.LunComparer.Compare(a, null) > 0);
            Assert.Equal(0, ApolloDriveLetterComparer.DriveLetterComparer.Compare(null, null));
            // Compare treats two nulls as equal, yet DriveComparer.Equals is expected to return
            // false for them.
            Assert.False(ApolloDriveComparer.DriveComparer.Equals(null, null));
        }
    }
}
