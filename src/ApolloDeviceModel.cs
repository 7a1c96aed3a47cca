using System;
using System.IO;
using System.Linq;
using AlraRia;
using ObsaVio.DevicePlugin;

namespace ObsaVio.DeviceDiscovery
{
    /// <summary>
    /// The model of one drive. Each member does its work on the drive through ApolloDriveExtension
    /// or the drive's own interface; InterlakenDeviceModel overrides them for the units of an
    /// enclosure. Building a model does no drive I/O, since discovery builds throw-away models on
    /// every pass.
    /// </summary>
    public class ApolloDeviceModel : IApolloDeviceModel
    {
        /// <summary>
        /// The erase-mode word that the erase tool takes at the head of each argument group.
        /// </summary>
        protected const string EraseType = "Quick";

        protected IApolloDrive2 _device;
        protected object _syncRoot = new object();

        public ApolloDeviceModel(IApolloDrive device)
        {
            _device = device as IApolloDrive2;
        }

        public IApolloDrive2 Device
        {
            get
            {
                return _device;
            }
        }

        /// <summary>
        /// Stores the drive, and reports a change when its drive letters differ from the ones
        /// held before.
        /// </summary>
        public virtual bool SetDevice(IApolloDrive2 value)
        {
            lock (_syncRoot)
            {
                bool result = !ApolloDriveLetterComparer.DriveLetterComparer.Equals(_device, value);
                _device = value;
                return result;
            }
        }

        /// <summary>
        /// A single drive has no other units, so there is nothing to forget.
        /// </summary>
        public virtual void RemoveLogicalUnit(IApolloDrive unit)
        {
        }

        /// <summary>
        /// Turns drive letters into volume names, for example "EF" gives "E:" and "F:".
        /// </summary>
        protected static string[] GetVolumes(char[] driveLetters)
        {
            return driveLetters.Where(char.IsLetter).Select(x => x + ":").ToArray();
        }

        public virtual string DriveEraseArguments(string[] formats, string[] labels)
        {
            return string.Format("{0} {1} {2} {3}", EraseType, formats.First(), Device.DeviceUniqueID, labels.First());
        }

        public int CompareTo(IDeviceModel other)
        {
            var model = other as ApolloDeviceModel;
            return ApolloDriveComparer.DriveComparer.Compare(Device, model == null ? null : model.Device);
        }

        #region IDeviceModel implementation

        public virtual int[] SelfTestStatus
        {
            get
            {
                return new int[] { ApolloDriveExtension.SelfTestStatus(Device) };
            }
        }

        public virtual UInt32 StandByTimer
        {
            get
            {
                return Device.StandByTimer;
            }
            set
            {
                Device.StandByTimer = value;
            }
        }

        public virtual int DiagnosticPercent
        {
            get
            {
                return ApolloDriveExtension.DiagnosticPercentComplete(Device);
            }
        }

        public virtual bool IsEncrypted
        {
            get
            {
                return Device.IsEncrypted;
            }
        }

        public virtual bool HasAnyNotConfigured
        {
            get
            {
                return !Device.IsEncryptionConfigured;
            }
        }

        public virtual bool IsTBTConnection
        {
            get
            {
                return Device.BusType == 11; // special value for a TBT attached device
            }
        }

        public virtual bool IsSecuritySet
        {
            get
            {
                return Device.IsSecuritySet;
            }
        }

        public virtual string PasswordGUID
        {
            get
            {
                return Device.PasswordGUID;
            }
            set
            {
                Device.PasswordGUID = value;
            }
        }

        public virtual string PasswordHint
        {
            get
            {
                return ApolloDriveExtension.GetPasswordHint(Device);
            }
            set
            {
                ApolloDriveExtension.SetPasswordHint(Device, value);
            }
        }

        public virtual bool ChangePassword(string currentPassword, string password)
        {
            return ApolloDriveExtension.ChangePassword(Device, currentPassword, password);
        }

        public virtual bool RemovePassword(string password)
        {
            return ApolloDriveExtension.RemovePassword(Device, password);
        }

        public virtual bool SetPassword(string password)
        {
            return ApolloDriveExtension.SetPassword(Device, password);
        }

        public virtual bool Unlock(string password)
        {
            return ApolloDriveExtension.Unlock(Device, password);
        }

        public virtual string[] Volumes
        {
            get
            {
                return GetVolumes(Device.DriveLetters.ToCharArray());
            }
        }

