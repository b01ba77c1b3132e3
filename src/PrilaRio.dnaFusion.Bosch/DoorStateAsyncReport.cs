/*
 * Parses an asynchronous door state report into DoorStateEntry objects. The report is a count
 * byte, then three-byte records, each holding a big-endian door number and a flag byte.
 * bytesProcessed returns how far the parse got, so the caller can find the next message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class DoorStateAsyncReport : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.DoorStateAsyncReport; } }

        public List<DoorStateEntry> DoorStates;

        public DoorStateAsyncReport(List<byte> asyncMessage, out int bytesProcessed)
        {
            bytesProcessed = 0;
             DoorStates = new List<DoorStateEntry>();

            if (asyncMessage.Count > 0)
            {
                int doorCount = asyncMessage[bytesProcessed++];
                // The loop ends at the announced count or when fewer than three bytes remain, so a
                // truncated record is neither read nor counted.
                while(doorCount-- > 0 && bytesProcessed + 3 <= asyncMessage.Count)
                {
                     ushort doorNumber = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                                         
                     byte stateBits = asyncMessage[bytesProcessed++];
                     // Flags run from the high bit down: a state byte of 0xC0 sets Unlocked and
                     // Secured and clears all others, while 0x01 sets only NotDefined.
                     DoorStateEntry entry = new DoorStateEntry()
                     {
                         DoorNumber = doorNumber,
                         Unlocked = (stateBits & 0x80) > 0,
                         Secured = (stateBits & 0x40) > 0,
                         LearnMode = (stateBits & 0x20) > 0,
                         DiagnosticMode = (stateBits & 0x10) > 0,
                         NotInstalled = (stateBits & 0x08) > 0,
                         SdiFailure = (stateBits & 0x04) > 0,
                         IsCycling = (stateBits & 0x02) > 0,
                         NotDefined = (stateBits & 0x01) > 0
                     };
                     DoorStates.Add(entry);
                                         
                }
            }
        }
    }

    /// <summary>
    /// Holds one decoded door record; each bool is one bit of the state byte.
    /// </summary>
    internal class DoorStateEntry
    {
        public ushort DoorNumber;
        public bool Unlocked;
        public bool Secured;
        public bool LearnMode;
        public bool DiagnosticMode;
        public bool NotInstalled;
        public bool SdiFailure;
        public bool IsCycling;
        public bool NotDefined;
    }
}
