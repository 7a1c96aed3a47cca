/*
 * Extension methods on IApolloDrive2 turn the raw RAID status and slot-detail byte arrays into
 * typed structs. Each method pins the returned array and copies it into a struct with
 * Marshal.PtrToStructure. The nested struct declarations define the byte layout, read field by
 * field in declaration order. Every array field has a fixed SizeConst, so each struct has a fixed
 * size no matter what the count fields in the data say.
 */
using System;
using AlraRia;
using System.Runtime.InteropServices;
using ObsaVio.DevicePlugin;

namespace ObsaVio.DeviceDiscovery
{
    internal static class InterlakenDriveExtension
    {
        /// <summary>
        /// The array is pinned so the garbage collector cannot move it while PtrToStructure reads
        /// from its address. The finally block frees the handle even if the copy throws.
        /// </summary>
        internal static RAID_STATUS_AND_CONFIGURATION_PARAMETER_DATA InterlakenRAIDStatusParameterData(this IApolloDrive2 device)
        {
            byte[] data = device.GetInterlakenRAIDStatusParameterData();
            GCHandle pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                // PtrToStructure copies every field, including ByValArray contents, into new
                // managed arrays. The returned struct therefore does not depend on the pinned
                // buffer, and freeing it afterward is harmless.
                return (RAID_STATUS_AND_CONFIGURATION_PARAMETER_DATA)Marshal.PtrToStructure(pinnedData.AddrOfPinnedObject(), typeof(RAID_STATUS_AND_CONFIGURATION_PARAMETER_DATA));
            }
            finally
            {
                pinnedData.Free();
            }
        }

        /// <summary>
        /// Follows the same pin, copy and free sequence as InterlakenRAIDStatusParameterData,
        /// passing sourceID through to the COM call.
        /// </summary>
        internal static RAID_SLOT_DETAIL_PARAMETER_DATA InterlakenRAIDSlotDetailParameterData(this IApolloDrive2 device, Byte sourceID)
        {
            byte[] data = device.GetInterlakenRAIDSlotDetailParameterData(sourceID);
            GCHandle pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (RAID_SLOT_DETAIL_PARAMETER_DATA)Marshal.PtrToStructure(pinnedData.AddrOfPinnedObject(), typeof(RAID_SLOT_DETAIL_PARAMETER_DATA));
            }
            finally
            {
                pinnedData.Free();
            }
        }

        /// <summary>
        /// The underlying type is byte, so each value converts to a single byte with no loss.
        /// </summary>
        internal enum ArrayCommands : byte
        {
            Noop = 0x80,
            Create = 0x81,
            Rebuild = 0x82
        }

        /// <summary>
        /// The struct's size depends on the underlying type of SlotStatusCodes, followed by one
        /// byte for OriginalSlotOrder.
        /// </summary>
        internal struct SLOT_DESCRIPTOR
        {
            public SlotStatusCodes SlotStatus;
            public byte OriginalSlotOrder;
        }

        /// <summary>
        /// Every field is a byte or byte array, so there is no padding. The size is 4 header bytes
        /// + 40 + 20 + 8 + 2 + 2 + 4 trailing bytes = 80. Multi-byte values such as UsableCapacity
        /// stay raw byte arrays, so no byte-order conversion happens during marshaling.
        /// </summary>
        internal struct SLOT_DETAIL_DESCRIPTOR
        {
            public byte BusType;
            public byte Valid;
            public byte Reserved2;
            public byte DescriptorLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] ModelNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] SerialNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] UsableCapacity;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] BlockLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] MediumRotationRate;
            public byte Reserved3;
            public byte NominalFormFactor;
            public byte Reserved5;
            public byte Reserved6;
        }

        /// <summary>
        /// Marshaling always copies exactly 2 volume-set descriptors, even when
        /// NumberOfVolumeSetDescriptors holds a different count.
        /// </summary>
        internal struct RAID_STATUS_AND_CONFIGURATION_PARAMETER_DATA
        {
            public byte Signature;
            public byte Reserved1;
            public byte Reserved2;
            public MetaDataStatusCodes MetadataStatus;
            public byte Reserved3;
            public byte NumberOfSlots;
            public byte MaximumVolumesPerHDD;
            public byte NumberOfVolumeSetDescriptors;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public VOLUME_SET_DESCRIPTOR[] VolumeSetDescriptors;
        }

        /// <summary>
        /// The size is a 4-byte header plus 2 × 80-byte descriptors = 164 bytes.
        /// NumberOfDetailDescriptors does not change how many descriptors are copied.
        /// </summary>
        internal struct RAID_SLOT_DETAIL_PARAMETER_DATA
        {
            public byte Signature;
            public byte Reserved1;
            public byte Reserved2;
            public byte NumberOfDetailDescriptors;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public SLOT_DETAIL_DESCRIPTOR[] SlotDetailDescriptors;

        }

        /// <summary>
        /// Holds one status block alongside exactly 3 slot-detail blocks, a count that is fixed and
        /// independent of NumberOfSlots.
        /// </summary>
        internal struct RAID_STATUS_AND_SLOTS_INFOMATION
        {
            public RAID_STATUS_AND_CONFIGURATION_PARAMETER_DATA StatusParameterData;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public RAID_SLOT_DETAIL_PARAMETER_DATA[] SlotsDetailParameterData;
        }

        /// <summary>
        /// The byte-array fields fix StartLBA and NumberOfBlocks at 8 bytes each and VolumeSetUUID
        /// at 16. The leading enum fields set where those arrays begin.
        /// </summary>
        internal struct VOLUME_SET_DESCRIPTOR
        {
            public ArrayStatusCodes ArrayStatus;
            public ArrayModeCodes ArrayMode;
            public Byte StripeSize;
            public Byte RebuildPercentageComplete;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] StartLBA;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] NumberOfBlocks;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] VolumeSetUUID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public SLOT_DESCRIPTOR[] SlotDescriptors;
        }
    }
}
