/*
 * Parses an asynchronous area ready-state report into a list of per-area entries and hands them to
 * the controller for status generation. The constructor reads a count byte, then fixed five-byte
 * records until the count runs out or the buffer can no longer hold a full record. It returns
 * through bytesProcessed how many bytes it consumed, so the caller can carry on past this message.
 * ConvertToStatus relies on the list filled by the constructor, since it passes
 * AreaReadyStateEntries straight to BoschController.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System;
using System.Collections.Generic;
using System.Linq;
using Gurock.SmartInspect;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class AreaReadyStateAsyncReport : IBoschProtocolMessage, IBoschStatus
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.AreaReadyStateAsyncReport; } }

        public List<AreaReadyStateEntry> AreaReadyStateEntries;

        public AreaReadyStateAsyncReport(List<byte> asyncMessage, out int bytesProcessed)
        {
            bytesProcessed = 0;
             AreaReadyStateEntries = new List<AreaReadyStateEntry>();

            if (asyncMessage.Count > 0)
            {
                int areaCount = asyncMessage[bytesProcessed++];
                // Each record is five bytes: two for the area number, one state code and two for
                // the fault count. The bounds check stops before a partial record, so a count
                // larger than the data yields fewer entries.
                while(areaCount-- > 0 && bytesProcessed + 5 <= asyncMessage.Count)
                {
                     int inProcess = bytesProcessed;
                    
                     // High byte first: bytes 0x00 0x03 give area 3.
                     ushort areaNumber = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                     
                     BoschAreaReadyState readyState = BoschAreaReadyState.NotReady;
                     // Codes 0x01 and 0x02 map to part-on and all-on readiness; 0x00 and any
                     // unknown code fall back to NotReady.
                     switch (asyncMessage[bytesProcessed++])
                     {
                         case (0x01):
                             readyState = BoschAreaReadyState.ReadyPartOn;
                             break;
                         case (0x02):
                             readyState = BoschAreaReadyState.ReadyAllOn;
                             break;
                         case (0x00):
                         default:
                             readyState = BoschAreaReadyState.NotReady;
                             break;
                     }
                     
                    ushort numberFaults = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                    
                    if (bytesProcessed - inProcess > 0)
                    {
                        AreaReadyStateEntry entry = new AreaReadyStateEntry { AreaNumber = areaNumber, AreaReadyState = readyState, NumberFaults = numberFaults };
                        AreaReadyStateEntries.Add(entry);
                    }
                }
                }
            }
            
    public BoschStatus[] ConvertToStatus(BoschController controller)
    {
      return controller.UpdateAndGenerateStatusFromAreas(AreaReadyStateEntries);
    }
  }

    internal class AreaReadyStateEntry
    {
       public ushort AreaNumber;
        public BoschAreaReadyState AreaReadyState;
        public ushort NumberFaults;
    }
}
