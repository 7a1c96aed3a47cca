/*
 * Declares the COM interop surface for a drive-management component: a manager that hands out a
 * drive collection and ejects drives by ID, a per-drive interface, and an extended per-drive
 * interface. No member has a managed body: each is an InternalCall stub that the runtime forwards
 * to the COM object under its DispId. Byte arrays cross the boundary as SAFEARRAYs of VT_UI1 and
 * strings as BSTRs. Callers get a drive from the Drives collection, then cast it to IApolloDrive
 * or IApolloDrive2 to reach the members they need.
 */
namespace AlraRia
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// The handler takes no arguments, so it is told only that a change happened, not which drive
    /// changed or how.
    /// </summary>
    public delegate void _IDriveManagerEvents_DASDeviceChangedEventHandler();

    /// <summary>
    /// ComImport with Guid makes the runtime identify this interface by that IID when a COM object
    /// is cast to it, so the Guid must match the component exactly.
    /// </summary>
    [ComImport]
    [Guid("45B0F464-ACA3-4E07-8C5F-D42DB3913024")]
    public interface IApolloDrive
    {
        [DispId(0x3ed)]
        string DeviceUniqueID { [DispId(0x3ed), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x3ee)]
        string DriveLetters { [DispId(0x3ee), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// The runtime hands the capability bytes back unparsed as a byte array; no layout is
        /// applied to them here.
        /// </summary>
        [DispId(0x3f0)]
        byte[] EncryptionCapabilities { [DispId(0x3f0), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] get; }

        [DispId(0x3f7)]
        string ProductID { [DispId(0x3f7), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x3f9)]
        byte[] SelfTestResults { [DispId(0x3f9), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] get; }

        [DispId(0x3fa)]
        string SerialNumber { [DispId(0x3fa), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// IndexerName makes this indexer appear to COM as a property named SmartData, while C#
        /// code reads it as drive[id] with a short drive ID.
        /// </summary>
        [DispId(0x3fb), IndexerName("SmartData")]
        byte[] this[[In] short nDiagnosticDriveID] { [DispId(0x3fb), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] get; }

        [DispId(0x400)]
        short BusType { [DispId(0x400), MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// The password length travels as its own ushort argument and is not taken from the arrays,
        /// so it can differ from the arrays' actual lengths.
        /// </summary>
        [DispId(0x7d1), MethodImpl(MethodImplOptions.InternalCall)]
        void ChangePassword([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] byte[] psaOldPassword, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] byte[] psaNewPassword, [In] ushort wPasswordLength);
        /// <summary>
        /// Reads one numbered block as raw bytes; SetHandyStoreData writes a block by the same
        /// short block number.
        /// </summary>
        [DispId(0x7d3), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)]
        byte[] GetHandyStoreData([In] short nBlockNumber);
        /// <summary>
        /// The self-test code is passed as a uint, so any enum value sent here must be cast to it.
        /// </summary>
        [DispId(0x7d6), MethodImpl(MethodImplOptions.InternalCall)]
        void PerformDiagnostics([In] uint ulSelfTestCode);
        [DispId(0x7d7), MethodImpl(MethodImplOptions.InternalCall)]
        void RemovePassword([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] byte[] psaPassword, [In] ushort wPasswordLength);
        [DispId(0x7da), MethodImpl(MethodImplOptions.InternalCall)]
        void SetHandyStoreData([In] short nBlockNumber, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] byte[] psaData);
        [DispId(0x7dc), MethodImpl(MethodImplOptions.InternalCall)]
        void SetPassword([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] byte[] psaPassword, [In] ushort wPasswordLength);
        [DispId(0x7de), MethodImpl(MethodImplOptions.InternalCall)]
        void UnlockDrive([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] byte[] psaPassword, [In] ushort wPasswordLength);
        [DispId(0x7e1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)]
        byte[] GetDeviceConfigurationPage([In] short nPageCode);
        [DispId(0x7e3), MethodImpl(MethodImplOptions.InternalCall)]
        void SetDeviceConfigurationPage([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] byte[] pVal);
    }

    /// <summary>
    /// DispId -4 is the standard COM DISPID_NEWENUM. EnumeratorToEnumVariantMarshaler wraps the
    /// component's IEnumVARIANT in a .NET IEnumerator, so foreach works over the collection. The
    /// redeclared GetEnumerator hides IEnumerable's, and items come back as object and must be
    /// cast.
    /// </summary>
    [ComImport, DefaultMember("Item")]
    [Guid("169DDCCD-F967-4C49-BA96-FF9F88029F2E")]
    public interface IApolloDrives : IEnumerable
    {
        [DispId(-4), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [ComImport]
    [Guid("9D10F7BC-1E6E-4FFC-8617-7C556443F74A")]
    public interface IDriveManager
    {
        /// <summary>
        /// The collection comes back as a COM interface pointer and is wrapped as ApolloDrives.
        /// </summary>
        [DispId(0x3e9)]
        AlraRia.ApolloDrives Drives { [DispId(0x3e9), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// The drive is named by a BSTR ID. The uint result is returned to the caller unchecked.
        /// </summary>
        [DispId(0x7d2), MethodImpl(MethodImplOptions.InternalCall)]
        uint EjectDrive([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveID);
    }

    /// <summary>
    /// Inherits IApolloDrive but redeclares several of its properties with the same DispIds. When
    /// reached through an IApolloDrive2 reference, those redeclarations hide the base members.
    /// </summary>
    [ComImport]
    [Guid("E8770C69-44D5-4B7F-84A3-6E0A2FE0925C")]
    public interface IApolloDrive2 : IApolloDrive
    {
        [DispId(0x3ec)]
        ulong Capacity { [DispId(0x3ec), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(0x3ed)]
        string DeviceUniqueID { [DispId(0x3ed), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x3ee)]
        string DriveLetters { [DispId(0x3ee), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x3f1)]
        string FirmwareVersion { [DispId(0x3f1), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x3f3)]
        bool IsLocked { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3f3)] get; }

        [DispId(0x3f4)]
        bool IsLockedOut { [DispId(0x3f4), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(0x3f5)]
        bool IsSecuritySet { [DispId(0x3f5), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(0x3f7)]
        string ProductID { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3f7)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x3fa)]
        string SerialNumber { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3fa)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// StandByTimer is the only read-write property on this interface apart from PasswordGUID.
        /// </summary>
        [DispId(0x3fc)]
        uint StandByTimer { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3fc)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3fc)] set; }

        [DispId(0x3fe)]
        string DeviceName { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3fe)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x400)]
        short BusType { [DispId(0x400), MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(0x7d4), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)]
        string GetVolumeGUID([In, MarshalAs(UnmanagedType.BStr)] string bstrDriveLetter);
        /// <summary>
        /// bCombined is an int rather than a bool. The key length is passed separately from psaKey,
        /// as with the password methods.
        /// </summary>
        [DispId(0x7d8), MethodImpl(MethodImplOptions.InternalCall)]
        uint ResetEncryptionKey([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] byte[] psaKey, [In] int bCombined, [In] byte ucCipherID, [In] ushort wKeyLength);
        /// <summary>
        /// SetLedBrightness and GetLedBrightness form a pair over the same short value.
        /// </summary>
        [DispId(0x7db), MethodImpl(MethodImplOptions.InternalCall)]
        void SetLedBrightness([In] short nBrightness);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x7e5)]
        short GetLedBrightness();

        [DispId(0xbb9)]
        bool IsEncrypted { [MethodImpl(MethodImplOptions.InternalCall), DispId(0xbb9)] get; }

        /// <summary>
        /// Returns raw bytes that InterlakenDriveExtension reinterprets as
        /// RAID_STATUS_AND_CONFIGURATION_PARAMETER_DATA.
        /// </summary>
        [DispId(0xbbb), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)]
        byte[] GetInterlakenRAIDStatusParameterData();
        /// <summary>
        /// ucSourceID picks which slot-detail page comes back. The bytes are parsed by
        /// InterlakenRAIDSlotDetailParameterData.
        /// </summary>
        [DispId(0xbbc), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)]
        byte[] GetInterlakenRAIDSlotDetailParameterData([In] byte ucSourceID);

        [DispId(0xbbd)]
        ulong InterlakenRawCapacity { [DispId(0xbbd), MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// Both arguments are single bytes, so each value must fit in 0–255.
        /// </summary>
        [DispId(0xbc2), MethodImpl(MethodImplOptions.InternalCall)]
        void CreateInterlakenRAID([In] byte ucArrayMode, [In] byte ucNoOpLUN);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0xbc3)]
        void RebuildInterlakenRAID([In] byte ucMasterSlot);

        [DispId(0xbc5)]
        bool IsEncryptionConfigured { [DispId(0xbc5), MethodImpl(MethodImplOptions.InternalCall)] get; }
        /// <summary>
        /// Readable and writable as a BSTR.
        /// </summary>
        [DispId(0xbc6)]
        string PasswordGUID { [MethodImpl(MethodImplOptions.InternalCall), DispId(0xbc6)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In] [MethodImpl(MethodImplOptions.InternalCall), DispId(0xbc6)] [param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(0xbcc)]
        uint VCDBlockSize { [MethodImpl(MethodImplOptions.InternalCall), DispId(0xbcc)] get; }

        [DispId(0xbcd)]
        ulong VCDCapacity { [DispId(0xbcd), MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// bUseSlot is an int flag, and ucDestinationSlot selects the slot. The result is a raw
        /// byte array whose length is not checked here.
        /// </summary>
        [DispId(0xbce), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)]
        byte[] Read64KBytesVirtualCD([In] int bUseSlot, [In] byte ucDestinationSlot, [In] uint dwStartingBlockAddress);
        /// <summary>
        /// Only the file path crosses the boundary, so the COM component opens the image file
        /// itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0xbcf)]
        void WriteVirtualCDImage([In] int bUseSlot, [In] byte ucDestinationSlot, [In, MarshalAs(UnmanagedType.BStr)] string bstrImagePath);
        [DispId(0xbd0), MethodImpl(MethodImplOptions.InternalCall)]
        void DuplicateVirtualCDImage([In] byte ucMasterSlot);
    }
}
