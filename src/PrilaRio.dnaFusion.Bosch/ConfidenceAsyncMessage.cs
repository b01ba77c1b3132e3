/*
 * Builds the confidence asynchronous message from a byte list whose first byte is read as a count,
 * reporting through bytesProcessed how much of the list was taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class ConfidenceAsyncMessage : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.ConfidenceAsyncMessage; } }

        public List<uint> CrcConfigurations;

        public ConfidenceAsyncMessage(List<byte> asyncMessage, out int bytesProcessed)
        {
            // Stays zero for an empty list, so the caller sees nothing consumed.
            bytesProcessed = 0;

            if (asyncMessage.Count > 0)
            {
                var crcCount = asyncMessage[bytesProcessed++];
                while (crcCount-- > 0 && bytesProcessed < asyncMessage.Count)
                {
                    bytesProcessed = 0;
                }
            }
        }
    }
}
