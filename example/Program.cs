using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObsaVio.DeviceDiscovery;
using ObsaVio.DevicePlugin;
using ObsaVio.DeviceViewModel;

namespace Example
{
    /// <summary>
    /// Does the desktop shell's part: it derives DevicesModel, keeps the models it is given and
    /// prints what it is told.
    /// </summary>
    class ExampleShell : DevicesModel
    {
        private const string EnclosureProductID = "2643";
        /// <summary>
        /// Every read and write of this list takes a lock on the list itself, because AddDevice,
        /// RemoveDevice, RefreshDeviceViews and UpdateModels all touch it.
        /// </summary>
        private readonly List<IDeviceModel> models = new List<IDeviceModel>();

        public void Start()
        {
            MonitorDeviceChanges();
        }

        /// <summary>
        /// Only the product ID decides and the vendor ID is ignored, so the answer is never null:
        /// "2643" gives true and any other product gives false.
        /// </summary>
        protected override bool? IsInterlakenDevice(string vendorID, string productID)
        {
            return productID == EnclosureProductID;
        }

        protected override void RemoveDevice(IDeviceModel model)
        {
            lock (models)
            {
                // Removal matches by CompareTo, which compares the drives the models stand for, so
                // every held model of that drive goes even when the caller passes a different
                // instance.
                models.RemoveAll(x => x.CompareTo(model) == 0);
            }
            // Every model given to this shell must implement IApolloDeviceModel, or this cast
            // throws after the model has already left the list.
            var drive = (IApolloDeviceModel)model;
            Console.WriteLine("removed: {0} {1}", drive.ProductID, drive.DeviceUniqueID);
        }

        /// <summary>
        /// A model whose operation waits for its units to come back is completed here, once they
        /// have.
        /// </summary>
        protected override bool AddDevice(IDeviceModel model, bool refresh)
        {
            lock (models)
            {
                // Contains uses Equals rather than CompareTo, so where Equals is reference
                // equality a second model of an already held drive is added beside the first.
                if (!models.Contains(model))
                {
                    models.Add(model);
                }
            }
            Console.WriteLine("added:   {0}", Describe(model));
            // The model is stored and printed before its operation is completed, and one still
            // waiting for re-enumeration is not completed on this call.
            if (model.PendingOperation && !model.WaitingForReEnumeration)
            {
                model.CompletePendingOperation(this);
            }
            return true;
        }

        /// <summary>
        /// Redraws every model held: an enclosure's units are joined to it after its AddDevice.
        /// </summary>
        protected override void RefreshDeviceViews()
        {
            Console.WriteLine("refreshed");
            lock (models)
            {
                foreach (var model in models)
                {
                    Console.WriteLine("shown:   {0}", Describe(model));
                }
            }
        }

        public override void UpdateModels()
        {
            IDeviceModel[] current;
            lock (models)
            {
                // The list is copied under the lock and UpdateModel runs outside it, so slow
                // updates don't hold the lock that AddDevice and RemoveDevice take, and changes to
                // the list can't disturb the loop.
                current = models.ToArray();
            }
            foreach (var model in current)
            {
                model.UpdateModel();
            }
        }

        public override bool? ShowDialog(object context)
        {
            // Any context that is not an InformationViewModel is printed as an ErrorViewModel, and
            // the answer is always true.
            var information = context as InformationViewModel;
            var error = context as ErrorViewModel;
            Console.WriteLine(information != null ? "dialog:  {0}: {1}" : "error:   {0}: {1}",
                information != null ? information.Title : error.Title, information != null ? information.Message : error.Message);
            return true;
        }

        public override void EnableUI()
        {
            Console.WriteLine("UI enabled");
        }

        public override void DisableUI()
        {
            Console.WriteLine("UI disabled");
        }

        public override string ApplicationTitle
        {
            get
            {
                return "Drives example";
            }
        }

        private static string Describe(IDeviceModel model)
        {
            // The enum values print by name, for example "2643 A1 volumes E: F:, locked, RAID
            // arrayModeMirror Normal" for an enclosure with a password set and locked.
            var drive = (IApolloDeviceModel)model;
            var enclosure = model as IInterlakenDeviceModel;
            return string.Format("{0} {1} volumes {2}, {3}{4}", drive.ProductID, drive.DeviceUniqueID, string.Join(" ", model.Volumes),
                model.IsSecuritySet ? (model.IsLocked ? "locked" : "unlocked") : "no password",
                enclosure == null ? "" : string.Format(", RAID {0} {1}", enclosure.ArrayMode, enclosure.ArrayStatus));
        }
    }

    static class Program
    {
        /// <summary>
        /// Watches the drives file given as the argument (or the one ALRARIA_DRIVES names) until
        /// Enter or the end of input.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // The drives file path reaches the rest of the program through this process's
                // environment, made absolute against the current directory.
                Environment.SetEnvironmentVariable("ALRARIA_DRIVES", Path.GetFullPath(args[0]));
            }
            Console.WriteLine("watching {0}; Enter ends", Environment.GetEnvironmentVariable("ALRARIA_DRIVES"));
            using (var shell = new ExampleShell())
            {
                shell.Start();
                // ReadLine returns on Enter, or with null at the end of input, and the using block
                // then disposes the shell.
                Console.ReadLine();
            }
        }
    }
}
