/*
 * Declares the drive-level members a shell needs beyond IDeviceModel. ApolloDeviceModel implements
 * them for one drive, and IInterlakenDeviceModel extends them for an enclosure.
 */
using AlraRia;

namespace ObsaVio.DevicePlugin
{
    /// <summary>
    /// The operations of one drive: its security type, diagnostics, virtual CD and erase.
    /// </summary>
    public interface IApolloDeviceModel : IDeviceModel
    {
        string ProductID { get; }
        string DeviceUniqueID { get; }
        bool IsNonEncryptingSecurity { get; }
        bool IsTCGDrive { get; }
        bool IsCDROMSupported { get; }
        bool DisableCDROM { get; set; }
        bool IsErasing { get; set; }
        bool IsRAIDConfiguring { get; set; }
        bool IsDiagnosticsInProcess { get; }
        bool QuickSMARTStatus();
        bool QuickDriveTest();
        bool ExtendedDriveTest();
        bool AbortDriveTest();
        bool WriteVirtualCDImage(string imagePath);
        /// <summary>
        /// In ApolloDeviceModel a null unit stands for the model's own drive.
        /// </summary>
        void RemoveEncryptedPassword(IApolloDrive unit, string key);
        /// <summary>
        /// ApolloDeviceModel passes only the first format and the first label to the erase tool.
        /// </summary>
        void EraseDrive(IAppDataModel model, string[] formats, string[] labels);
    }
}
