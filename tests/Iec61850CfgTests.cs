/*
 * Tests that an Iec61850Cfg section written with version 1 reads back its name, settings and file
 * bytes from inside a larger buffer, and that altered header values make reading throw.
 */
using Configuration.Sections;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DeviceConfiguration.Tests
{
    public class Iec61850CfgTests
    {
        private static Iec61850Cfg Sample()
        {
            return new Iec61850Cfg
            {
                OriginalFileName = "station.cid",
                IsProfileActive = 0,
                ModeWork = 2,
                FileData = new byte[] { 0x3C, 0x53, 0x43, 0x4C, 0x3E, 0x00, 0xFF }
            };
        }

        [Fact]
        public void WrittenSectionReadsBackAtOffsetAndNotifies()
        {
            // Three bytes before the section and one after it check that reading honours offset
            // and size: offset 3 with size length − 4 covers exactly the written bytes.
            var bytes = new byte[] { 9, 9, 9 }.Concat(Sample().ToByteArray(1)).Concat(new byte[] { 7 }).ToArray();
            var read = new Iec61850Cfg();
            var changed = new List<string>();
            read.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            read.FromByteArray(1, bytes, 3, bytes.Length - 4);

            Assert.Equal("station.cid", read.OriginalFileName);
            Assert.Equal(0, read.IsProfileActive);
            Assert.Equal(2, read.ModeWork);
            Assert.Equal(Sample().FileData, read.FileData);
            // The test expects a single notification with a null property name, which by
            // convention means all properties changed, instead of one event per field.
            Assert.Equal(new string[] { null }, changed);
        }

        [Fact]
        public void HeaderRunningPastTheArrayIsRefused()
        {
            var bytes = Sample().ToByteArray(1);
            var longFile = (byte[])bytes.Clone();
            // One copy gets 1000 in bytes 0–3 and the other gets 1000 in bytes 4–5; the test
            // expects reading either one to throw.
            BitConverter.GetBytes(1000u).CopyTo(longFile, 0);
            var farOffset = (byte[])bytes.Clone();
            BitConverter.GetBytes((ushort)1000).CopyTo(farOffset, 4);

            Assert.Throws<ArgumentOutOfRangeException>(() => new Iec61850Cfg().FromByteArray(1, longFile, 0, longFile.Length));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Iec61850Cfg().FromByteArray(1, farOffset, 0, farOffset.Length));
        }
    }
}
