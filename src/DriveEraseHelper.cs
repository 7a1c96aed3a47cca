/*
 * Runs a drive-erase tool as a separate process on a BackgroundWorker and turns its result into UI
 * feedback. EraseDrive disables the UI and starts the worker. OnDriveErase runs the process on the
 * worker thread and stores its exit code, a timeout code or the exception as the result.
 * OnDriveEraseCompleted then restores the virtual CD image for two product IDs, resets the model's
 * erase flags, re-enables the UI and shows a dialog chosen by that result. Every UI step is
 * skipped when no IAppDataModel was given, but the image restore and the credential removal still
 * run.
 */
using System;
using System.ComponentModel;
using ObsaVio.DeviceViewModel;
using ObsaVio.DevicePlugin;

using System.Diagnostics;
using System.IO;
using System.Reflection;
using WDLocale;
using System.Threading;
namespace ObsaVio.DeviceDiscovery
{
    class DriveEraseHelper
    {
        readonly IApolloDeviceModel DeviceModel;
        readonly IAppDataModel AppDataModel;
        /// <summary>
        /// When true, a successful erase is reported as a RAID configuration naming the array mode,
        /// which requires DeviceModel to also be an IInterlakenDeviceModel.
        /// </summary>
        readonly bool PendingRAIDConfig;
        private const string EraseDriveApp = "WD Quick Formatter.exe";
        /// <summary>
        /// Only stores its arguments, and nothing runs until EraseDrive. The model may be null to
        /// use the helper without a UI.
        /// </summary>
        public DriveEraseHelper(IAppDataModel model, IApolloDeviceModel devicemodel, bool pendingRAIDConfig = false)
        {
            AppDataModel = model;
            DeviceModel = devicemodel;
            PendingRAIDConfig = pendingRAIDConfig;
        }

