/*
 * Extension methods on the drive interfaces that read and write its security, diagnostics and
 * virtual CD features. Handy store slot 1 holds a 512-byte record with a signature, a password
 * iteration count and salt, and a hint. SetPasswordHint builds that record with
 * CreatePasswordInfoDataBlock and ComputeCheckSum, and GetPasswordHint and
 * GetPasswordIterationsAndSalt read the same offsets back. HashPassword turns each password into a
 * 64-byte buffer before the set, change, remove and unlock calls reach the drive. Most helpers
 * catch every exception, log its message to standard error and fall back to a default result; the
 * configuration-page helpers let exceptions propagate.
 */
using System;
using AlraRia;
using Microsoft.Win32;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Threading;

namespace ObsaVio.DeviceDiscovery
{
    internal static class ApolloDriveExtension
    {
/// <summary>
/// Serializes values into a stream as raw bytes with no length prefixes or separators. The numeric
/// and char overloads use BitConverter, so they follow the machine's byte order, and char arrays
/// are written as UTF-16 little-endian, two bytes per character.
/// </summary>
internal static class ConverterWriter
{
public static void Write(Stream stm, byte data)
{
stm.WriteByte(data);
}
public static void Write(Stream stm, bool data)
{
stm.WriteByte((byte)(data ? 1 : 0));
}

public static void Write(Stream stm, char data)
{
byte[] dataArray = BitConverter.GetBytes(data);
stm.Write(dataArray, 0, dataArray.Length);
}

public static void Write(Stream stm, char[] data)
{
byte[] dataArray = System.Text.Encoding.Unicode.GetBytes(data);
stm.Write(dataArray, 0, dataArray.Length);
}

public static void Write(Stream stm, double data)
{
byte[] dataArray = BitConverter.GetBytes(data);
stm.Write(dataArray, 0, dataArray.Length);
}

public static void Write(Stream stm, short data)
{
byte[] dataArray = BitConverter.GetBytes(data);
stm.Write(dataArray, 0, dataArray.Length);
}


public static void Write(Stream stm, int data)
{
byte[] dataArray = BitConverter.GetBytes(data);
stm.Write(dataArray, 0, dataArray.Length);
}

public static void Write(Stream stm, long data)
{
byte[] dataArray = BitConverter.GetBytes(data);
stm.Write(dataArray, 0, dataArray.Length);
}

public static void Write(Stream stm, ushort data)
{
byte[] dataArray = BitConverter.GetBytes(data);
stm.Write(dataArray, 0, dataArray.Length);
}

public static void Write(Stream stm, uint data)
{
byte[] dataArray = BitConverter.GetBytes(data);
stm.Write(dataArray, 0, dataArray.Length);
}

public static void Write(Stream stm, ulong data)
{
byte[] dataArray = BitConverter.GetBytes(data);
stm.Write(dataArray, 0, dataArray.Length);
}

public static void Write(Stream stm, float data)
{
byte[] dataArray = BitConverter.GetBytes(data);
stm.Write(dataArray, 0, dataArray.Length);
}

/// Write the specified count of characters to the stream, truncate anything past count characters
/// or pad with null characters for any missing characters.
public static void Write(Stream stm, string data, int count)
{
// Unused slots of the new array stay '\0', which gives the padding. For example, "abc" with count
// 5 becomes a, b, c, \0, \0 and writes 10 bytes, while count 2 keeps only a and b. A negative
// count throws when the array is allocated.
char[] output = new char[count];
int i = 0;
foreach (Char ch in data.ToCharArray())
{
if (i >= count)
break;
output[i] = ch;
i = i + 1;
}
Write(stm, output);
}

}

