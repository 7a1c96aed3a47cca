// Stand-in for a drive reported by the AlraRia drive-manager COM server: one unit, or one unit of
// a RAID enclosure. It keeps its security state, handy-store blocks, configuration pages and
// timers in memory by DeviceUniqueID for the life of the process, and answers with the byte
// layouts that ApolloDriveExtension reads. Disk-level state (self tests, virtual CD, RAID) lives
// in its Enclosure. Members the library never calls throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AlraRia
{
    public class ApolloDrive : IApolloDrive2
    {
        private const int MaxUnlockAttempts = 5;
        private const int HandyStoreBlockSize = 512;
        private const ushort PasswordLength = 32;
        private const byte NonEncryptingCipher = 0x01;
        private const byte TCGCipher = 0x31;
        private const byte AESCipher = 0x10;
        // Lock status codes of the standard capabilities layout.
        private const byte EncryptionOff = 0, Locked = 1, Unlocked = 2, UnlockExceeded = 6;
        // The stand-in's own choice of products whose security does not encrypt, or is TCG.
        private static readonly Dictionary<string, byte> ProductCiphers = new Dictionary<string, byte>
        {
            { "0820", NonEncryptingCipher },
            { "2630", TCGCipher }
        };
        private static readonly Dictionary<string, ApolloDrive> Units = new Dictionary<string, ApolloDrive>();

        private readonly Dictionary<short, byte[]> handyStore = new Dictionary<short, byte[]>();
        private readonly byte[][] configurationPages;
        private byte[] password;
        private bool locked;
        private bool lockedOut;
        private int failedAttempts;

        public ApolloDrive(string productID, string serialNumber, string deviceUniqueID, short busType, string driveLetters)
        {
            ProductID = productID;
            SerialNumber = serialNumber;
            DeviceUniqueID = deviceUniqueID;
            BusType = busType;
            DriveLetters = driveLetters;
            PasswordGUID = string.Empty;
            StandByTimer = 30;
            // Page 0 holds the virtual CD settings, page 1 what the drive supports; byte 0 is
            // the page code with the savable bit.
            configurationPages = new byte[][] { new byte[16], new byte[16] };
            configurationPages[0][0] = 0x80;
            configurationPages[1][0] = 0x81;
            configurationPages[1][4] = (byte)(ProductID == "2680" ? 0x00 : 0x02);
        }

        internal Enclosure Box { get; set; }

        /// <summary>
        /// Returns the unit of one line of the drives file, made on first sight and kept after.
        /// </summary>
        internal static ApolloDrive Plug(string line)
        {
            var fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            short busType;
            if (fields.Length < 4 || !short.TryParse(fields[3], out busType))
            {
                Console.Error.WriteLine("ALRARIA_DRIVES: skipped \"{0}\"", line);
                return null;
            }
            ApolloDrive unit;
            if (!Units.TryGetValue(fields[2], out unit))
            {
                unit = new ApolloDrive(fields[0], fields[1], fields[2], busType, "");
                Units.Add(unit.DeviceUniqueID, unit);
                Enclosure.Attach(unit);
            }
            unit.BusType = busType;
            unit.DriveLetters = fields.Length > 4 ? fields[4] : "";
            return unit;
        }

        internal static void PowerOff(string deviceUniqueID)
        {
            lock (Enclosure.State)
            {
                ApolloDrive unit;
                if (Units.TryGetValue(deviceUniqueID, out unit))
                {
                    unit.locked = unit.password != null;
                    unit.lockedOut = false;
                    unit.failedAttempts = 0;
                }
            }
        }

        public string DeviceUniqueID { get; private set; }

        public string DriveLetters { get; private set; }

        public string ProductID { get; private set; }

        public string SerialNumber { get; private set; }

        public short BusType { get; private set; }

        public string FirmwareVersion
        {
            get
            {
                return "1.015";
            }
        }

        public uint StandByTimer { get; set; }

        public string PasswordGUID { get; set; }

        private byte Cipher
        {
            get
            {
                byte cipher;
                return ProductCiphers.TryGetValue(ProductID, out cipher) ? cipher : AESCipher;
            }
        }

        #region Security

        public bool IsLocked
        {
            get
            {
                return locked;
            }
        }

        public bool IsLockedOut
        {
            get
            {
                return lockedOut;
            }
        }

        public bool IsSecuritySet
        {
            get
            {
                return password != null;
            }
        }

        public bool IsEncrypted
        {
            get
            {
                return Cipher != NonEncryptingCipher;
            }
        }

        public bool IsEncryptionConfigured
        {
            get
            {
                return Cipher != NonEncryptingCipher;
            }
        }

        /// <summary>
        /// The standard layout has the lock status at 3, the cipher at 4 and the big-endian
        /// password length at 6; product 2680 keeps bit flags at 9 (supported, security set,
        /// locked, and at bit 4 attempts exceeded).
        /// </summary>
        public byte[] EncryptionCapabilities
        {
            get
            {
                lock (Enclosure.State)
                {
                    var data = new byte[48];
                    if (ProductID == "2680")
                    {
                        data[9] = (byte)(0x01 | (password != null ? 0x02 : 0) | (locked ? 0x04 : 0) | (lockedOut ? 0x10 : 0));
                        return data;
                    }
                    data[0] = 0x45;
                    data[3] = lockedOut ? UnlockExceeded : password == null ? EncryptionOff : locked ? Locked : Unlocked;
                    data[4] = Cipher;
                    data[6] = (byte)(PasswordLength >> 8);
                    data[7] = (byte)PasswordLength;
                    data[15] = 1;
                    data[16] = Cipher;
                    return data;
                }
            }
        }

        public void SetPassword(byte[] psaPassword, ushort wPasswordLength)
        {
            lock (Enclosure.State)
            {
                if (password != null)
                {
                    throw new InvalidOperationException("A password is set already.");
                }
                password = Take(psaPassword, wPasswordLength);
                locked = false;
            }
        }

        public void UnlockDrive(byte[] psaPassword, ushort wPasswordLength)
        {
            lock (Enclosure.State)
            {
                Verify(psaPassword, wPasswordLength);
                locked = false;
            }
        }

        public void ChangePassword(byte[] psaOldPassword, byte[] psaNewPassword, ushort wPasswordLength)
        {
            lock (Enclosure.State)
            {
                Verify(psaOldPassword, wPasswordLength);
                password = Take(psaNewPassword, wPasswordLength);
            }
        }

        public void RemovePassword(byte[] psaPassword, ushort wPasswordLength)
        {
            lock (Enclosure.State)
            {
                Verify(psaPassword, wPasswordLength);
                password = null;
                locked = false;
            }
        }

        /// <summary>
        /// A new key makes the data unreadable, so the password that guarded it goes too.
        /// </summary>
        public uint ResetEncryptionKey(byte[] psaKey, int bCombined, byte ucCipherID, ushort wKeyLength)
        {
            lock (Enclosure.State)
            {
                password = null;
                locked = false;
                lockedOut = false;
                failedAttempts = 0;
                return 0;
            }
        }

        private static byte[] Take(byte[] data, ushort length)
        {
            if (length == 0 || data == null || data.Length < length)
            {
                throw new ArgumentException("The password is shorter than its length.");
            }
            return data.Take(length).ToArray();
        }

        private void Verify(byte[] data, ushort length)
        {
            if (password == null)
            {
                throw new InvalidOperationException("No password is set.");
            }
            if (lockedOut)
            {
                throw new UnauthorizedAccessException("Too many wrong passwords: power the drive off and on.");
            }
            if (length != password.Length || !Take(data, length).SequenceEqual(password))
            {
                lockedOut = ++failedAttempts >= MaxUnlockAttempts;
                throw new UnauthorizedAccessException("Wrong password.");
            }
            failedAttempts = 0;
        }

        #endregion Security

        #region Stored data

        public byte[] GetHandyStoreData(short nBlockNumber)
        {
            lock (Enclosure.State)
            {
                byte[] block;
                return handyStore.TryGetValue(nBlockNumber, out block) ? (byte[])block.Clone() : new byte[HandyStoreBlockSize];
            }
        }

        public void SetHandyStoreData(short nBlockNumber, byte[] psaData)
        {
            if (psaData == null || psaData.Length != HandyStoreBlockSize)
            {
                throw new ArgumentException("A handy-store block is 512 bytes.");
            }
            lock (Enclosure.State)
            {
                handyStore[nBlockNumber] = (byte[])psaData.Clone();
            }
        }

        public byte[] GetDeviceConfigurationPage(short nPageCode)
        {
            lock (Enclosure.State)
            {
                return (byte[])configurationPages[nPageCode].Clone();
            }
        }

        public void SetDeviceConfigurationPage(byte[] pVal)
        {
            lock (Enclosure.State)
            {
                configurationPages[pVal[0] & 0x3F] = (byte[])pVal.Clone();
            }
        }

        #endregion Stored data

        #region Enclosure

        public ulong Capacity
        {
            get
            {
                return Box.UnitCapacity;
            }
        }

        public ulong InterlakenRawCapacity
        {
            get
            {
                return Box.RawCapacity;
            }
        }

        public byte[] SelfTestResults
        {
            get
            {
                return Box.SelfTestResults();
            }
        }

        [IndexerName("SmartData")]
        public byte[] this[short nDiagnosticDriveID]
        {
            get
            {
                return Box.SmartData(nDiagnosticDriveID);
            }
        }

        public void PerformDiagnostics(uint ulSelfTestCode)
        {
            Box.PerformDiagnostics(ulSelfTestCode);
        }

        public virtual byte[] GetInterlakenRAIDStatusParameterData()
        {
            return Box.RaidStatus();
        }

        public virtual byte[] GetInterlakenRAIDSlotDetailParameterData(byte ucSourceID)
        {
            return Box.SlotDetail();
        }

        public void CreateInterlakenRAID(byte ucArrayMode, byte ucNoOpLUN)
        {
            Box.CreateRAID(ucArrayMode);
        }

        public void RebuildInterlakenRAID(byte ucMasterSlot)
        {
            Box.Rebuild(ucMasterSlot);
        }

        public uint VCDBlockSize
        {
            get
            {
                return Enclosure.VCDBlockSize;
            }
        }

        public ulong VCDCapacity
        {
            get
            {
                return Box.VCDCapacity;
            }
        }

        public byte[] Read64KBytesVirtualCD(int bUseSlot, byte ucDestinationSlot, uint dwStartingBlockAddress)
        {
            return Box.ReadVirtualCD(bUseSlot != 0 ? ucDestinationSlot : (byte)0, dwStartingBlockAddress);
        }

        public void WriteVirtualCDImage(int bUseSlot, byte ucDestinationSlot, string bstrImagePath)
        {
            Box.WriteVirtualCD(bUseSlot != 0 ? ucDestinationSlot : (byte)0, bstrImagePath);
        }

        public void DuplicateVirtualCDImage(byte ucMasterSlot)
        {
            Box.DuplicateVirtualCD(ucMasterSlot);
        }

        #endregion Enclosure

        #region Not used by the library

        public string DeviceName
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public string GetVolumeGUID(string bstrDriveLetter)
        {
            throw new NotSupportedException();
        }

        public void SetLedBrightness(short nBrightness)
        {
            throw new NotSupportedException();
        }

        public short GetLedBrightness()
        {
            throw new NotSupportedException();
        }

        #endregion Not used by the library
    }
}
