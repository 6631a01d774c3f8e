/*
 * Holds the Modbus client section as a list of clients and converts it to and from those clients'
 * bytes laid end to end. On top of the list it answers lookups by signal identifier for element
 * types 1 to 4 (TS, TI, TU, TS2). It keeps a map from identifier to element, plus per-type
 * identifier sets with and without bits 8–15 masked. These caches are built lazily and rebuilt
 * only after InvalidateCache, which loading, moving a device and clearing identifiers call. Edits
 * made directly to the lists leave the caches stale until it is called.
 */
using DeviceConfiguration;
using DeviceConfiguration.Sections;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Configuration.Sections
{
    public class ModbusCli : IBodySection
    {
        public uint Version { get; set; } = 1;
        public ObservableCollection<ClientModbus> ClientModbusList { get; set; } = new ObservableCollection<ClientModbus>();

        /// <summary>
        /// Per-type identifier sets keyed by type number. The second dictionary holds the masked
        /// variants.
        /// </summary>
        private Dictionary<int, HashSet<uint>> _cachedIdentifiers = new Dictionary<int, HashSet<uint>>();
        private Dictionary<int, HashSet<uint>> _cachedIdentifiersWithoutYY = new Dictionary<int, HashSet<uint>>();

        /// <summary>
        /// Starts dirty so the first request builds the sets.
        /// </summary>
        private bool _cacheDirty = true;
        private bool _cacheDirtyWithoutYY = true;
        public ModbusCli(uint version = 1)
        {
            Version = version;
        }
        public ModbusCli(uint address, uint version)
        {
            Version = version;
        }
        /// <summary>
        /// Clears the list, then parses clients back to back until size bytes are consumed,
        /// measuring each by re-serializing it. A size of 0 leaves the list empty.
        /// </summary>
        public CfgResultCode FromByteArray(uint version, byte[] bytes, int offset, int size)
        {
            ClientModbusList.Clear();

            var length = 0;
            while(length < size)
            {
                ClientModbus modbusClient = new ClientModbus();
                modbusClient.FromByteArray(bytes, offset + length);
                ClientModbusList.Add(modbusClient);
                length += modbusClient.ToByteArray().Length;
            }
            InvalidateCache();
            return CfgResultCode.SUCCESS;
        }
        /// <summary>
        /// Writes clients in list order with nothing between them, which is the form FromByteArray
        /// reads back.
        /// </summary>
        public byte[] ToByteArray(uint version)
        {
            List<byte> listBytes = new List<byte>();
            foreach (var client in ClientModbusList)
            {
                listBytes.AddRange(client.ToByteArray());
            }
            return listBytes.ToArray();
        }
        public uint GetVersion()
        {
            return Version;
        }
        public static ModbusCli GetDefaultConfig(uint version = 1)
        {
            ModbusCli config = new ModbusCli(version);
            // The loop runs once, giving a single client with identifier 1 and no devices.
            for (int i = 0; i < 1; ++i)
            {
                ClientModbus client = new ClientModbus();
                client.CommonSettingsClient.ClientIdentifier = (byte)(i + 1);
                config.ClientModbusList.Add(client);
            }
            return config;
        }
        /// <summary>
        /// Moves the device object between the first clients that have the two identifiers. If no
        /// client has identifierOld, the device is only added. If none has identifierNew, it is
        /// only removed. If both identifiers name the same client, the device ends up at the end of
        /// that client's list.
        /// </summary>
        public void ChangeClientDevice(DeviceClient deviceClient, byte identifierOld, byte identifierNew)
        {
            var clientOld = ClientModbusList.FirstOrDefault(r => r.CommonSettingsClient.ClientIdentifier == identifierOld);
            var clientNew = ClientModbusList.FirstOrDefault(r => r.CommonSettingsClient.ClientIdentifier == identifierNew);
            if (clientOld != null)
            {
                clientOld.DeviceClientList.Remove(deviceClient);
            }
            if (clientNew != null)
            {
                clientNew.DeviceClientList.Add(deviceClient);
            }
            InvalidateCache();
        }

        private bool _isSignalIdCacheBuilt = false;
        /// <summary>
        /// Maps each signal identifier to the element that holds it, so a TS or TI element appears
        /// once per tele element. When identifiers repeat, the element visited last wins.
        /// </summary>
        private Dictionary<uint, ICardDataElement> _signalIdCache = new Dictionary<uint, ICardDataElement>();

        private void BuildSignalIdCache()
        {
            _signalIdCache.Clear();

            foreach (var client in ClientModbusList)
            {
                foreach (var device in client.DeviceClientList)
                {
                    foreach (var cardData in device.CardData.ElementCardDataList)
                    {
                        switch (cardData)
                        {
                            case TSElement ts:
                                foreach (var teleSig in ts.TeleElements)
                                {
                                    _signalIdCache[teleSig.SignalIdentifier] = ts;
                                }
                                break;

                            case TIElement ti:
                                foreach (var teleSig in ti.TeleElements)
                                {
                                    _signalIdCache[teleSig.SignalIdentifier] = ti;
                                }
                                break;

                            case TUElement tu:
                                _signalIdCache[tu.SignalIdentifiers] = tu;
                                break;
                            case TS2Element ts2:
                                _signalIdCache[ts2.SignalIdentifiers] = ts2;
                                break;
                        }
                    }
                }
            }

            _isSignalIdCacheBuilt = true;
        }
        /// <summary>
        /// Builds the map on first use after invalidation, then answers by dictionary lookup. An
        /// unknown identifier yields null.
        /// </summary>
        public ICardDataElement GetCardDataByID(uint identifier)
        {
            if (!_isSignalIdCacheBuilt)
                BuildSignalIdCache();

            return _signalIdCache.TryGetValue(identifier, out var value) ? value : null;
        }

        /// <summary>
        /// Scans the list directly instead of using the cache, and returns the first match in
        /// client, device, element order along with the device that owns it. When identifiers
        /// repeat, this can differ from GetCardDataByID, which keeps the last match. Each continue
        /// skips to the next element of the innermost loop.
        /// </summary>
        public ICardDataElement GetCardDataByIDWithOtherData(uint identifier, out DeviceClient deviceClientOut)
        {
            deviceClientOut = null;
            foreach (var client in ClientModbusList)
            {
                foreach (var device in client.DeviceClientList)
                {
                    foreach (var cardData in device.CardData.ElementCardDataList)
                    {
                        switch (cardData)
                        {
                            case TSElement ts:
                                if (!ts.TeleElements.Any(r => r.SignalIdentifier == identifier)) continue;
                                deviceClientOut = device;
                                return ts;

                            case TIElement ti:
                                if (!ti.TeleElements.Any(r => r.SignalIdentifier == identifier)) continue;
                                deviceClientOut = device;
                                return ti;

                            case TUElement tu:
                                if (tu.SignalIdentifiers != identifier) continue;
                                deviceClientOut = device;
                                return tu;
                            case TS2Element ts2:
                                if (ts2.SignalIdentifiers != identifier) continue;
                                deviceClientOut = device;
                                return ts2;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Type uses the element type byte's numbering: 1 TS, 2 TI, 3 TU, 4 TS2. Any other number
        /// yields an empty set.
        /// </summary>
        public bool CheckIdentifierInConfigFromMBServ(int type, uint signalIdentifier)
        {
            return GetHashSetByType(type).Contains(signalIdentifier);
        }

        public HashSet<uint> GetHashSetByType(int type)
        {
            // One dirty flag serves all types, so building one type clears it. Other types are
            // still rebuilt because InvalidateCache also empties the dictionary, leaving their
            // keys missing.
            if (_cacheDirty || !_cachedIdentifiers.ContainsKey(type))
            {
                var identifiers = new HashSet<uint>();

                foreach (var client in ClientModbusList)
                {
                    foreach (var device in client.DeviceClientList)
                    {
                        foreach (var cardData in device.CardData.ElementCardDataList)
                        {
                            if (type == 1 && cardData is TSElement ts)
                            {
                                foreach (var teleSig in ts.TeleElements)
                                {
                                    identifiers.Add(teleSig.SignalIdentifier);
                                }
                            }
                            else if (type == 2 && cardData is TIElement ti)
                            {
                                foreach (var teleSig in ti.TeleElements)
                                {
                                    identifiers.Add(teleSig.SignalIdentifier);
                                }
                            }
                            else if (type == 3 && cardData is TUElement tu)
                            {
                                identifiers.Add(tu.SignalIdentifiers);
                            }
                            else if (type == 4 && cardData is TS2Element ts2)
                            {
                                identifiers.Add(ts2.SignalIdentifiers);
                            }
                        }
                    }
                }

                _cachedIdentifiers[type] = identifiers;
                _cacheDirty = false;
            }

            // Returns the cached set itself, so a caller that changes it changes the cache until
            // the next invalidation.
            return _cachedIdentifiers[type];
        }
        /// <summary>
        /// Works like GetHashSetByType, but clears bits 8–15 of each identifier, so identifiers
        /// that differ only in that byte collapse together. For example, 0x12345678 and 0x1234AB78
        /// both become 0x12340078.
        /// </summary>
        public HashSet<uint> GetHashSetByTypeWithoutYY(int type)
        {
            if (_cacheDirtyWithoutYY || !_cachedIdentifiersWithoutYY.ContainsKey(type))
            {
                var identifiers = new HashSet<uint>();

                foreach (var client in ClientModbusList)
                {
                    foreach (var device in client.DeviceClientList)
                    {
                        foreach (var cardData in device.CardData.ElementCardDataList)
                        {
                            if (type == 1 && cardData is TSElement ts)
                            {
                                foreach (var teleSig in ts.TeleElements)
                                {
                                    identifiers.Add(teleSig.SignalIdentifier & 0xFFFF00FF);
                                }
                            }
                            else if (type == 2 && cardData is TIElement ti)
                            {
                                foreach (var teleSig in ti.TeleElements)
                                {
                                    identifiers.Add(teleSig.SignalIdentifier & 0xFFFF00FF);
                                }
                            }
                            else if (type == 3 && cardData is TUElement tu)
                            {
                                identifiers.Add(tu.SignalIdentifiers & 0xFFFF00FF);
                            }
                            else if (type == 4 && cardData is TS2Element ts2)
                            {
                                identifiers.Add(ts2.SignalIdentifiers & 0xFFFF00FF);
                            }
                        }
                    }
                }

                _cachedIdentifiersWithoutYY[type] = identifiers;
                _cacheDirtyWithoutYY = false;
            }
            return _cachedIdentifiersWithoutYY[type];
        }
        /// <summary>
        /// Sets the signal identifiers of all TS, TI, TU and TS2 elements to zero, then invalidates
        /// the caches so lookups see the zeroed values.
        /// </summary>
        public void ClearIDs()
        {
            foreach (var client in ClientModbusList)
            {
                foreach (var device in client.DeviceClientList)
                {
                    foreach (var cardData in device.CardData.ElementCardDataList)
                    {
                        switch (cardData)
                        {
                            case TSElement ts:
                                foreach (var teleSig in ts.TeleElements)
                                {
                                    teleSig.SignalIdentifier = 0;
                                }
                                break;

                            case TIElement ti:
                                foreach (var teleSig in ti.TeleElements)
                                {
                                    teleSig.SignalIdentifier = 0;
                                }
                                break;

                            case TUElement tu:
                                tu.SignalIdentifiers = 0;
                                break;
                            case TS2Element ts2:
                                ts2.SignalIdentifiers = 0;
                                break;
                        }
                    }
                }
            }
            InvalidateCache();
        }

        /// <summary>
        /// Resets both dirty flags and the map's built flag and drops the cached sets, so every
        /// later lookup rebuilds from the current list.
        /// </summary>
        public void InvalidateCache()
        {
            _isSignalIdCacheBuilt = false;
            _cacheDirty = true;
            _cacheDirtyWithoutYY = true ;
            _cachedIdentifiers.Clear();
            _cachedIdentifiersWithoutYY.Clear();
        }
    }
}