        public virtual bool IsLockedOut
        {
            get
            {
                return Device.IsLockedOut;
            }
        }

        /// <summary>
        /// The lock state comes from the drive, so writes are ignored.
        /// </summary>
        public virtual bool IsLocked
        {
            get
            {
                return Device.IsLocked;
            }
            set { }
        }

        /// <summary>
        /// A mismatch needs two units to compare, so a single drive never has one.
        /// </summary>
        public virtual bool IsSecurityMismatched
        {
            get
            {
                return false;
            }
        }

        public virtual bool HasAnyDummyDiskLUN
        {
            get
            {
                return ApolloDriveExtension.LockStatus(Device) == -1;
            }
        }

        /// <summary>
        /// Only an enclosure's volume sets can be JBOD.
        /// </summary>
        public virtual bool HasAnyJBODDiskLUN
        {
            get
            {
                return false;
            }
        }

        public virtual void UpdateModel()
        {
        }

        #endregion IDeviceModel implementation

        #region IModel implementation

        /// <summary>
        /// A single drive has no operation that waits for re-enumeration.
        /// </summary>
        public virtual void CompletePendingOperation(IAppDataModel model)
        {
        }

        public virtual UInt64 Capacity
        {
            get
            {
                return Device.Capacity;
            }
        }

        public virtual bool WaitingForReEnumeration
        {
            get
            {
                return false;
            }
        }

        public virtual bool PendingOperation
        {
            get
            {
                return false;
            }
        }

        #endregion IModel implementation

        #region IApolloDeviceModel implementation

        public string ProductID
        {
            get
            {
                return Device.ProductID;
            }
        }

        public string DeviceUniqueID
        {
            get
            {
                return Device.DeviceUniqueID;
            }
        }

        public bool IsNonEncryptingSecurity
        {
            get
            {
                return ApolloDriveExtension.IsNonEncryptingSecurity(Device);
            }
        }

        public bool IsTCGDrive
        {
            get
            {
                return ApolloDriveExtension.IsTCGDrive(Device);
            }
        }

        public bool IsCDROMSupported
        {
            get
            {
                return ApolloDriveExtension.IsCDROMSupported(Device);
            }
        }

        public bool DisableCDROM
        {
            get
            {
                return ApolloDriveExtension.IsCDROMDisabled(Device);
            }
            set
            {
                ApolloDriveExtension.SetDisableCDROM(Device, value);
            }
        }

        public bool IsErasing { get; set; }

        public bool IsRAIDConfiguring { get; set; }

        public bool IsDiagnosticsInProcess
        {
            get
            {
                return ApolloDriveExtension.DiagnosticsInProcess(Device) != SelfTestCodes.None;
            }
        }

        public bool QuickSMARTStatus()
        {
            return ApolloDriveExtension.QuickSMARTStatus(Device);
        }

        public bool QuickDriveTest()
        {
            return ApolloDriveExtension.QuickDriveTest(Device);
        }

        public bool ExtendedDriveTest()
        {
            return ApolloDriveExtension.ExtendedDriveTest(Device);
        }

        public bool AbortDriveTest()
        {
            return ApolloDriveExtension.AbortDriveTest(Device);
        }

        public bool WriteVirtualCDImage(string imagePath)
        {
            try
            {
                Device.WriteVirtualCDImage(0, 0, imagePath);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Removes the drive's saved credential; a null unit means this model's drive.
        /// </summary>
        public void RemoveEncryptedPassword(IApolloDrive unit, string key)
        {
            ApolloDriveExtension.RegistryRemoveEncryptedPassword(unit ?? Device, key);
        }

        /// <summary>
        /// Keeps a copy of the virtual CD where DriveEraseHelper restores it, resets the
        /// encryption key and runs the erase tool. The helper reports the result to the shell.
        /// </summary>
        public void EraseDrive(IAppDataModel model, string[] formats, string[] labels)
        {
            IsErasing = true;
            try
            {
                if ((ProductID == "25F3" || ProductID == "264F") && ApolloDriveExtension.IsCDROMValid(Device, 0xFF))
                {
                    ApolloDriveExtension.ReadVirtualCDImage(Device, 0xFF, Path.Combine(Path.GetTempPath(), DeviceUniqueID + ".bin"));
                }
                Device.ResetEncryptionKey(null, 0, 0xFF, 0);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            new DriveEraseHelper(model, this).EraseDrive(DriveEraseArguments(formats, labels));
        }

        #endregion IApolloDeviceModel implementation
    }
}
