/*
 * Serialises and copies the card data elements that a device holds. All four element kinds share
 * one byte layout through CardDataLayout: TS and TI hold a list of TeleElement identifiers, TU and
 * TS2 hold a single identifier, and the kinds differ only in the type code they write (1 to 4).
 * Reading advances a shared offset by the element's stored length, so elements can be read one
 * after another from one buffer. CopyElement builds new identifier objects, so a copy shares no
 * mutable state with its source.
 */
using DeviceConfiguration;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Configuration.Sections
{
    public interface ICardDataElement
    {
        byte[] ToByteArray(int version);
        ICardDataElement CopyElement();
    }

    public class TeleElement
    {
        public uint SignalIdentifier { get; set; }
    }

    // Layout of every element: byte 0 type code, bytes 1-2 full length, then one uint per identifier.
    internal static class CardDataLayout
    {
        private const int HeaderLength = 3;

        /// <summary>
        /// Example: two identifiers give length 3 + 2·4 = 11, written as the type code in byte 0
        /// and the 16-bit value 11 in bytes 1–2. BitConverter uses the machine's byte order for the
        /// length and for each identifier. The ushort cast caps an element at 16383 identifiers (3
        /// + 16383·4 = 65535).
        /// </summary>
        public static byte[] ToByteArray(byte typeCode, IEnumerable<uint> identifiers)
        {
            var ids = identifiers.ToArray();
            var fullLength = (ushort)(HeaderLength + ids.Length * 4);
            byte[] array = new byte[fullLength];
            array[0] = typeCode;
            Array.Copy(BitConverter.GetBytes(fullLength), 0, array, 1, 2);
            for (int i = 0; i < ids.Length; ++i)
            {
                Array.Copy(BitConverter.GetBytes(ids[i]), 0, array, HeaderLength + i * 4, 4);
            }
            return array;
        }

        /// <summary>
        /// Byte 0 is skipped, not checked, so the caller must already know the element's kind. The
        /// identifier count comes from the stored length, e.g. 11 gives (11 - 3) / 4 = 2, and
        /// integer division drops any 1 to 3 extra bytes. The offset then moves past the whole
        /// element, so the next one starts right after it.
        /// </summary>
        public static uint[] FromByteArray(byte[] bytes, ref int offset)
        {
            var fullLength = BitConverter.ToUInt16(bytes, offset + 1);
            var ids = new uint[(fullLength - HeaderLength) / 4];
            for (int i = 0; i < ids.Length; ++i)
            {
                ids[i] = BitConverter.ToUInt32(bytes, offset + HeaderLength + i * 4);
            }
            offset += fullLength;
            return ids;
        }

        public static ObservableCollection<TeleElement> ToTeleElements(IEnumerable<uint> identifiers)
        {
            return new ObservableCollection<TeleElement>(identifiers.Select(id => new TeleElement { SignalIdentifier = id }));
        }
    }

    public class TSElement : ICardDataElement
    {
        public ObservableCollection<TeleElement> TeleElements { get; set; } = new ObservableCollection<TeleElement>();

        public CfgResultCode FromByteArray(byte[] bytes, ref int offset, int version)
        {
            TeleElements = CardDataLayout.ToTeleElements(CardDataLayout.FromByteArray(bytes, ref offset));
            return CfgResultCode.SUCCESS;
        }

        public byte[] ToByteArray(int version)
        {
            return CardDataLayout.ToByteArray(1, TeleElements.Select(r => r.SignalIdentifier));
        }

        public ICardDataElement CopyElement()
        {
            // New TeleElement objects are made, so changing an identifier in the copy leaves this
            // element unchanged.
            return new TSElement { TeleElements = CardDataLayout.ToTeleElements(TeleElements.Select(r => r.SignalIdentifier)) };
        }
    }

    public class TIElement : ICardDataElement
    {
        public ObservableCollection<TeleElement> TeleElements { get; set; } = new ObservableCollection<TeleElement>();

        public CfgResultCode FromByteArray(byte[] bytes, ref int offset, int version)
        {
            TeleElements = CardDataLayout.ToTeleElements(CardDataLayout.FromByteArray(bytes, ref offset));
            return CfgResultCode.SUCCESS;
        }

        public byte[] ToByteArray(int version)
        {
            return CardDataLayout.ToByteArray(2, TeleElements.Select(r => r.SignalIdentifier));
        }

        public ICardDataElement CopyElement()
        {
            return new TIElement { TeleElements = CardDataLayout.ToTeleElements(TeleElements.Select(r => r.SignalIdentifier)) };
        }
    }

    public class TUElement : ICardDataElement
    {
        public uint SignalIdentifiers { get; set; }

        public CfgResultCode FromByteArray(byte[] bytes, ref int offset, int version)
        {
            // Only the first identifier is kept. An element whose length leaves room for no
            // identifier makes [0] throw IndexOutOfRangeException.
            SignalIdentifiers = CardDataLayout.FromByteArray(bytes, ref offset)[0];
            return CfgResultCode.SUCCESS;
        }

        public byte[] ToByteArray(int version)
        {
            return CardDataLayout.ToByteArray(3, new[] { SignalIdentifiers });
        }

        public ICardDataElement CopyElement()
        {
            return new TUElement { SignalIdentifiers = SignalIdentifiers };
        }
    }

    public class TS2Element : ICardDataElement
    {
        public uint SignalIdentifiers { get; set; }

        public CfgResultCode FromByteArray(byte[] bytes, ref int offset, int version)
        {
            SignalIdentifiers = CardDataLayout.FromByteArray(bytes, ref offset)[0];
            return CfgResultCode.SUCCESS;
        }

        public byte[] ToByteArray(int version)
        {
            return CardDataLayout.ToByteArray(4, new[] { SignalIdentifiers });
        }

        public ICardDataElement CopyElement()
        {
            return new TS2Element { SignalIdentifiers = SignalIdentifiers };
        }
    }
}
