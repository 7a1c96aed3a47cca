/*
 * Keeps a sorted list of device view models in step with the storage drives reported by
 * DeviceManager, passing additions, removals and updates to the subclass hooks. A timer callback
 * runs OnDASDeviceChanged, which snapshots the current drives and compares them with WorkingSet by
 * LUN. It then drops departed units, adds new ones and re-applies every current drive to its
 * model. WorkingSet is also the lock, so only one pass runs at a time. Both lists are kept sorted
 * so BinarySearch can locate entries. Disposing the object disposes the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using WDLocale;
using ObsaVio.DevicePlugin;
using ObsaVio.DeviceViewModel;
using AlraRia;


namespace ObsaVio.DeviceDiscovery
{
    public abstract partial class DevicesModel : IAppDataModel, IDisposable
    {
        /// <summary>
        /// Timer object for checking device change after the initial device change event
        /// </summary>
        protected System.Threading.Timer Timer;

        /// <summary>
        /// The object that manages the connected device list
        /// </summary>
        DriveManager DeviceManager;
        /// <summary>
        /// The list of connected devices that are in the process of being propagated to the viewmodel
        /// </summary>
        private readonly List<IApolloDrive> WorkingSet;
        /// <summary>
        /// The list of device models that have populated the viewmodel
        /// </summary>
        private readonly List<IDeviceModel> DeviceModels;

		/// <summary>
		/// Checks the vendor and product ids against the known product ids for Neon Interlaken boards
		/// </summary>
		/// <param name="vendorID">The vendor id string in hex form</param>
		/// <param name="productID">The product id string in hex form</param>
		protected abstract Nullable<bool> IsInterlakenDevice(string vendorID, string productID);
		/// <summary>
		/// Hooks called from OnDASDeviceChanged: RemoveDevice for each departed drive's model,
		/// AddDevice for each newly seen drive's model, and RefreshDeviceViews once after any model
		/// reports a change.
		/// </summary>
		protected abstract void RemoveDevice(IDeviceModel model);
		protected abstract bool AddDevice(IDeviceModel model, bool refresh);
		protected abstract void RefreshDeviceViews();


		/// <summary>
		/// Called by OnDASDeviceChanged right after RefreshDeviceViews, and only when at least one
		/// model changed during the pass.
		/// </summary>
		public abstract void UpdateModels();
		public abstract Nullable<bool> ShowDialog(object context);
		public abstract void EnableUI();
		public abstract void DisableUI();
		public abstract string ApplicationTitle { get; }

		#region Construction

		public DevicesModel()
		{
			// Kept sorted by ApolloDriveLunComparer, because every lookup uses BinarySearch and
			// every insert goes at the complement of a failed search. It is also the monitor that
			// serialises passes.
			WorkingSet = new List<IApolloDrive>();
			// Kept sorted by the models' default comparer, for the same BinarySearch-and-insert
			// reason as WorkingSet.
			DeviceModels = new List<IDeviceModel>();
			// This constructor overload sets no due time, so the callback does not run until
			// Change is called on the timer.
			Timer = new System.Threading.Timer((x) => 
			{
				// An exception escaping a thread-pool timer callback would end the process, so it
				// is written to stderr instead.
				try
				{
					OnDASDeviceChanged();
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(ex.Message);
				}
			});
		}

        /// <summary>
        /// Set once so repeated Dispose calls, or the finalizer after an explicit Dispose, do
        /// nothing.
        /// </summary>
        private bool IsDisposed
        {
            get;
            set;
        }

        ~DevicesModel()
        {
            // The finalizer passes false, so it skips the timer, which may already have been
            // finalized.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (!IsDisposed)
            {
                if (isDisposing)
                {
                    if (Timer != null)
                    {
                        // The empty using block only serves to call Dispose on the timer. The
                        // field is then cleared so later code sees no timer.
                        using (Timer)
                        {
                        }
                        Timer = null;
                    }
                }

                IsDisposed = true;
            }
        }

		#endregion Construction

		protected void MonitorDeviceChanges()
		{
			// Queued so the caller returns at once and the first device scan runs on a pool
			// thread.
			ThreadPool.QueueUserWorkItem(InitialDASCallback);
		}

        /// <summary>
        /// Bus types whose drives get device models; any other bus type is skipped in both the
        /// removal and addition loops. A new array is built on every access.
        /// </summary>
        private enumBusType[] VID1058
        {
            get
            {
                return new enumBusType[] 
                { 
                     enumBusType.eUSBDrv
                    ,enumBusType.eFireWireDrv
                    ,enumBusType.eElementsUSBDrv
					,enumBusType.eThunderboltDrv
					,enumBusType.eOtherWDUSBDrv
                };
            }
        }

		// This function processes message that the storage stack gave
		// us that a new storage device has come online
		[HandleProcessCorruptedStateExceptions]
		private void OnDASDeviceChanged()
		{

			// TryEnter does not wait: if another pass holds WorkingSet, this call returns at once
			// and does nothing.
			if (Monitor.TryEnter(WorkingSet))
			{
				// Set by any SetDevice call that reports a change. Once true it stays true for the
				// rest of the pass.
				bool updated = false;

				try
				{
                    var luns = new List<IApolloDrive>();
                    List<IApolloDrive> removeDrives, checkDrives;

                    var drives = DeviceManager.Drives;

                    if (drives != null)
                    {
                        // If enumeration throws NullReferenceException part way, luns keeps the
                        // drives read so far and the pass goes on with that partial list.
                        try
                        {
                            foreach (var drive in drives)
                            {
                                luns.Add(drive);
                            }
                        }
                        catch (NullReferenceException )
                        {
                        }
                    }

                    // Units tracked from the last pass that are no longer reported, matched by LUN
                    // rather than by reference.
                    removeDrives = new List<IApolloDrive>(WorkingSet.Except(luns, ApolloDriveLunComparer.LunComparer));

                    foreach (var entry in removeDrives)
                    {
                        var busType = ((enumBusType)entry.BusType);

                        //if we don't have an Apollo drive we just go on to the next one
                        if (!VID1058.Any(x => x.Equals(busType)))
                        {
                            continue;
                        }

                        var isInterlaken = IsInterlakenDevice("1058", entry.ProductID);

						// Builds a model only to locate the existing one through its comparer and
						// to pass to RemoveDevice.
						var model = DeviceModelFactory.CreateDeviceModel(entry, isInterlaken, false);
                        var index = WorkingSet.BinarySearch(entry, ApolloDriveLunComparer.LunComparer);

                        if (index >= 0)
                        {
                            //remove from the working set
                            WorkingSet.RemoveAt(index);

                            if (model != null)
                            {
                                index = DeviceModels.BinarySearch(model);

                                if (index >= 0)
                                {
                                    //remove or update the viewmodel if the device is an apollo device
                                    var device = DeviceModels[index] as ApolloDeviceModel;
                                    if (device != null)
                                    {
                                        //remove from our grand total list here
                                        device.RemoveLogicalUnit(entry);

                                        // A device still waiting for re-enumeration keeps its
                                        // entry in DeviceModels even after this logical unit is
                                        // removed.
                                        if (!device.WaitingForReEnumeration)
                                        {
                                            index = DeviceModels.BinarySearch(device);
                                            if (index >= 0)
                                            {
                                                DeviceModels.RemoveAt(index);
                                            }
                                        }
                                    }
                                }
                            }
                        }

						if (model != null)
						{
							// Called with the freshly built model whether or not a matching model
							// was found in DeviceModels.
							RemoveDevice(model);
						}
                    }

                    checkDrives = new List<IApolloDrive>(luns.Except(WorkingSet, ApolloDriveLunComparer.LunComparer));

                    foreach (var entry in checkDrives)
                    {
                        // BinarySearch returns the complement of the insert point when not found;
                        // e.g. -3 means insert at index 2 (~-3 == 2), which keeps the list sorted.
                        var index = WorkingSet.BinarySearch(entry, ApolloDriveLunComparer.LunComparer);

                        if (index < 0)
                        {
                            // The drive is recorded before the bus-type check.
                            WorkingSet.Insert(~index, entry);
                        }

                        var busType = ((enumBusType)entry.BusType);

                        //if we don't have an Apollo drive we just go on to the next one
                        if (!VID1058.Any(x => x.Equals(busType)))
                        {
                            continue;
                        }

                        var isInterlaken = IsInterlakenDevice("1058", entry.ProductID);

						var model = DeviceModelFactory.CreateDeviceModel(entry, isInterlaken, true);

                        if (model != null)
                        {

                            index = DeviceModels.BinarySearch(model);

                            if (index < 0)
                            {
                                DeviceModels.Insert(~index, model);
                            }
                            else
                            {
								// An existing model is reused, so AddDevice receives the instance
								// already held in DeviceModels.
								model = DeviceModels[index];
                                var device = DeviceModels[index] as ApolloDeviceModel;
                                if (device != null)
                                {
                                    //update it, this method only updates the device if it needs it because
                                    //of differences in DeviceType.
                                    updated |= device.SetDevice(entry as IApolloDrive2);
                                }
                            }

                            // The flag passed here is the running total for the pass, so a change
                            // made by an earlier drive also makes this call see true.
                            AddDevice(model, updated);
                        }
                    }

                    // After the two loops above, every drive in luns is in WorkingSet. This loop
                    // re-applies each one to its existing model so changes to already-known drives
                    // are also picked up.
                    foreach (var entry in luns)
                    {
                        var index = WorkingSet.BinarySearch(entry, ApolloDriveLunComparer.LunComparer);

                        if (index >= 0)
                        {
							var model = DeviceModelFactory.CreateDeviceModel(entry, false, false);

                            if (model != null)
                            {
                                index = DeviceModels.BinarySearch(model);

                                if (index >= 0)
                                {
                                    var device = DeviceModels[index] as ApolloDeviceModel;
                                    if (device != null)
                                    {
                                        //update it
                                        updated |= device.SetDevice(entry as IApolloDrive2);
                                    }
                                }
                            }
                        }
                    }
                    // Views are refreshed once per pass rather than once per changed drive.
                    if (updated)
                    {
                        RefreshDeviceViews();
						UpdateModels();
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.ToString());
                }
                finally
                {
                    // Runs only when TryEnter succeeded, so the monitor is released exactly once
                    // per pass that took it.
                    Monitor.Exit(WorkingSet);
                }
            }
		}

		/// <summary>
		/// Enumerations of types of busses
		/// </summary>
		enum enumBusType
		{
			/// <summary>
			/// entry.BusType is cast directly to this enum, so these explicit values must match the
			/// numbers the drives report.
			/// </summary>
			eIDEDrv = 1,
			eUSBDrv = 2,
			eFireWireDrv = 3,
			eElementsUSBDrv = 4,
			eElementsFireWireDrv = 5,
			eOtherWDUSBDrv = 6,
			eOtherWDFireWireDrv = 7,
			eOtherUSBDrv = 8,
			eOtherFireWireDrv = 9,
			eOtherThunderboltDrv = 10,
			eThunderboltDrv = 11,
			eUnknownDrv = 12,
		}

    }
}
