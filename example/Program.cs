/*
 * Builds a small Modbus client configuration in memory, writes it to bytes with version 1, reads
 * those bytes into a fresh ModbusCli and prints what came back: clients, devices, the identifier
 * set of each element type and the kind of element that one identifier finds. It then does the
 * same round trip for an IEC 61850 section wrapping the file named by the first argument.
 */
using Configuration.Sections;
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without a file argument the program prints usage and exits with code 1 before doing
            // any work.
            if (args.Length < 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- FILE");
                return 1;
            }

            var config = ModbusCli.GetDefaultConfig();
            // The default configuration is expected to hold exactly one client, as the tests
            // check, so index 0 is that client.
            var client = config.ClientModbusList[0];
            client.CommonSettingsClient.ClientName = "Client 1";
            var device = new DeviceClient();
            device.SettingsDevice.DeviceName = "Meter";
            device.SettingsDevice.ObjectName = "Substation";
            var ts = new TSElement();
            ts.TeleElements.Add(new TeleElement { SignalIdentifier = 0x01000101 });
            ts.TeleElements.Add(new TeleElement { SignalIdentifier = 0x01000201 });
            var ti = new TIElement();
            ti.TeleElements.Add(new TeleElement { SignalIdentifier = 0x02000101 });
            device.CardData.ElementCardDataList.Add(ts);
            device.CardData.ElementCardDataList.Add(ti);
            // TU and TS2 elements carry one identifier each, set directly, while TS and TI hold
            // lists of TeleElement.
            device.CardData.ElementCardDataList.Add(new TUElement { SignalIdentifiers = 0x03000101 });
            device.CardData.ElementCardDataList.Add(new TS2Element { SignalIdentifiers = 0x04000101 });
            client.DeviceClientList.Add(device);

            var bytes = config.ToByteArray(1);
            var read = new ModbusCli();
            read.FromByteArray(1, bytes, 0, bytes.Length);
            Console.WriteLine($"Modbus client section: {bytes.Length} bytes");
            foreach (var readClient in read.ClientModbusList)
            {
                Console.WriteLine($"client {readClient.CommonSettingsClient.ClientIdentifier} '{readClient.CommonSettingsClient.ClientName}'");
                foreach (var readDevice in readClient.DeviceClientList)
                {
                    Console.WriteLine($"  device '{readDevice.SettingsDevice.DeviceName}' at '{readDevice.SettingsDevice.ObjectName}'");
                }
            }
            // Types 1 to 4 are the type codes that TS, TI, TU and TS2 write, in that order.
            for (int type = 1; type <= 4; ++type)
            {
                foreach (var id in read.GetHashSetByType(type))
                {
                    Console.WriteLine($"type {type} signal 0x{id:X8}");
                }
            }
            // 0x02000101 was put in the TI element above, so the lookup is expected to return that
            // element.
            Console.WriteLine($"GetCardDataByID(0x02000101) finds a {read.GetCardDataByID(0x02000101).GetType().Name}");

            var iec = new Iec61850Cfg { OriginalFileName = Path.GetFileName(args[0]), FileData = File.ReadAllBytes(args[0]) };
            var iecBytes = iec.ToByteArray(1);
            var readIec = new Iec61850Cfg();
            readIec.FromByteArray(1, iecBytes, 0, iecBytes.Length);
            Console.WriteLine($"IEC 61850 section: file '{readIec.OriginalFileName}', {readIec.FileLength} bytes");
            return 0;
        }
    }
}
