/*
 * Takes the application shell's place for the tests. It writes the given drive lines to a
 * temporary file named by ALRARIA_DRIVES, starts device monitoring, and keeps the models that
 * DevicesModel adds and removes in a list guarded by a lock. Tests poll that list and the recorded
 * dialogs through WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ObsaVio.DeviceDiscovery;
using ObsaVio.DevicePlugin;
using Xunit;

// The drives file is named by one environment variable, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObsaVio.DeviceDiscovery.Tests
{
    /// <summary>
    /// Does the shell's part for the tests: it is given the models, records what it is told and
    /// completes a pending operation once the model no longer waits for re-enumeration.
    /// </summary>
    class TestShell : DevicesModel
    {
        private readonly string drivesFile = Path.GetTempFileName();
        public readonly List<IDeviceModel> Models = new List<IDeviceModel>();
        public readonly List<IDeviceModel> Removed = new List<IDeviceModel>();
        public readonly List<object> Dialogs = new List<object>();
        public int EnableCount;

        public TestShell(params string[] drives)
        {
            // The file and the variable are set before MonitorDeviceChanges is called, so
            // monitoring starts with these drives.
            File.WriteAllLines(drivesFile, drives);
            Environment.SetEnvironmentVariable("ALRARIA_DRIVES", drivesFile);
            MonitorDeviceChanges();
        }

        /// <summary>
        /// Rewrites the drives file in one step, as plugging or unplugging a drive does.
        /// </summary>
        public void Plug(params string[] drives)
        {
            File.WriteAllLines(drivesFile + ".new", drives);
            File.Replace(drivesFile + ".new", drivesFile, null);
        }

        public T Model<T>(string deviceUniqueID) where T : class, IApolloDeviceModel
        {
            T model = null;
            WaitFor(() =>
            {
                lock (Models)
                {
                    // Matches by prefix, and only once the model has a volume, so "ERASE-1" would
                    // also match an ID that begins "ERASE-10". If nothing matches in time, the
                    // test fails.
                    model = Models.OfType<T>().FirstOrDefault(x => x.Volumes.Length > 0 && x.DeviceUniqueID.StartsWith(deviceUniqueID));
                }
                return model != null;
            });
            return model;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 50 ms for up to 20 seconds by default; the assert checks once more, so a
            // late success passes and a timeout fails.
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        protected override bool? IsInterlakenDevice(string vendorID, string productID)
        {
            // vendorID is ignored, and only these two product IDs answer true, so the 25F3 and
            // 2620 drives are not treated as Interlaken.
            return productID == "2643" || productID == "2680";
        }

        protected override void RemoveDevice(IDeviceModel model)
        {
            lock (Models)
            {
                // Removes by CompareTo rather than by reference, so another instance for the same
                // device is removed too.
                Models.RemoveAll(x => x.CompareTo(model) == 0);
                Removed.Add(model);
            }
        }

        protected override bool AddDevice(IDeviceModel model, bool refresh)
        {
            lock (Models)
            {
                if (!Models.Contains(model))
                {
                    Models.Add(model);
                }
            }
            // Completing here, outside the lock, is what ends a RAID change once the units are
            // back.
            if (model.PendingOperation && !model.WaitingForReEnumeration)
            {
                model.CompletePendingOperation(this);
            }
            return true;
        }

        protected override void RefreshDeviceViews()
        {
        }

        public override void UpdateModels()
        {
            IDeviceModel[] models;
            lock (Models)
            {
                // Takes a snapshot so that UpdateModel runs without the lock held and the loop is
                // unaffected by adds or removes.
                models = Models.ToArray();
            }
            foreach (var model in models)
            {
                model.UpdateModel();
            }
        }

        public override bool? ShowDialog(object context)
        {
            lock (Dialogs)
            {
                Dialogs.Add(context);
            }
            // Answers true for every dialog, as if the user accepted it.
            return true;
        }

        public override void EnableUI()
        {
            EnableCount++;
        }

        public override void DisableUI()
        {
        }

        public override string ApplicationTitle
        {
            get
            {
                return "tests";
            }
        }

        protected override void Dispose(bool isDisposing)
        {
            base.Dispose(isDisposing);
            File.Delete(drivesFile);
        }
    }
}
