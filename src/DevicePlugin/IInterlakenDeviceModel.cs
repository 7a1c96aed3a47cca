namespace ObsaVio.DevicePlugin
{
    /// <summary>
    /// A two-disk RAID enclosure: its array state and the operations on the array.
    /// </summary>
    public interface IInterlakenDeviceModel : IApolloDeviceModel
    {
        MetaDataStatusCodes MetaDataStatus { get; }
        ArrayStatusCodes ArrayStatus { get; }
        ArrayModeCodes ArrayMode { get; }
        SlotStatusCodes Slot1Status { get; }
        SlotStatusCodes Slot2Status { get; }
        bool HasPhysicalDriveInSlot1 { get; }
        bool HasPhysicalDriveInSlot2 { get; }
        byte RebuildPercentage { get; }
        bool CreateRAID(ArrayModeCodes arrayMode, byte noOpLUN, string[] formats, string[] labels);
        bool RebuildRAID();
        bool DuplicateCDROM(byte ucMasterSlot);
    }
}
