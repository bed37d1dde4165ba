using System;

namespace TelvaDex.ModbusRTU
{
    /// <summary>
    /// Computes a one-byte checksum over a message.
    /// </summary>
    public class LongitudinalRedundancyCheck
    {
        /// <summary>
        /// Calculates the longitudinal redundancy check used with modbus RTU communications.
        /// </summary>
        /// <param name="ByteArray">The byte array must start wiht the slave address and end with the last byte of the data.  Do not include the ":" or "CRLF" characters.</param>
        /// <returns>Returns the LRC which is sent with the message to check for transmission errors.</returns>
        public byte calculateLRC(Byte[] ByteArray)
        {
            //http://en.wikibooks.org/wiki/Power_Systems/Appendix/Communication_Protocols_-_Modbus_RTU_-_LRC_Calculation
            byte LRC = 0;
            // Sums the bytes modulo 256. For example, 200 + 100 = 300 wraps to 44.
            for (int i = 0; i < ByteArray.Length; i++)
            {
                int temp = LRC + ByteArray[i];
                if (temp > 255)
                {
                    temp = temp - 256;
                }
                LRC = (byte)temp;
            }
            // Together with the increment below, this gives the two's complement of the sum (0xFF
            // - sum + 1). For example, a sum of 44 gives 212, and 44 + 212 wraps to 0. A sum of 0
            // gives 0xFF, and the increment wraps it back to 0.
            LRC = (byte)(0xFF - LRC);
            LRC++;

            return LRC;
        }
    }
}
