/*
 * Stores an IEC 61850 configuration file in a config section as an 8-byte header, the original
 * file name with a terminator, and then the raw file bytes. The header's offset field points past
 * the name. Reading uses it to locate the file data, and writing derives it from the current name.
 */
using DeviceConfiguration;
using DeviceConfiguration.Sections;
using DeviceConfiguration.Utils;
using System.Linq;
using System;
using System.Text;

namespace Configuration.Sections
{
    public class Iec61850Cfg: Notifier, IBodySection
    {
        public uint Version { get; set; } = 1;
        public byte IsProfileActive { get; set; } = 1;
        public byte ModeWork { get; set; } = 1;
        public uint FileLength { get => (uint)FileData.Length; }
        /// <summary>
        /// Start of the file data: the 8-byte header plus the name and its terminator. The default
        /// name's 16 characters give 8 + 17 = 25.
        /// </summary>
        public ushort FileOffset
        {
            get
            {
                var fileNameBytes = Encoding.UTF8.GetBytes(OriginalFileName + '\0');
                return (ushort)(8 + fileNameBytes.Length);
            }
        }
        public string OriginalFileName { get; set; } = "iec61850-cid.cfg";
        public byte[] FileData { get; set; }

        public uint GetVersion()
        {
            return Version;
        }
        public CfgResultCode FromByteArray(uint version, byte[] bytes, int offset, int size)
        {
            var fileLength = BitConverter.ToUInt32(bytes, offset);
            var fileOffset = BitConverter.ToUInt16(bytes, offset + 4);
            var available = bytes.Length - offset;
            // The offset must clear the header and stay within the buffer, and the declared file
            // length must fit in what remains after it. Otherwise the call throws before any
            // property is assigned.
            if (fileOffset < 8 || fileOffset > available || fileLength > (uint)(available - fileOffset))
                throw new ArgumentOutOfRangeException(nameof(bytes));
            IsProfileActive = bytes[offset + 6];
            ModeWork = bytes[offset + 7];
            
            OriginalFileName = Encoding.UTF8.GetString(bytes, 8 + offset, fileOffset - 8)
                    .Trim('\0');

            FileData = new byte[fileLength];
            Array.Copy(bytes, offset + fileOffset, FileData, 0, fileLength);

            UpdateData();

            return CfgResultCode.SUCCESS;
        }

        public byte[] ToByteArray(uint version)
        {
            // Сначала получаем все данные
            byte[] firstPack = new byte[8];
            Array.Copy(BitConverter.GetBytes(FileLength), 0, firstPack, 0, 4);
            Array.Copy(BitConverter.GetBytes(FileOffset), 0, firstPack, 4, 2);
            firstPack[6] = IsProfileActive;
            firstPack[7] = ModeWork;

            var fileNameBytes = Encoding.UTF8.GetBytes(OriginalFileName + '\0');

            firstPack = firstPack.Concat(fileNameBytes).ToArray();
            firstPack = firstPack.Concat(FileData).ToArray();

            return firstPack;
        }
        public void UpdateData()
        {
            // Passes null as the property name, so the notification names no single property.
            NotifyPropertyChanged(null);
        }

    }


}
