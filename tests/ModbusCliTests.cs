/*
 * Tests the Modbus client configuration with a two-client sample: a byte round trip, a single
 * Reset while card data is read, the default configuration, moving a device between clients,
 * identifier lookups, per-type identifier sets, ClearIDs and card data cloning. Round trips go
 * through ReadBack, which shifts the bytes by two, so each one also checks the offset argument.
 */
using Configuration.Sections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Xunit;

namespace DeviceConfiguration.Tests
{
    public class ModbusCliTests
    {
        /// <summary>
        /// Wraps the identifiers in new TeleElement objects, so each sample element owns its own
        /// list.
        /// </summary>
        private static ObservableCollection<TeleElement> Tele(params uint[] ids)
        {
            return new ObservableCollection<TeleElement>(ids.Select(id => new TeleElement { SignalIdentifier = id }));
        }

        /// <summary>
        /// Builds a device named after the argument, with object name "&lt;name&gt; bay" and
        /// address 17, and adds the elements in the given order; the round-trip tests expect that
        /// order to be kept.
        /// </summary>
        private static DeviceClient Device(string name, params ICardDataElement[] elements)
        {
            var device = new DeviceClient();
            device.SettingsDevice.DeviceName = name;
            device.SettingsDevice.ObjectName = name + " bay";
            device.SettingsDevice.DeviceAddress = 17;
            foreach (var element in elements)
            {
                device.CardData.ElementCardDataList.Add(element);
            }
            return device;
        }

        // Two clients; the first device holds all four kinds, the second one a TS and a TU.
        private static ModbusCli Sample()
        {
            var config = new ModbusCli();
            var north = new ClientModbus();
            north.CommonSettingsClient.ClientIdentifier = 1;
            north.CommonSettingsClient.ClientName = "North";
            north.DeviceClientList.Add(Device("Meter", new TSElement { TeleElements = Tele(0x01001101, 0x01002201) },
                new TIElement { TeleElements = Tele(0x02001101, 0x02002201, 0x02003301) },
                new TUElement { SignalIdentifiers = 0x03001101 }, new TS2Element { SignalIdentifiers = 0x04001101 }));
            var south = new ClientModbus();
            south.CommonSettingsClient.ClientIdentifier = 2;
            south.CommonSettingsClient.ClientName = "South";
            south.CommonSettingsClient.ResponseTimeout = 750;
            south.DeviceClientList.Add(Device("Relay", new TSElement { TeleElements = Tele(0x01004401) }, new TUElement { SignalIdentifiers = 0x03004401 }));
            config.ClientModbusList.Add(north);
            config.ClientModbusList.Add(south);
            return config;
        }

        private static ModbusCli ReadBack(ModbusCli config)
        {
            var bytes = config.ToByteArray(1);
            var read = new ModbusCli();
            // Two 0xEE bytes go before the section and offset 2 is passed, so a reader that
            // ignored the offset would decode the wrong bytes; size is the section's own length.
            read.FromByteArray(1, new byte[] { 0xEE, 0xEE }.Concat(bytes).ToArray(), 2, bytes.Length);
            return read;
        }

        [Fact]
        public void WrittenConfigReadsBackTheSame()
        {
            var config = Sample();
            var read = ReadBack(config);

            Assert.Equal(new[] { "North", "South" }, read.ClientModbusList.Select(r => r.CommonSettingsClient.ClientName));
            Assert.Equal(750, read.ClientModbusList[1].CommonSettingsClient.ResponseTimeout);
            var meter = read.ClientModbusList[0].DeviceClientList.Single();
            Assert.Equal("Meter bay", meter.SettingsDevice.ObjectName);
            Assert.Equal(17, meter.SettingsDevice.DeviceAddress);
            // Element kinds and their order must survive, so type codes and per-element lengths
            // have to be read correctly for all four kinds.
            Assert.Equal(new[] { typeof(TSElement), typeof(TIElement), typeof(TUElement), typeof(TS2Element) },
                meter.CardData.ElementCardDataList.Select(r => r.GetType()));
            Assert.Equal(new uint[] { 0x02001101, 0x02002201, 0x02003301 },
                ((TIElement)meter.CardData.ElementCardDataList[1]).TeleElements.Select(r => r.SignalIdentifier));
            Assert.Equal(0x04001101u, ((TS2Element)meter.CardData.ElementCardDataList[3]).SignalIdentifiers);
            // Type 1 collects TS identifiers across both clients; 0x01004401 comes from the South
            // relay. Sorting makes the comparison independent of set order.
            Assert.Equal(new uint[] { 0x01001101, 0x01002201, 0x01004401 }, read.GetHashSetByType(1).OrderBy(r => r));
            Assert.Equal(new uint[] { 0x03001101, 0x03004401 }, read.GetHashSetByType(3).OrderBy(r => r));
            // Rewriting the read configuration must give identical bytes, which catches any field
            // dropped or reordered on either side.
            Assert.Equal(config.ToByteArray(1), read.ToByteArray(1));
        }

        [Fact]
        public void ReadingCardDataRaisesOneReset()
        {
            var device = Sample().ClientModbusList[0].DeviceClientList[0];
            var bytes = device.ToByteArray();
            var read = new DeviceClient();
            var actions = new List<NotifyCollectionChangedAction>();
            // Recording the actions checks that the four elements added while reading raise one
            // Reset and not four Add events.
            read.CardData.ElementCardDataList.CollectionChanged += (s, e) => actions.Add(e.Action);

            read.FromByteArray(bytes, 0);

            Assert.Equal(4, read.CardData.ElementCardDataList.Count);
            Assert.Equal(new[] { NotifyCollectionChangedAction.Reset }, actions);
        }

