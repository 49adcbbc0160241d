using GSF;

namespace ObleRia
{
    /// <summary>
    /// Dataformat for DAC data.
    /// </summary>
    public class DACDataSet
    {
        /// <summary>
        /// Gets the length of this <see cref="DACDataSet"/>.
        /// </summary>
        public const int BinaryLength = 9;    // (byte:DAC ID + int32:value + 4-byte int32:delay) * 1 + (reserved) * 0
            
        /// <summary>
        /// Value of this <see cref="DACDataSet"/>.
        /// </summary>
        public int Value { get; set; } = 12000;

        /// <summary>
        /// Output ID of this <see cref="DACDataSet"/>.
        /// </summary>
        public byte OutputID { get; set; }

        /// <summary>
        /// Output Delay (ms) of this <see cref="DACDataSet"/>.
        /// </summary>
        public int Delay { get; set; }

        /// <summary>
        /// Gets the binary representation of this <see cref="DACDataSet"/>.
        /// </summary>
        public byte[] BinaryImage
        {
            get
            {
                byte[] buffer = new byte[BinaryLength];

                // Layout is 9 bytes: output ID at byte 0, value big-endian at bytes 1 to 4, delay
                // big-endian at bytes 5 to 8. For example, value 12000 is written as 00 00 2E E0.
                buffer[0] = OutputID;
                BigEndian.CopyBytes(Value, buffer, 1);
                BigEndian.CopyBytes(Delay, buffer, 5);

                return buffer;
            }
        }
    }
}
