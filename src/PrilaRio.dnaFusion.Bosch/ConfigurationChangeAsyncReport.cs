/*
 * Reads a count byte followed by that many four-byte configuration CRC values from an asynchronous
 * message, returning the consumed length through bytesProcessed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class ConfigurationChangeAsyncReport : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.ConfigurationChangeAsyncReport; } }

        public List<uint> CrcConfigurations;

        public ConfigurationChangeAsyncReport(List<byte> asyncMessage, out int bytesProcessed)
        {
            bytesProcessed = 0;
            CrcConfigurations = new List<uint>();

            if (asyncMessage.Count > 0)
            {
                var crcCount = asyncMessage[bytesProcessed++];
                // Stops early if fewer than four bytes remain. Each value is big-endian, so bytes
                // 0x12 0x34 0x56 0x78 give 0x12345678 and advance bytesProcessed by four.
                while (crcCount-- > 0 && bytesProcessed + 4 <= asyncMessage.Count)
                {
                    CrcConfigurations.Add((uint)((asyncMessage[bytesProcessed++] << 24) + (asyncMessage[bytesProcessed++] << 16) + (asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]));
                }
            }
        }
    }
}
