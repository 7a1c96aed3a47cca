// Stand-in for the AlraRia drive-manager COM server, which is not on this machine. It reports
// the drives listed in the text file that the environment variable ALRARIA_DRIVES names, one
// drive a line: "ProductID SerialNumber DeviceUniqueID BusType DriveLetters". Lines that share
// ProductID and SerialNumber are the units of one RAID enclosure. Editing the file raises
// DASDeviceChanged, as plugging or unplugging a drive does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace AlraRia
{
    public class DriveManager : IDriveManager
    {
        private const int PollInterval = 200;
        private readonly string drivesFile;
        private readonly Timer poll;
        private string[] lines;

        public event _IDriveManagerEvents_DASDeviceChangedEventHandler DASDeviceChanged;

        public DriveManager()
        {
            drivesFile = Environment.GetEnvironmentVariable("ALRARIA_DRIVES");
            lines = ReadLines(new string[0]);
            Enclosure.Changed += RaiseDeviceChanged;
            poll = new Timer(x => Poll(), null, PollInterval, PollInterval);
        }

        public ApolloDrives Drives
        {
            get
            {
                lock (Enclosure.State)
                {
                    var units = lines.Select(ApolloDrive.Plug).Where(x => x != null).ToList();
                    return new ApolloDrives(units.GroupBy(x => x.Box).SelectMany(x => x.Key.Visible(x.ToList())).ToList());
                }
            }
        }

        public uint EjectDrive(string bstrDriveID)
        {
            throw new NotSupportedException();
        }

        private string[] ReadLines(string[] fallback)
        {
            try
            {
                if (string.IsNullOrEmpty(drivesFile) || !File.Exists(drivesFile))
                {
                    return new string[0];
                }
                return File.ReadAllLines(drivesFile).Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")).ToArray();
            }
            catch (IOException)
            {
                return fallback;
            }
        }

        /// <summary>
        /// A drive whose line is gone has been unplugged: it loses power, and comes back locked
        /// when it has a password.
        /// </summary>
        private void Poll()
        {
            lock (poll)
            {
                var now = ReadLines(lines);
                if (now.SequenceEqual(lines))
                {
                    return;
                }
                var ids = new HashSet<string>(now.Select(UnitID));
                foreach (var gone in lines.Select(UnitID).Where(x => !ids.Contains(x)))
                {
                    ApolloDrive.PowerOff(gone);
                }
                lines = now;
            }
            RaiseDeviceChanged();
        }

        private static string UnitID(string line)
        {
            var fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return fields.Length > 2 ? fields[2] : line;
        }

        private void RaiseDeviceChanged()
        {
            var handler = DASDeviceChanged;
            if (handler != null)
            {
                handler();
            }
        }
    }

    /// <summary>
    /// The drives that the manager reports on one query.
    /// </summary>
    public class ApolloDrives : IApolloDrives
    {
        private readonly List<IApolloDrive> drives;

        internal ApolloDrives(List<IApolloDrive> drives)
        {
            this.drives = drives;
        }

        public IEnumerator<IApolloDrive> GetEnumerator()
        {
            return drives.GetEnumerator();
        }

        IEnumerator IApolloDrives.GetEnumerator()
        {
            return drives.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return drives.GetEnumerator();
        }
    }
}
