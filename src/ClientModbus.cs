/*
 * Reads and writes a Modbus client configuration as one flat byte block: a client header, then one
 * record per device, each made of a device header followed by its card data elements. Parsing
 * moves a single offset forward through the buffer, and each nested FromByteArray starts where the
 * previous part ended, so parts must be read in layout order. Writing rebuilds the same order.
 * Header counts come from the live lists, and lengths come from encoding the current names or
 * re-serializing a part.
 */
using DeviceConfiguration;
using System.Linq;
using System;
using System.Text;
using System.Collections.ObjectModel;
using Helpers;

namespace Configuration.Sections
{
    public class ClientModbus
    {
        public CommonSettingsClient CommonSettingsClient { get; set; } = new CommonSettingsClient();
        public ObservableCollection<DeviceClient> DeviceClientList { get; set; } = new ObservableCollection<DeviceClient>();

        /// <summary>
        /// Reads the header, then DeviceCount device records, appending them without clearing the
        /// list first. The offset moves past the header by FullLength, which is recomputed from the
        /// parsed name rather than taken from the stored length field. Each device is measured by
        /// serializing it again.
        /// </summary>
        public CfgResultCode FromByteArray(byte[] bytes, int offset)
        {
            CommonSettingsClient.FromByteArray(bytes, offset);
            offset += CommonSettingsClient.FullLength;

            for(int i = 0; i < CommonSettingsClient.DeviceCount; ++i)
            {
                var deviceData = new DeviceClient();
                deviceData.FromByteArray(bytes, offset);
                DeviceClientList.Add(deviceData);
                offset += deviceData.ToByteArray().Length;
            }

            return CfgResultCode.SUCCESS;
        }

        public byte[] ToByteArray()
        {
            // The count byte is taken from the list, so a list of 300 devices is written as 44
            // after the byte cast.
            var data = CommonSettingsClient.ToByteArray((byte)DeviceClientList.Count);

            foreach (var device in DeviceClientList)
            {
                data = data.Concat(device.ToByteArray()).ToArray();
            }

            return data;
        }
    }
    public class CommonSettingsClient
    {
        /// <summary>
        /// A fixed 16-byte header plus the UTF-8 name and its terminator. ClientName "AB" gives 16
        /// + 3 = 19, and a null ClientName concatenates as empty, giving 17.
        /// </summary>
        public ushort FullLength
        {
            get
            {
                var byteNames = Encoding.UTF8.GetBytes(ClientName + '\0');
                return (ushort)(16 + byteNames.Length);
            }
        }
        public string Signature { get; set; } = "MbCl";
        public byte ClientIdentifier { get; set; }
        public byte DeviceCount { get; set; }
        public ushort TransitionDelay { get; set; } = 50; // GapTimeClient
        public ushort ResponseTimeout { get; set; } = 500; // ResponseTimeoutClient
        public uint NextDeviceDelay { get; set; } = 100; // GapTimeDevice
        public string ClientName { get; set; }

        /// <summary>
        /// Layout from offset: 0–3 signature, 4–5 total length, 6 client identifier, 7 device
        /// count, 8–9 transition delay, 10–11 response timeout, 12–15 next-device delay, then the
        /// null-terminated name. Multi-byte values go through BitConverter, so they use the host
        /// byte order.
        /// </summary>
        public CfgResultCode FromByteArray(byte[] bytes, int offset)
        {
            Signature = Encoding.UTF8.GetString(bytes, offset, 4);
            ClientIdentifier = bytes[offset + 6];
            DeviceCount = bytes[offset + 7];
            TransitionDelay = BitConverter.ToUInt16(bytes, offset + 8);
            ResponseTimeout = BitConverter.ToUInt16(bytes, offset + 10);
            NextDeviceDelay = BitConverter.ToUInt32(bytes, offset + 12);

            // The stored length includes the 16-byte header, so the name spans byteCount − 16
            // bytes. Trim drops the terminator and any leading or trailing zero bytes.
            var byteCount = BitConverter.ToUInt16(bytes, 4 + offset); // Length field
            ClientName = Encoding.UTF8.GetString(bytes, 16 + offset, byteCount - 16)
                                .Trim('\0');

            return CfgResultCode.SUCCESS;
        }

