using System;
using GSF;
using GSF.PhasorProtocols;
using GSF.PhasorProtocols.IEEEC37_118;

namespace ObleRia
{
    /// <summary>
    /// Generated command frame for controlling FR947-EX device.
    /// </summary>
    public sealed class ControlFrame : CommandFrame
    {
        /// <summary>
        /// Creates a new <see cref="ControlFrame"/>
        /// </summary>
        /// <param name="idCode">Unique ID code of the device.</param>
        public ControlFrame(ushort idCode) : base(idCode, DeviceCommand.ReceiveExtendedFrame, 1)
        {
            // Stamps the frame at construction, so a frame should be built immediately before it
            // is sent.
            Timestamp = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Generate extended frame message for heartbeat.
        /// </summary>
        /// <param name="enablePSS">Set to <c>true</c> is PSS heartbeat enabled, otherwise <c>false</c>.</param>
        /// <param name="enableWADC">Set to <c>true</c> is WADC heartbeat enabled, otherwise <c>false</c>.</param>
        public byte[] GenerateHeartbeatMessage(bool enablePSS, bool enableWADC)
        {
            // Build extended data buffer image, size = 4, 1 byte command frame size code, 2 bytes data flow code, 1 byte reserved
            byte[] buffer = new byte[4];

            // Heartbeat layout is a 2-byte code 0x0003, then the PSS byte (0xAA or 0) and the WADC
            // byte (0x55 or 0).
            BigEndian.CopyBytes((ushort)0x0003, buffer, 0);
            buffer[2] = enablePSS ? (byte)0xAA : (byte)0x00;
            buffer[3] = enableWADC ? (byte)0x55 : (byte)0x00;

            // Setting ExtendedData replaces any earlier payload, so BinaryImage reflects only this
            // call.
            ExtendedData = buffer;

            return BinaryImage;
        }

        /// <summary>
        /// Generate extended frame message for current output (i.e., analog output via DAC).
        /// </summary>
        /// <param name="outputIDs">Set of active output identifications.</param>
        /// <param name="value">DAC value.</param>
        /// <param name="delay">DAC delay.</param>
        public byte[] GenerateCurrentOutputFrame(byte[] outputIDs, int value, int delay)
        {
            if (outputIDs is null)
                throw new ArgumentNullException(nameof(outputIDs));

            // The count is stored in a single byte of the payload, so at most 100 IDs are
            // accepted.
            byte latches = (byte)outputIDs.Length;
            
            switch (outputIDs.Length)
            {
                case 0:
                    throw new ArgumentOutOfRangeException(nameof(outputIDs), "At least one output ID must be defined in order to generate a current output frame");
                case > 100:
                    throw new ArgumentOutOfRangeException(nameof(outputIDs), "Maximum number of output IDs in a single current output frame is 100");
            }

            // Build extended data buffer image, size = 3 + (9-bytes binary size for DAC data) * outputIDs.Length
            // 1 byte command frame size code, 2 bytes data flow code, 1 byte number of latches + DAC data
            byte[] buffer = new byte[3 + latches * DACDataSet.BinaryLength];

            // Current output layout is a 2-byte code 0x0001, a 1-byte count, then one 9-byte DAC
            // block per ID. Two IDs give 3 + 2*9 = 21 bytes.
            BigEndian.CopyBytes((ushort)0x0001, buffer, 0);
            buffer[2] = latches;

            for (int i = 0; i < latches; i++)
            {
                DACDataSet dacDataSet = new DACDataSet
                {
                    OutputID = outputIDs[i],
                    Value = value,
                    Delay = delay
                };

                // Block i starts at 3 + 9*i, so blocks follow the order of outputIDs, ascending as
                // the adapter supplies them.
                Buffer.BlockCopy(dacDataSet.BinaryImage, 0, buffer, 3 + i * DACDataSet.BinaryLength, DACDataSet.BinaryLength);
            }
            
            ExtendedData = buffer;

            return BinaryImage;
        }
    }
}
