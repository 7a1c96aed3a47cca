namespace ObsaVio.DevicePlugin
{
    // The RAID codes are read straight out of the enclosure's answers, one byte each.

    /// <summary>
    /// A span over both disks is what the shell calls JBOD, so the two names share one code.
    /// </summary>
    public enum ArrayModeCodes : byte
    {
        NoArray = 0,
        arrayModeStripe = 1,
        arrayModeMirror = 2,
        arrayModeSpan = 3,
        JBOD = arrayModeSpan,
        UnknownArrayMode = 0xFF
    }

    public enum ArrayStatusCodes : byte
    {
        Normal = 0,
        NoArray = 1,
        AutoRebuild = 2,
        UnknownArrayStatus = 0xFF
    }

    public enum MetaDataStatusCodes : byte
    {
        Normal = 0,
        DegradedArray = 1
    }

    public enum SlotStatusCodes : byte
    {
        Normal = 0,
        NotSync = 1,
        Absent = 2
    }
}