        /// <summary>
        /// Writes the layout that FromByteArray reads. The count byte comes from the argument
        /// rather than DeviceCount, so the header matches the list the caller passes in. Signature
        /// must encode to at least four bytes, and only its first four are copied.
        /// </summary>
        public byte[] ToByteArray(byte deviceCount)
        {
            var nameBytes = Encoding.UTF8.GetBytes(ClientName + '\0');
            byte[] array = new byte[FullLength];
            Array.Copy(Encoding.UTF8.GetBytes(Signature), 0, array, 0, 4);
            Array.Copy(BitConverter.GetBytes(FullLength), 0, array, 4, 2);
            array[6] = ClientIdentifier;
            array[7] = deviceCount;
            Array.Copy(BitConverter.GetBytes(TransitionDelay), 0, array, 8, 2);
            Array.Copy(BitConverter.GetBytes(ResponseTimeout), 0, array, 10, 2);
            Array.Copy(BitConverter.GetBytes(NextDeviceDelay), 0, array, 12, 4);
            Array.Copy(nameBytes, 0, array, 16, nameBytes.Length);

            return array;
        }
    }

    public class DeviceClient
    {
        public int FullLength { get => SettingsDevice.FullLength + CardData.FullLength; }
        public SettingsDeviceConfig SettingsDevice { get; set; } = new SettingsDeviceConfig();
        public CardDataDevice CardData { get; set; } = new CardDataDevice();
        /// <summary>
        /// Reads the device header, then passes MemoryMapElementCount to the card data parser as
        /// the number of elements to read, starting right after the header.
        /// </summary>
        public CfgResultCode FromByteArray(byte[] bytes, int offset)
        {
            SettingsDevice.FromByteArray(bytes, offset);
            offset += SettingsDevice.FullLength;
            CardData.FromByteArray(bytes, offset, SettingsDevice.MemoryMapElementCount);

            return CfgResultCode.SUCCESS;
        }

        public byte[] ToByteArray()
        {
            // The header's element count is taken from the card data list, so it agrees with the
            // elements written after it.
            return SettingsDevice.ToByteArray((ushort)CardData.ElementCardDataList.Count).Concat(CardData.ToByteArray()).ToArray();
        }
    }

    public class SettingsDeviceConfig
    {
        /// <summary>
        /// 14 header bytes plus both names, each with a terminator. DeviceName "D1" and ObjectName
        /// "O" give "D1\0O\0", which is 5 bytes, so 19 in all.
        /// </summary>
        public ushort FullLength
        {
            get
            {
                var nameBytes = Encoding.UTF8.GetBytes(DeviceName + '\0' + ObjectName + '\0');
                return (ushort)(14 + nameBytes.Length);
            }
        }
        public string Signature { get; set; } = "MbDv";
        public ushort DeviceID { get; set; }
        public byte DeviceAddress { get; set; }
        public byte SyncMethodCode { get; set; }
        public ushort MemoryMapElementCount { get; set; }
        public ushort TimeOutDevice { get; set; } = 1000;
        public string DeviceName { get; set; } = "";
        public string ObjectName { get; set; } = "";

        /// <summary>
        /// Layout from offset: 0–3 signature, 4–5 total length, 6–7 device ID, 8 address, 9 sync
        /// method code, 10–11 element count, 12–13 timeout, then the two null-terminated names.
        /// </summary>
        public CfgResultCode FromByteArray(byte[] bytes, int offset)
        {
            Signature = Encoding.UTF8.GetString(bytes, offset, 4);
            DeviceID = BitConverter.ToUInt16(bytes, offset + 6);
            DeviceAddress = bytes[offset + 8];
            SyncMethodCode = bytes[offset + 9];
            MemoryMapElementCount = BitConverter.ToUInt16(bytes, offset + 10);
            TimeOutDevice = BitConverter.ToUInt16(bytes, offset + 12);

            var byteCount = BitConverter.ToUInt16(bytes, 4 + offset); // Length field
            // The final terminator is left out of the read so the split yields the two names. With
            // length 19 it reads 4 bytes, "D1\0O", which splits into "D1" and "O".
            var names = Encoding.UTF8.GetString(bytes, 14 + offset, byteCount - 14 - 1).Split('\0');
            DeviceName = names[0];
            ObjectName = names[1];

            return CfgResultCode.SUCCESS;
        }

