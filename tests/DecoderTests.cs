/*
 * Checks the driver's status, equipment, filter-cycle and setup parsers against hand-built
 * payloads, and the bytes of one frame it sends. Each test fills the bytes, parses them and
 * compares the decoded fields with values worked out from the bit layout.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests
{
    public class DecoderTests
    {
        [Fact]
        public void EachParseGivesNullBelowItsMinimumLength()
        {
            // Each array is one byte shorter than the shortest one fed to the same parser below
            // (21, 5, 8 and 6 bytes), and the test expects null rather than a partial result.
            Assert.Null(SOLNOTECBalboaStatus.parse(new byte[20]));
            Assert.Null(SOLNOTECBalboaEquipment.parse(new byte[4]));
            Assert.Null(SOLNOTECBalboaFilterCycles.parse(new byte[7]));
            Assert.Null(SOLNOTECBalboaSetup.parse(new byte[5]));
        }

        [Fact]
        public void StatusLayout()
        {
            byte[] d = new byte[21];
            d[2] = 75;
            d[9] = 0x01;
            // Pumps take two bits each from the low end: 0x1B gives 3, 2, 1, 0 for pumps 1 to 4,
            // and 0xC0 in the next byte gives 3 for pump 8 only.
            d[11] = 0x1B;
            d[12] = 0xC0;
            // 0x02 is the circulation bit, and the blowers take bits 3-2 and 5-4, so 0x08 gives
            // blower 1 speed 2 and 0x10 gives blower 2 speed 1.
            d[13] = 0x02 | 0x08 | 0x10;
            // Lights take two bits each, and the test expects a light to read on when either bit
            // of its pair is set: 0x02 turns on light 1 and 0x40 turns on light 4.
            d[14] = 0x02 | 0x40;
            // Misters use bits 0 to 2 (0x05 gives misters 1 and 3) and aux uses bits 3 to 6 (0x08
            // gives aux 1 and 0x40 gives aux 4).
            d[15] = 0x05 | 0x08 | 0x40;
            d[20] = 77;
            SOLNOTECBalboaStatus s = SOLNOTECBalboaStatus.parse(d);
            Assert.Equal(new[] { 3, 2, 1, 0, 0, 0, 0, 3 }, s.Pumps);
            Assert.Equal(new[] { true, false, false, true }, s.Lights);
            Assert.Equal(new[] { true, false, true }, s.Misters);
            Assert.Equal(new[] { true, false, false, true }, s.Aux);
            Assert.True(s.isCirculation);
            Assert.Equal(new[] { 2, 1 }, s.Blowers);
            // Byte 9 bit 0 marks Celsius, so the raw values count half degrees: 75 is 37.5 and 77
            // is 38.5.
            Assert.Equal((37.5, 38.5, 75, 77), (s.Temperature, s.Target, s.CurrentRaw, s.TargetRaw));
            // 0xFF in byte 2 stands for no reading and gives null, while with Celsius cleared the
            // target 77 is read as whole degrees.
            d[2] = 0xFF;
            d[9] = 0;
            s = SOLNOTECBalboaStatus.parse(d);
            Assert.Equal((null, 77.0, null, 77), (s.Temperature, s.Target, s.CurrentRaw, s.TargetRaw));
        }

        [Fact]
        public void EquipmentLayout()
        {
            // 0x46 gives pumps 5 to 8 as 2, 1, 0, 1. Bit 6 of 0x40 is light 2. 0x89 gives blowers
            // 1 and 2 and sets circulation with bit 7. 0x21 gives aux 1 from bit 0 and mister 2
            // from bit 5.
            SOLNOTECBalboaEquipment e = SOLNOTECBalboaEquipment.parse(new byte[] { 0x1B, 0x46, 0x40, 0x89, 0x21 });
            Assert.Equal(new[] { 3, 2, 1, 0, 2, 1, 0, 1 }, e.Pumps);
            Assert.Equal(new[] { false, true, false, false }, e.Lights);
            Assert.Equal(new[] { 1, 2 }, e.Blowers);
            Assert.True(e.hasCirculation);
            Assert.Equal(new[] { true, false, false, false }, e.Aux);
            Assert.Equal(new[] { false, true, false }, e.Misters);
        }

        [Fact]
        public void FilterCyclesAndSetup()
        {
            // The fifth byte holds the hour of cycle 2 in its low seven bits and the enable flag
            // in its top bit: 0x88 is enabled at 8, and 0x08 below is the same hour disabled.
            SOLNOTECBalboaFilterCycles f = SOLNOTECBalboaFilterCycles.parse(new byte[] { 20, 0, 2, 0, 0x88, 30, 1, 0 });
            Assert.True(f.isEnabled2);
            Assert.Equal((new TimeSpan(20, 0, 0), new TimeSpan(8, 30, 0), new TimeSpan(1, 0, 0)), (f.Start1, f.Start2, f.Length2));
            Assert.False(SOLNOTECBalboaFilterCycles.parse(new byte[] { 20, 0, 2, 0, 0x08, 30, 1, 0 }).isEnabled2);
            // The first two setup bytes go unchecked, and the next four are read in order as low
            // minimum, low maximum, high minimum and high maximum.
            SOLNOTECBalboaSetup setup = SOLNOTECBalboaSetup.parse(new byte[] { 1, 2, 50, 85, 70, 104 });
            Assert.Equal((50, 85, 70, 104), (setup.LowMin, setup.LowMax, setup.HighMin, setup.HighMax));
        }

        [Fact]
        public void SendFramesWithTheChecksum()
        {
            List<string> lines = new List<string>();
            using SOLNOTECBalboa spa = new SOLNOTECBalboa { onConsole = lines.Add };
            spa.send(0x04);
            // 05 counts the bytes from the length byte through the checksum 77, and the trailing
            // 7E is left out of that count.
            Assert.Contains(lines, line => line.EndsWith("-> 7E 05 0A BF 04 77 7E"));
        }
    }
}
