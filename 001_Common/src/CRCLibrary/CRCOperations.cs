namespace CRCLibrary
{
    public class CRCOperations
    {
        /// <summary>
        /// CRC-16 with the reflected polynomial 0xA001, initial value 0xFFFF and no final XOR.
        /// </summary>
        public ushort CRC16Reversed(byte[] data)
        {
            ushort crc = 0xFFFF;

            foreach (byte value in data)
            {
                crc ^= value;

                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return crc;
        }
    }
}
