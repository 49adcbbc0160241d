using System;
using Xunit;

namespace ObleRia.Tests
{
    /// <summary>
    /// The heartbeat and current output frames byte for byte; the CRCs were computed apart
    /// from this code (CRC-CCITT, polynomial 0x1021, start 0xFFFF).
    /// </summary>
    public class ControlFrameTests
    {
        /// <summary>
        /// Fixed so the bytes are fixed: bytes 6–9 hold 0x695735A5 = 1767323045 seconds, and bytes
        /// 10–13 hold 0x0007A120 = 500000, the 500 ms in microseconds.
        /// </summary>
        private static readonly long s_timestamp = new DateTime(2026, 1, 2, 3, 4, 5, 500, DateTimeKind.Utc).Ticks;

        [Fact]
        public void HeartbeatFrameIsStampedNowAndMatchesByteForByte()
        {
            // No Timestamp is set, so the frame is stamped with the current time.
            byte[] stamped = new ControlFrame(1).GenerateHeartbeatMessage(false, true);
            // Seconds are big-endian in bytes 6–9. The mask keeps a set top bit from turning the
            // value negative.
            long soc = (stamped[6] << 24 | stamped[7] << 16 | stamped[8] << 8 | stamped[9]) & 0xFFFFFFFFL;
            Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - soc, 0, 5);

            ControlFrame frame = new ControlFrame(1) { Timestamp = s_timestamp };
            Assert.Equal("AA-41-00-16-00-01-69-57-35-A5-00-07-A1-20-00-08-00-03-00-55-43-33", BitConverter.ToString(frame.GenerateHeartbeatMessage(false, true)));
            // Only the four bytes of extended data at offset 16 are compared, because the CRC
            // after them changes with the flags.
            Assert.Equal("00-03-AA-00", BitConverter.ToString(frame.GenerateHeartbeatMessage(true, false), 16, 4));
        }

        [Fact]
        public void CurrentOutputFrameMatchesByteForByteAndNeedsOutputIDs()
        {
            ControlFrame frame = new ControlFrame(1) { Timestamp = s_timestamp };

            // 0x27 = 39 bytes: 16 of header, 3 ending in the ID count 02, 9 per ID (ID, 12000 =
            // 0x2EE0, then 0), and a 2-byte CRC.
            Assert.Equal("AA-41-00-27-00-01-69-57-35-A5-00-07-A1-20-00-08-00-01-02-00-00-00-2E-E0-00-00-00-00-01-00-00-2E-E0-00-00-00-00-8B-E0",
                BitConverter.ToString(frame.GenerateCurrentOutputFrame(new byte[] { 0, 1 }, 12000, 0)));
            Assert.Throws<ArgumentNullException>(() => frame.GenerateCurrentOutputFrame(null, 12000, 0));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(101)]
        [InlineData(300)]
        public void OutputIDListsOfNoneOrOverAHundredAreRejected(int count)
        {
            // Only counts from 1 to 100 are accepted.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ControlFrame(1).GenerateCurrentOutputFrame(new byte[count], 12000, 0));
        }
    }
}
