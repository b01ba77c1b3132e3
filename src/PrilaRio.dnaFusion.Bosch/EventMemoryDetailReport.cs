/*
 * Builds the event memory detail reply. The alarm priority is taken from the fourth byte of the
 * message that was sent, and the reply data is read as five-byte records whose first two bytes
 * give an area number. If the data is shorter than one record or the sent message is too short,
 * Areas stays null.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System.Collections.Generic;
using System.Linq;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class EventMemoryDetailReport : IBoschProtocolMessage, IBoschStatus
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.EventMemoryDetailReport; } }

        public BoschAlarmPriority AlarmPriority { get; internal set; }

        public List<ushort> Areas;

        public EventMemoryDetailReport(List<byte> messageDataBytes, BoschMessageContainer transmittedMessage)
        {
            if (messageDataBytes.Count >= 5 && transmittedMessage.MessageBytes.Count > 3)
            {
                AlarmPriority = (BoschAlarmPriority)transmittedMessage.MessageBytes[3];
                Areas = new List<ushort>();
                // Only whole records are read, so seven data bytes give one area; the last three
                // bytes of each record are not used here.
                for (int i = 0; i <= messageDataBytes.Count - 5; i += 5)
                {
                    Areas.Add((ushort)((messageDataBytes[i] << 8) + messageDataBytes[i + 1]));
                    Log.WriteLine("Area {0} is in {1}", Areas.Last(), AlarmPriority);
                }
            }
        }

      public BoschStatus[] ConvertToStatus(BoschController controller)
      {
        // Passes the request's priority together with every area decoded from the reply.
        return controller.UpdateAndGenerateStatusFromAreas(AlarmPriority, Areas);
      }
    }
}