        /// <summary>
        /// When we perform the drive erase, we launch the WD Quick Formatter.exe and wait for it to complete.
        /// This calls the exe with the passed arguments through a background worker.
        /// When complete we handle the events in OnDriveEraseCompleted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnDriveErase(object sender, DoWorkEventArgs e)
        {
          
              // Launch the drive erase tool and wait 3 minutes for completion.
            int timeout = 180000;
            // A locked-out drive that uses non-encrypting security gets no time limit, because
            // WaitForExit treats -1 as an infinite wait.
            if (DeviceModel.IsLockedOut && DeviceModel.IsNonEncryptingSecurity)
            {
                timeout = -1;
            }
          
            Process erase = null;
            try
            {
                erase = new Process();
                // The file name below is relative, and the working directory is set to the
                // application's base directory.
                erase.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                erase.StartInfo.FileName = EraseDriveApp;
                // This is the string that EraseDrive passed to RunWorkerAsync; it reaches the tool
                // unchanged.
                erase.StartInfo.Arguments = (string)e.Argument;
                erase.StartInfo.CreateNoWindow = true;
                erase.Start();
                // On timeout the process is killed and 31 is reported, which the completion
                // handler shows as a generic erase error.
                if (erase.WaitForExit(timeout) == false)
                {
                    erase.Kill();
                    e.Result = 31;
                }
                else
                {
                    e.Result = erase.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // A failure to start the tool, or any other error, becomes the result itself, and
                // the completion handler shows the exception's message.
                e.Result = ex;
            }
            finally
            {
                if (erase != null)
                {
                    erase.Dispose();
                }
            }
        
        }
        /// <summary>
        /// When erase drive is completed, the virtual CD image is restored on the products
        /// that need it, the UI is enabled again and the models are updated.
        /// The result of the erase tool is then shown to the user.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnDriveEraseCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This is the dialog title for every outcome, except that the RAID path replaces it
            // with the configured mode.
            string title = LocaleMgr.Instance.LookupString("ERASE_DRIVE_btn");
            
            try
            {
                // Only these two products get their virtual CD image written back after the erase.
                if (this.DeviceModel.ProductID.CompareTo("25F3") == 0 || this.DeviceModel.ProductID.CompareTo("264F") == 0)
                {

                    // A per-drive backup in the temp folder, named by DeviceUniqueID, is
                    // preferred; if it is absent, the image shipped beside the assembly is written
                    // instead.
                    string pathToFile = Path.Combine(Path.GetTempPath(), this.DeviceModel.DeviceUniqueID + ".bin");
                    if (!File.Exists(pathToFile))
                    {
                        pathToFile = (Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "WDUnlocker.bin"));
                    }

                    bool written = false;
                    // Makes up to ten write attempts, one second apart. The sleep blocks whichever
                    // thread runs this completion handler.
                    for (int i = 0; i < 10; i++)
                    {
                        if (this.DeviceModel.WriteVirtualCDImage(pathToFile))
                        {
                            written = true;
                            break;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                    }

                    // Only the temporary backup is deleted, and only once it is written back, so a
                    // failed restore keeps it. The bundled image is never removed.
                    if (written && pathToFile != (Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "WDUnlocker.bin")))
                    {
                        File.Delete(pathToFile);
                    }
                }

            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            // Runs after the restore even when the restore threw, and before any dialog, so the
            // model is marked idle and the UI is usable while the result is shown.
            if (this.AppDataModel != null)
            {
                this.DeviceModel.IsErasing = false;
                this.DeviceModel.IsRAIDConfiguring = false;
                this.AppDataModel.EnableUI();
                this.AppDataModel.UpdateModels();
            }
            // An int is either the tool's exit code or the timeout code 31; an Exception comes
            // from OnDriveErase's catch.
            if (e.Result is int)
            {
                switch ((int)e.Result)
                {
                    // These exit codes end without any dialog.
                    case 1:
                    case 2:
                    case 101:
                    case 102:
                        break;
                    case 0:
                        {
                            // The saved credential for this drive is removed through the model on
                            // every successful erase, with or without a UI.
                            DeviceModel.RemoveEncryptedPassword(null, "Software\\ObsaVio\\WD Security\\Credentials\\");
                            if (this.AppDataModel == null)
                            {
                                break;
                            }
                            // A plain erase disables the virtual CD-ROM, when the drive supports
                            // one, before reporting success.
                            if (!this.PendingRAIDConfig)
                            {
                                if (DeviceModel.IsCDROMSupported)
                                {
                                    DeviceModel.DisableCDROM = true;
                                }
                                this.AppDataModel.ShowDialog(new InformationViewModel(title, LocaleMgr.Instance.LookupString("DRIVE_IS_ERASED_prg")));
                                break;
                            }

                            // The cast requires the model to implement IInterlakenDeviceModel. An
                            // array mode not listed here keeps the erase title.
                            switch (((IInterlakenDeviceModel)DeviceModel).ArrayMode)
                            {
                                case ArrayModeCodes.arrayModeStripe:
                                    title = String.Format(LocaleMgr.Instance.LookupString("CONFIGURED_TO_lbl"), LocaleMgr.Instance.LookupString("RAID0_lbl"));
                                    break;
                                case ArrayModeCodes.arrayModeMirror:
                                    title = String.Format(LocaleMgr.Instance.LookupString("CONFIGURED_TO_lbl"), LocaleMgr.Instance.LookupString("RAID1_lbl"));
                                    break;
                                case ArrayModeCodes.arrayModeSpan:
                                    title = String.Format(LocaleMgr.Instance.LookupString("CONFIGURED_TO_lbl"), LocaleMgr.Instance.LookupString("JBOD_lbl"));
                                    break;
                                default:
                                    break;
                            }
                            this.AppDataModel.ShowDialog(new InformationViewModel(title, LocaleMgr.Instance.LookupString("RAID_IS_CONFIGURED_prg")));
                         }
                        break;
                    // Codes come in pairs, n and n + 100, that map to the same message; 6/106 and
                    // 30/130 both report the drive as in use.
                    case 3:
                    case 4:
                    case 103:
                    case 104:
                        {
                            if (this.AppDataModel == null)
                            {
                                break;
                            }
                            this.AppDataModel.ShowDialog(new ErrorViewModel(title, LocaleMgr.Instance.LookupString("FORMATTER_LABEL_FORMATFAILED_FORMAT")));
                            break;
                        }
                    case 5:
                    case 105:
                        {
                            if (this.AppDataModel == null)
                            {
                                break;
                            }
                            this.AppDataModel.ShowDialog(new ErrorViewModel(title, LocaleMgr.Instance.LookupString("GENERIC_ERROR_ERASEDRIVE")));
                            break;
                        }
                    case 6:
                    case 106:
                        {
                            if (this.AppDataModel == null)
                            {
                                break;
                            }
                            this.AppDataModel.ShowDialog(new ErrorViewModel(title, LocaleMgr.Instance.LookupString("GENERIC_ERROR_DRIVEINUSE")));
                            break;
                        }
                    case 7:
                    case 107:
                        {
                            if (this.AppDataModel == null)
                            {
                                break;
                            }
                            this.AppDataModel.ShowDialog(new ErrorViewModel(title, LocaleMgr.Instance.LookupString("FORMATTER_LABEL_FORMATFAILED_FIRMWARE")));
                            break;
                        }
                    case 8:
                    case 108:
                        {
                            if (this.AppDataModel == null)
                            {
                                break;
                            }
                            this.AppDataModel.ShowDialog(new ErrorViewModel(title, LocaleMgr.Instance.LookupString("FORMATTER_LABEL_FORMATFAILED_CHANGE")));
                            break;
                        }
                    case 30:
                    case 130:
                        {
                            if (this.AppDataModel == null)
                            {
                                break;
                            }
                            this.AppDataModel.ShowDialog(new ErrorViewModel(title, LocaleMgr.Instance.LookupString("GENERIC_ERROR_DRIVEINUSE")));
                            break;
                        }
                    // 31 is the timeout code set in OnDriveErase; it shares the generic erase
                    // message with unlisted codes.
                    case 31:
                        {
                            if (this.AppDataModel == null)
                            {
                                break;
                            }
                            this.AppDataModel.ShowDialog(new ErrorViewModel(title, LocaleMgr.Instance.LookupString("GENERIC_ERROR_ERASEDRIVE")));
                            break;
                        }
                    default:
                        {
                            if (this.AppDataModel == null)
                            {
                                break;
                            }
                            this.AppDataModel.ShowDialog(new ErrorViewModel(title, LocaleMgr.Instance.LookupString("GENERIC_ERROR_ERASEDRIVE")));
                            break;
                        }
                 
              }
            }
            else if (e.Result is Exception && this.AppDataModel != null)
            {
                // An exception result is shown by its message; a null result or one of any other
                // type shows nothing.
                this.AppDataModel.ShowDialog(new ErrorViewModel(title, ((Exception)e.Result).Message));
            }

        }

        /// <summary>
        /// This initiates the background worker.
        /// Disables UI first
        /// </summary>
        /// <param name="arguments">arguments passed to drive erase application</param>
        public void EraseDrive(string arguments)
        {
            // The UI is disabled before the worker starts, and OnDriveEraseCompleted re-enables it
            // whatever the outcome.
            if (this.AppDataModel != null)
            {
                this.AppDataModel.DisableUI();
            }
            // A new worker is created for each call with cancellation off, so a started erase runs
            // until the tool exits or the timeout kills it.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = false;
            worker.DoWork += new DoWorkEventHandler(OnDriveErase);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnDriveEraseCompleted);
            // The arguments reach OnDriveErase as e.Argument. BackgroundWorker raises
            // RunWorkerCompleted through the SynchronizationContext captured here, when there is
            // one.
            worker.RunWorkerAsync(arguments);
        }

    }


}