        /// <summary>
        /// Overlays the drive's EncryptionCapabilities buffer byte for byte, and Pack = 1 leaves no
        /// gaps, so the layout is 48 bytes. LockStatus is at offset 3, CurrentCipherID at 4, the
        /// two PasswordLength bytes at 6 and 7, NumberOfCiphers at 15 and the 32 SupportCipherID
        /// bytes from 16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ENCRYPTION_CAPABILITIES_STATUS
        {
            public byte Signature;
            public byte Reserved1;
            public byte Reserved2;
            public byte LockStatus;
            public byte CurrentCipherID;
            public byte Reserved3;
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 2)]
            public Byte[] PasswordLength;
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 4)]
            public Byte[] KeyResetEnabler;
            public byte Reserved4; 
            public byte Reserved5;
            public byte Reserved6;

            public byte NumberOfCiphers;
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 32)]
            public Byte[] SupportCipherID;  
        }

        /// <summary>
        /// The other 16-byte layout, which LockStatus uses when ProductID is "2680". Here
        /// LockStatus is at offset 9, after three two-byte fields that start at offset 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ENCRYPTION_CAPABILITIES_STATUS_OPTIMUS
        {
            public byte Reserved1;
            public byte ParameterListLength;
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 2)]
            public Byte[] SecurityEraseTime;
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 2)]
            public Byte[] EnhancedSecurityEraseTime;
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 2)]
            public Byte[] MasterPasswordIdentifier;
            public byte Reserved2;
            public byte LockStatus;
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 6)]
            public Byte[] Reserved3;
        }
        private const UInt32 PasswordInfoSignature = 0x57440100;
        private const UInt32 InfoBlockSignature = 0x57440200;
        /// <summary>
        /// Returns the byte that makes all bytes of the array, the last one included, sum to zero
        /// modulo 256; the last byte is left out of the sum because it holds the checksum. Example:
        /// for 10, 20, x the sum is 30, so the result is 226, and 10 + 20 + 226 = 256. An empty
        /// array yields 0, but the readers then index data[Length - 1] and throw.
        /// </summary>
        private static byte ComputeCheckSum(byte[] data)
        {
            byte sum = 0;
            int length = data.Length;
            for (int i = 0; i < length - 1; i++)
            {
                sum += data[i];
            }
            // When the byte sum wraps to 0 the value is 256, which the cast turns back into 0.
            int value = 256 - sum;
            return (byte)value;  
        }

        private const int SegmentMapSize = 64;
        private const int HandyStoreBlockSize = 512;
        /// <summary>
        /// This body size plus the 8-byte signature and idle-time header written by SetPasswordHint
        /// gives 512 bytes, the HandyStoreBlockSize value.
        /// </summary>
        private const int DataBlockSize = 504;
        private const UInt16 PasswordBufferLength = 64;
        private const string PasswordSalt = "WDC.";
        private const UInt32 HINT_HANDY_BLOCK1_SIGNATURE = 0x57440100;

        internal static string UniqueIdentifier(this IApolloDrive device)
        {
            return device.ProductID + device.SerialNumber;
        }
        /// <summary>
        /// Reads handy store slot 1 and returns the hint only when the stored checksum matches. A
        /// mismatch, a too-short buffer or any device error gives an empty string.
        /// </summary>
        internal static string GetPasswordHint(this IApolloDrive device)
        {
            string hint = string.Empty;
            try
            {
                byte[] data = device.GetHandyStoreData(1);
                if (ApolloDriveExtension.ComputeCheckSum(data) == data[data.Length - 1])
                {
                   // Offset 24 is the 8-byte record header plus the 16 bytes that come before the
                   // hint in CreatePasswordInfoDataBlock's layout. 202 bytes are 101 UTF-16
                   // characters, the same cap the writer uses.
                   hint = System.Text.Encoding.Unicode.GetString(data, 24, 202);
                   int end = hint.IndexOf('\0');
                   // Cuts at the first null character, since the bytes after a short hint are zero
                   // padding; with no null, all 101 characters are kept.
                   hint = hint.Substring(0, end < 0 ? hint.Length : end);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return hint;
        }

        /// <summary>
        /// Builds the body stored after the record header. Bytes 0-3 hold the iteration count 1000,
        /// bytes 4-11 hold PasswordSalt in UTF-16, bytes 12-15 are zero, and the hint starts at
        /// byte 16, capped at 202 bytes. GetPasswordIterationsAndSalt reads the count and salt back
        /// at these offsets plus 8.
        /// </summary>
        private static byte[] CreatePasswordInfoDataBlock(string hint)
        {
            MemoryStream stream = new MemoryStream();

            ConverterWriter.Write(stream, (UInt32)1000);
            byte[] temp = System.Text.Encoding.Unicode.GetBytes(PasswordSalt);
            stream.Write(temp, 0, temp.Length);
            // Seeking past the 12 bytes written so far is allowed on a MemoryStream; the following
            // write zero-fills bytes 12-15, so the hint starts at 16.
            stream.Seek(16, SeekOrigin.Begin);
            temp = System.Text.Encoding.Unicode.GetBytes(hint);
            stream.Write(temp, 0, Math.Min(temp.Length, 202));
            return stream.ToArray();
        }
       
    
        /// <summary>
        /// Assembles the whole slot-1 record: a 4-byte signature, a 4-byte idle time of 0, the info
        /// block, zero padding up to 504 body bytes, and a checksum in the last byte. Failures are
        /// only logged, so callers cannot tell whether the hint was stored.
        /// </summary>
        internal static void SetPasswordHint(this IApolloDrive device, string hint)
        {
            try
            {
                UInt32 idleTimeSeconds = 0;
                MemoryStream stream = new MemoryStream();
                // Write out the signature.
                ConverterWriter.Write(stream, ApolloDriveExtension.HINT_HANDY_BLOCK1_SIGNATURE);
                ConverterWriter.Write(stream, idleTimeSeconds);
                // Write out the data.
                byte[] data = new byte[ApolloDriveExtension.DataBlockSize];
                byte[] hintData = ApolloDriveExtension.CreatePasswordInfoDataBlock(hint);
                stream.Write(hintData, 0, hintData.Length);
                // Pads with zeros so the body is exactly DataBlockSize bytes. A 10-character hint
                // gives a 36-byte info block and 468 padding bytes, for 8 + 36 + 468 = 512 in
                // total.
                stream.Write(data, 0, ApolloDriveExtension.DataBlockSize - hintData.Length);
              
                // Add in the checksum and write out the record.
                stream.Seek(-1, SeekOrigin.End);
                // The last byte is still a padding zero here, and ComputeCheckSum skips it anyway,
                // so the checksum covers bytes 0-510 and passes GetPasswordHint's check on
                // read-back.
                stream.Write(new byte[] { ApolloDriveExtension.ComputeCheckSum(stream.ToArray()) }, 0, 1);
                // Replaces the whole slot, so the iteration count and salt are rewritten to the
                // defaults along with the hint.
                device.SetHandyStoreData(1, stream.ToArray());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Prepends the salt to the password, encodes the result as UTF-16 and applies SHA-256
        /// repeatedly, each round hashing the previous 32-byte digest. The returned 64-byte buffer
        /// holds the final digest in its first 32 bytes and zeros in the last 32.
        /// </summary>
        private static byte[] HashPassword(string password, int iterations, string salt)
        {
            byte[] result = new byte[ApolloDriveExtension.SegmentMapSize];
            System.Text.UnicodeEncoding encoding = new System.Text.UnicodeEncoding();
            SHA256Managed hash = new SHA256Managed();
            // A zero or negative count, such as one read from a stored record, falls back to 1000
            // rounds, so at least one hash is always applied.
            if (iterations <= 0)
                iterations = 1000;
            byte[] digest = encoding.GetBytes(salt + password);
            for (int i = 0; i < iterations; i++)
            {
                digest = hash.ComputeHash(digest);
            }
            for (int i = 0; i < Math.Min(ApolloDriveExtension.SegmentMapSize, digest.Length); i++)
            {
                result[i] = digest[i];
            }
            return result;
        }

        /// <summary>
        /// Tests bit 0x02 of byte 4 in configuration page 1. IsCDROMDisabled tests the same bit in
        /// page 0, which is the page SetDisableCDROM writes. Exceptions from the page read are not
        /// caught.
        /// </summary>
        internal static bool IsCDROMSupported(this IApolloDrive device)
        {
            return (device.GetDeviceConfigurationPage(0x01)[0x04] & 0x02) != 0;
        }
        internal static bool IsCDROMDisabled(this IApolloDrive device)
        {
            return (device.GetDeviceConfigurationPage(0x00)[0x04] & 0x02) != 0;
        }

        /// <summary>
        /// Read-modify-write of configuration page 0. Only the high bit of byte 0 and bit 0x02 of
        /// byte 4 change; every other byte is sent back as it was read.
        /// </summary>
        internal static void SetDisableCDROM(this IApolloDrive device, bool value)
        {
            byte[] virtualDiskConfigurationPage = device.GetDeviceConfigurationPage(0x00);
            virtualDiskConfigurationPage[0x00] = (byte)(virtualDiskConfigurationPage[0x00] & 0x7F);
            if (value)
            {
                virtualDiskConfigurationPage[0x04] |= 0x02;
            }
            else
            {
                // 0xFD has every bit set except 0x02, so only that bit is cleared.
                virtualDiskConfigurationPage[0x04] &= 0xFD;
            }
            device.SetDeviceConfigurationPage(virtualDiskConfigurationPage);
        }

        /// <summary>
        /// Checks that the virtual CD holds a plausible boot image. The read starting at sector 80
        /// must begin with word 0x0001, carry the expected 11-byte label at offset 25, and hold a
        /// date of a known type with every field in range. Product "2680" is reported valid without
        /// any read. Any failure, including three failed reads, gives false.
        /// </summary>
        internal static bool IsCDROMValid(this IApolloDrive2 device, byte ucMasterSlot)
        {
            // There is no access to the Virtual CD, if Mackie is attached.
            // Furthermore, the Mackie 2680 firmwares do not have this component.
            if (device.ProductID == "2680")
            {
                return true;
            }
            try
            {
                byte[] bootDisk = null;

                // Makes up to three read attempts, waiting one second after each failure; the
                // first success ends the loop.
                for (int i = 0; i < 3; i++)
                {
                    try 
                    {
                        // Slot 0xFF selects read mode 0 with slot 0. Any other value is passed as
                        // the slot with mode 1, the same choice ReadVirtualCDImage makes.
                        if (ucMasterSlot == 0xFF)
                        {
                            bootDisk = device.Read64KBytesVirtualCD(0, 0, 80);
                        }
                        else
                        {
                            bootDisk = device.Read64KBytesVirtualCD(1, ucMasterSlot, 80);
                        } 
                        break;
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                        Thread.Sleep(1000);
                    }
                }

                // If all three reads failed, bootDisk is still null, so BitConverter throws
                // ArgumentNullException and the outer catch returns false.
                if (BitConverter.ToUInt16(bootDisk, 0) != 0x0001)
                {
                    return false;
                }

                // Decodes the 11 bytes at offset 25 with the system's default encoding and
                // requires an exact match.
                if (Encoding.Default.GetString(bootDisk, 25, 11) != "WD Unlocker")
                {
                    return false;
                }

                // Only the two type values listed below lead to the date check; any other value
                // rejects the image.
                UInt16 DateType = BitConverter.ToUInt16(bootDisk, 376);

                switch (DateType)
                {
                    case 0x1E20: // Produced by WDC DOS utilities versions after Sep 19th 2007.
                    case 0x1E5C: // Produced by WDC Windows PC utilities.
                        {
                            // From offset 378 the date is a two-byte year, then single bytes for
                            // month, day, hour, minute and seconds/2. For example, 2015-06-30
                            // 12:45:10 is stored as 2015, 6, 30, 12, 45, 5.
                            UInt16 Year = BitConverter.ToUInt16(bootDisk, 378); // 2014..9999
                            if (Year < 2014 || Year > 9999)
                            {
                                return false;
                            }
                            byte Month = bootDisk[380]; // 1..12
                            if (Month < 1 || Month > 12)
                            {
                                return false;
                            }
                            byte Date = bootDisk[381]; // 1..31
                            if (Date < 1 || Date > 31)
                            {
                                return false;
                            }
                            byte Hour = bootDisk[382]; // 0..23
                            if (Hour < 0 || Hour > 23)
                            {
                                return false;
                            }
                            byte Minute = bootDisk[383]; // 0..59
                            if (Minute < 0 || Minute > 59)
                            {
                                return false;
                            }
                            // This field holds seconds divided by two.
                            byte SecondX2 = bootDisk[384]; // 0..29
                            if (SecondX2 < 0 || SecondX2 > 29)
                            {
                                return false;
                            }

                            return true;
                        }
                    default:
                        return false;
                }

               
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Copies the virtual CD to a file in 64 KB reads. With a VCDBlockSize of 2048, each read
        /// advances 32 sectors, and a VCDCapacity of 100000 gives ceil(100000 / 65536) = 2 reads,
        /// starting at sectors 0 and 32. The file is created or truncated first; an error mid-copy
        /// returns false and leaves the part already written.
        /// </summary>
        internal static bool ReadVirtualCDImage(this IApolloDrive2 device, byte ucMasterSlot, string imagePath)
        {
            try
            {
                UInt32 sectorsPerTransfer = 65536 / device.VCDBlockSize;
                // The capacity is treated as a byte count and rounded up, so a partial final chunk
                // still gets its own read.
                UInt32 numberOfTransfer = (UInt32)Math.Ceiling((UInt32)device.VCDCapacity / (double)65536);
                using (FileStream file = File.Create(imagePath))
                {
                    for (UInt32 count = 0; count < numberOfTransfer; count++)
                    {
                        Byte[] bytes = null;
                        if (ucMasterSlot == 0xFF)
                        {
                            bytes = device.Read64KBytesVirtualCD(0, 0, count * sectorsPerTransfer);
                        }
                        else
                        {
                            bytes = device.Read64KBytesVirtualCD(1, ucMasterSlot, count * sectorsPerTransfer);
                        }

                        // Each read is written at its full returned length, so the file is not
                        // trimmed to VCDCapacity.
                        file.Write(bytes, 0, bytes.Length);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pins the EncryptionCapabilities buffer so that Marshal.PtrToStructure can copy it into
        /// the matching layout: the 16-byte layout for product "2680" and the 48-byte layout
        /// otherwise. The lock status byte is widened to short, and -1 means the buffer could not
        /// be read.
        /// </summary>
        internal static short LockStatus(this IApolloDrive device)
        {
            short lockstatus = -1;
            try
            {
                GCHandle hdl = GCHandle.Alloc(device.EncryptionCapabilities, GCHandleType.Pinned);
                if (device.ProductID != "2680")
                {
                    ENCRYPTION_CAPABILITIES_STATUS eCS = (ENCRYPTION_CAPABILITIES_STATUS)Marshal.PtrToStructure(
                                                    hdl.AddrOfPinnedObject(), typeof(ENCRYPTION_CAPABILITIES_STATUS));
                    hdl.Free();
                    return eCS.LockStatus;
                }
                else
                {
                    ENCRYPTION_CAPABILITIES_STATUS_OPTIMUS eCS = (ENCRYPTION_CAPABILITIES_STATUS_OPTIMUS)Marshal.PtrToStructure(
                                                    hdl.AddrOfPinnedObject(), typeof(ENCRYPTION_CAPABILITIES_STATUS_OPTIMUS));
                    hdl.Free();
                    return eCS.LockStatus;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return lockstatus;
        }
        /// <summary>
        /// Product "2680" always reports 32 without reading the drive. For other drives the two
        /// PasswordLength bytes form a big-endian number, high byte first, so 0x00, 0x20 gives 32
        /// and 0x01, 0x00 gives 256. Any failure gives 0. This value goes with the hash to every
        /// password call.
        /// </summary>
        internal static ushort PasswordLength(this IApolloDrive device)
        {
            ushort length = 0;
            try
            {
                if (device.ProductID == "2680")
                {
                    return 32;
                }
                else
                {
                    GCHandle hdl = GCHandle.Alloc(device.EncryptionCapabilities, GCHandleType.Pinned);
                    ENCRYPTION_CAPABILITIES_STATUS eCS = (ENCRYPTION_CAPABILITIES_STATUS)Marshal.PtrToStructure(
                                                    hdl.AddrOfPinnedObject(), typeof(ENCRYPTION_CAPABILITIES_STATUS));
                    hdl.Free();

                    return (ushort)((eCS.PasswordLength[0] << 8) + eCS.PasswordLength[1]);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return length;
        }

        /// <summary>
        /// Reads CurrentCipherID from the 48-byte layout for every product. It returns false on
        /// failure and whenever the ID differs from 0x01.
        /// </summary>
        internal static bool IsNonEncryptingSecurity(this IApolloDrive device)
        {
            bool isnon = false;
            try
            {
                GCHandle hdl = GCHandle.Alloc(device.EncryptionCapabilities, GCHandleType.Pinned);
                ENCRYPTION_CAPABILITIES_STATUS eCS = (ENCRYPTION_CAPABILITIES_STATUS)Marshal.PtrToStructure(
                                                hdl.AddrOfPinnedObject(), typeof(ENCRYPTION_CAPABILITIES_STATUS));
                hdl.Free();
                return (eCS.CurrentCipherID == 0x01);
                
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return isnon;
        }

        /// <summary>
        /// Product "2680" counts as TCG without any read. For other drives CurrentCipherID must
        /// equal 0x31, and read failures give false.
        /// </summary>
        internal static bool IsTCGDrive(this IApolloDrive device)
        {
            bool isTCG = false;
            try
            {

                if (device.ProductID == "2680")
                {
                    return true;
                }
                GCHandle hdl = GCHandle.Alloc(device.EncryptionCapabilities, GCHandleType.Pinned);
                ENCRYPTION_CAPABILITIES_STATUS eCS = (ENCRYPTION_CAPABILITIES_STATUS)Marshal.PtrToStructure(
                                                hdl.AddrOfPinnedObject(), typeof(ENCRYPTION_CAPABILITIES_STATUS));
                hdl.Free();
                return (eCS.CurrentCipherID == 0x31);

            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return isTCG;
        }


        /// <summary>
        /// Starts from 1000 iterations and PasswordSalt, and replaces them with the stored values
        /// only when slot 1 passes its checksum and begins with PasswordInfoSignature. Offsets 8
        /// and 12 are the info block's offsets 0 and 4, shifted by the 8-byte header. Unlike the
        /// public helpers it does not catch, so a failed store read reaches the caller's catch.
        /// </summary>
        private static void GetPasswordIterationsAndSalt(this IApolloDrive device, out int iterations, out string salt)
        {
            iterations = 1000;
            salt = PasswordSalt;
            byte[] data = device.GetHandyStoreData(1);
            if (ComputeCheckSum(data) == data[data.Length - 1])
            {
                if (BitConverter.ToUInt32(data, 0) == PasswordInfoSignature)
                {
                    iterations = BitConverter.ToInt32(data, 8);
                    // These 8 bytes give a 4-character salt.
                    salt = System.Text.Encoding.Unicode.GetString(data, 12, 8);
                }
            }
        }
        /// <summary>
        /// Always hashes with the default 1000 iterations and PasswordSalt and does not write slot
        /// 1. Unlock and RemovePassword therefore reproduce this hash only while slot 1 is invalid
        /// or holds those same defaults, as SetPasswordHint writes them.
        /// </summary>
        internal static bool SetPassword(this IApolloDrive device, string password)
        {
            bool success = false;
            try
            {
                int iterations = 1000;
                string salt = PasswordSalt;
                byte[] hashedPassword = ApolloDriveExtension.HashPassword(password, iterations, salt);
                device.SetPassword(hashedPassword, device.PasswordLength());
                success = true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return success;
        }
        /// <summary>
        /// The current password is hashed with the iteration count and salt read from slot 1, and
        /// the new one with the defaults. Both hashes go to the drive in a single call.
        /// </summary>
        internal static bool ChangePassword(this IApolloDrive device, string currentPassword, string password)
        {
            bool success = false;
            try
            {
                int iterations = 0;
                string salt = "";
                GetPasswordIterationsAndSalt(device, out iterations, out salt);
                byte[] currentHashedPassword = ApolloDriveExtension.HashPassword(currentPassword, iterations, salt);
                // Set a new password.
                iterations = 1000;
                salt = PasswordSalt;
                byte[] hashedPassword = ApolloDriveExtension.HashPassword(password, iterations, salt);

                device.ChangePassword(currentHashedPassword, hashedPassword, device.PasswordLength());
                success = true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Hashes with the parameters read from slot 1, the same derivation Unlock uses. It returns
        /// false when the store read, the hash or the drive call throws.
        /// </summary>
        internal static bool RemovePassword(this IApolloDrive device, string password)
        {
            bool success = false;
            try
            {
                int iterations = 0;
                string salt = "";
                GetPasswordIterationsAndSalt(device, out iterations, out salt);
                byte[] hashedPassword = ApolloDriveExtension.HashPassword(password, iterations, salt);
                device.RemovePassword(hashedPassword, device.PasswordLength());
                success = true;
              
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
               
            }
            return success;
        }

        /// <summary>
        /// Returns false only when something throws, so a wrong password shows up here only if
        /// UnlockDrive reports it as an exception.
        /// </summary>
        internal static bool Unlock(this IApolloDrive device, string password)
        {
              try
            {
                int iterations = 0;
                string salt = "";
                GetPasswordIterationsAndSalt(device, out iterations, out salt);
                // The password hash is what is actually stored on the drive as the password.
                byte[] hashedPassword = ApolloDriveExtension.HashPassword(password, iterations, salt);
                device.UnlockDrive(hashedPassword, device.PasswordLength());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return false;
            }

              return true;
        }

        /// <summary>
        /// Starts the default self-test. True means only that PerformDiagnostics did not throw, not
        /// that the test passed. The next three helpers work the same way with the short, extended
        /// and abort codes.
        /// </summary>
        internal static bool QuickSMARTStatus(this IApolloDrive device)
        {
            try
            {
                device.PerformDiagnostics((UInt32)SelfTestCodes.Default);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return false;
            }
        }

        internal static bool QuickDriveTest(this IApolloDrive device)
        {
            try
            {
                device.PerformDiagnostics((UInt32)SelfTestCodes.Short);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return false;
            }
        }

        internal static bool ExtendedDriveTest(this IApolloDrive device)
        {
            try
            {
                device.PerformDiagnostics((UInt32)SelfTestCodes.Extended);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return false;
            }
        }

        internal static bool AbortDriveTest(this IApolloDrive device)
        {
            try
            {
                device.PerformDiagnostics((UInt32)SelfTestCodes.Abort);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reports a running test only when the low four bits of byte 8 of SelfTestResults are all
        /// set, and then takes the top three bits as the code. For example, 0x2F gives code 1 and
        /// 0x20 gives None. Read failures also give None.
        /// </summary>
        internal static SelfTestCodes DiagnosticsInProcess(this IApolloDrive device)
        {
            SelfTestCodes status = SelfTestCodes.None;
            try
            {
                byte[] buffer = device.SelfTestResults;
                if ((buffer[8] & 0xF) == 0xF)
                {
                    status = (SelfTestCodes)(buffer[8] >> 5);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
            return status;
        }

        /// <summary>
        /// The low four bits of byte 363 count down in steps of 10 percent, so 0x23 gives 100 - 3 *
        /// 10 = 70. Failures give -1, so callers must treat negative values apart from percentages.
        /// </summary>
        internal static int DiagnosticPercentComplete(this IApolloDrive device, short driveID = 1)
        {
            int percent = 100;
            try
            {
                byte[] buffer = device[driveID];
                percent = 100 - ((buffer[363] & 0xF) * 10);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                percent = -1;
            }
            return percent;
        }

        /// <summary>
        /// Uses the high four bits of the same byte 363, so 0x23 gives status 2 while
        /// DiagnosticPercentComplete gives 70. Failures give -1.
        /// </summary>
        internal static int SelfTestStatus(this IApolloDrive device, short driveID = 1)
        {
            int status = 0;
            try
            {
                status = (device[driveID][363] >> 4) & 0xF;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                status = -1;
            }
            return status;
        }

        /// <summary>
        /// Deletes the value named after the drive's serial number under the given
        /// HKEY_CURRENT_USER subkey. A missing subkey, for which OpenSubKey returns null, or a
        /// missing value throws, and the error is only logged.
        /// </summary>
        internal static void RegistryRemoveEncryptedPassword(this IApolloDrive device, string key)
        {
            try
            {
                using (RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(key, true))
                {
                    rootKey.DeleteValue(device.SerialNumber);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
    }
}