        [Fact]
        public void DefaultConfigHasOneClientThatReadsBack()
        {
            var read = ReadBack(ModbusCli.GetDefaultConfig());

            Assert.Equal(1, read.ClientModbusList.Single().CommonSettingsClient.ClientIdentifier);
            Assert.Empty(read.ClientModbusList[0].DeviceClientList);
        }

        [Fact]
        public void ChangeClientDeviceMovesTheDevice()
        {
            var config = Sample();
            var meter = config.ClientModbusList[0].DeviceClientList[0];

            // Arguments 1 and 2 pick the North and South clients. The meter is expected at the end
            // of South's list, after Relay, and it must still be there after a round trip.
            config.ChangeClientDevice(meter, 1, 2);

            Assert.Empty(config.ClientModbusList[0].DeviceClientList);
            Assert.Equal(new[] { "Relay", "Meter" }, config.ClientModbusList[1].DeviceClientList.Select(r => r.SettingsDevice.DeviceName));
            Assert.Equal(2, ReadBack(config).ClientModbusList[1].DeviceClientList.Count);
        }

        [Fact]
        public void LookupsFindTheElementOfEachKind()
        {
            var config = Sample();
            var meter = config.ClientModbusList[0].DeviceClientList[0];
            var elements = meter.CardData.ElementCardDataList;

            // Assert.Same checks that the element object itself is returned, not a copy.
            // 0x01002201 is the second TS identifier, so every list entry has to be searched, not
            // just the first.
            Assert.Same(elements[0], config.GetCardDataByID(0x01002201));
            Assert.Same(elements[1], config.GetCardDataByID(0x02003301));
            Assert.Same(elements[2], config.GetCardDataByID(0x03001101));
            Assert.Same(elements[3], config.GetCardDataByID(0x04001101));
            Assert.Null(config.GetCardDataByID(0x05000000));

            foreach (var id in new uint[] { 0x01001101, 0x02002201, 0x03001101, 0x04001101 })
            {
                // The out parameter must name the owning device. For an unknown identifier, both
                // the result and the device are expected to be null.
                Assert.NotNull(config.GetCardDataByIDWithOtherData(id, out var device));
                Assert.Same(meter, device);
            }
            Assert.IsType<TUElement>(config.GetCardDataByIDWithOtherData(0x03004401, out var relay));
            Assert.Equal("Relay", relay.SettingsDevice.DeviceName);
            Assert.Null(config.GetCardDataByIDWithOtherData(0x05000000, out var none));
            Assert.Null(none);
        }

        [Fact]
        public void IdentifierSetsHoldOneKindOnly()
        {
            var config = Sample();

            Assert.Equal(new uint[] { 0x02001101, 0x02002201, 0x02003301 }, config.GetHashSetByType(2).OrderBy(r => r));
            Assert.Equal(new uint[] { 0x04001101 }, config.GetHashSetByType(4));
            // The first argument narrows the search to one type, so a TS identifier is not found
            // under type 2.
            Assert.True(config.CheckIdentifierInConfigFromMBServ(1, 0x01004401));
            Assert.False(config.CheckIdentifierInConfigFromMBServ(2, 0x01004401));
            // All three type-1 identifiers are expected to reduce to the single value 0x01000001,
            // and both type-3 ones to 0x03000001, so each set holds one entry per type.
            Assert.Equal(new uint[] { 0x01000001 }, config.GetHashSetByTypeWithoutYY(1));
            Assert.Equal(new uint[] { 0x03000001 }, config.GetHashSetByTypeWithoutYY(3));
        }

        [Fact]
        public void ClearIdsZeroesEveryIdentifier()
        {
            var config = Sample();
            Assert.NotNull(config.GetCardDataByID(0x01001101));
            Assert.Contains(0x03004401u, config.GetHashSetByType(3));

            config.ClearIDs();

            // After ClearIDs every identifier is 0, so an old identifier no longer matches and
            // each type's set holds only 0.
            Assert.Null(config.GetCardDataByID(0x01001101));
            Assert.Equal(new uint[] { 0 }, config.GetHashSetByType(3));
            Assert.All(Enumerable.Range(1, 4), type => Assert.Equal(new uint[] { 0 }, config.GetHashSetByTypeWithoutYY(type)));
        }

        [Fact]
        public void ClonedCardDataIsIndependent()
        {
            var device = Sample().ClientModbusList[0].DeviceClientList[0];
            var before = device.ToByteArray();

            // Each kind of change is tried on the copy, including editing a TeleElement and
            // clearing a list. The original's bytes must not change, so the clone may share no
            // mutable object with the source.
            var copy = device.CardData.CloneCardData();
            ((TSElement)copy[0]).TeleElements[0].SignalIdentifier = 99;
            ((TIElement)copy[1]).TeleElements.Clear();
            ((TUElement)copy[2]).SignalIdentifiers = 99;
            ((TS2Element)copy[3]).SignalIdentifiers = 99;

            Assert.Equal(4, copy.Count);
            Assert.Equal(before, device.ToByteArray());
        }
    }
}