        public byte[] ToByteArray(ushort memoryMapCount)
        {
            var nameBytes = Encoding.UTF8.GetBytes(DeviceName + '\0' + ObjectName + '\0');
            byte[] array = new byte[FullLength];
            Array.Copy(Encoding.UTF8.GetBytes(Signature), 0, array, 0, 4);
            Array.Copy(BitConverter.GetBytes(FullLength), 0, array, 4, 2);
            Array.Copy(BitConverter.GetBytes(DeviceID), 0, array, 6, 2);
            array[8] = DeviceAddress;  //  Device Address
            array[9] = SyncMethodCode;  // MethodCode
            Array.Copy(BitConverter.GetBytes(memoryMapCount), 0, array, 10, 2);
            Array.Copy(BitConverter.GetBytes(TimeOutDevice), 0, array, 12, 2);
            Array.Copy(nameBytes, 0, array, 14, nameBytes.Length);
            return array;
        }
    }

    public class CardDataDevice
    {
        public SuspendableObservableCollection<ICardDataElement> ElementCardDataList { get; set; } = new SuspendableObservableCollection<ICardDataElement>();
        /// <summary>
        /// Computed by serializing each element with the same argument ToByteArray uses, so the
        /// buffer allocated there fits what is copied into it.
        /// </summary>
        public int FullLength
        {
            get
            {
                var sum = 0;
                foreach (var data in ElementCardDataList)
                {
                    sum += data.ToByteArray(1).Length;
                }
                return sum;
            }
        }

        /// <summary>
        /// Replaces the list with countCardDataElements elements. Each element starts with a type
        /// byte (1 TS, 2 TI, 3 TU, 4 TS2), which is read here without advancing. The element's
        /// FromByteArray receives the offset by ref, and the next iteration reads its type byte
        /// from wherever that call leaves it.
        /// </summary>
        public CfgResultCode FromByteArray(byte[] bytes, int offset, int countCardDataElements)
        {

            // Notifications stay suspended while the list is cleared and refilled. If an element
            // throws, ResumeNotifications is not reached.
            ElementCardDataList.SuspendNotifications();
            ElementCardDataList.Clear();
            for (int i = 0; i < countCardDataElements; ++i)
            {
                var typeElement = bytes[offset];
                switch (typeElement)
                {
                    case 1:
                        var tsElement = new TSElement();
                        tsElement.FromByteArray(bytes, ref offset, 1);
                        ElementCardDataList.Add(tsElement);
                        break;

                    case 2:
                        var tiElement = new TIElement();
                        tiElement.FromByteArray(bytes, ref offset, 1);
                        ElementCardDataList.Add(tiElement);
                        break;
                    case 3:
                        var tuElement = new TUElement();
                        tuElement.FromByteArray(bytes, ref offset, 1);
                        ElementCardDataList.Add(tuElement);
                        break;
                    case 4:
                        var ts2Element = new TS2Element();
                        ts2Element.FromByteArray(bytes, ref offset, 1);
                        ElementCardDataList.Add(ts2Element);
                        break;
                }
            }
            ElementCardDataList.ResumeNotifications();
            return CfgResultCode.SUCCESS;
        }

        public byte[] ToByteArray()
        {
            byte[] array = new byte[FullLength];

            var offset = 0;
            foreach (var element in ElementCardDataList)
            {
                var bytes = element.ToByteArray(1);
                bytes.CopyTo(array, offset);
                offset += bytes.Length;
            }

            return array;
        }

        /// <summary>
        /// Fills a new collection with CopyElement of each element, in order, and leaves this list
        /// untouched.
        /// </summary>
        public SuspendableObservableCollection<ICardDataElement> CloneCardData()
        {
            SuspendableObservableCollection<ICardDataElement> copyCardData = new SuspendableObservableCollection<ICardDataElement> ();
            foreach (var cardData in ElementCardDataList) 
            {
                copyCardData.Add(cardData.CopyElement());
            }
            return copyCardData;
        }
    }
}
