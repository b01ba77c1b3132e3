/*
 * Parses an asynchronous event memory summary: a count byte, then three-byte records pairing an
 * alarm priority code with a big-endian count. ConvertToStatus passes the decoded entries to the
 * controller, so it should run after construction. bytesProcessed tells the caller how many bytes
 * the report took.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class EventMemorySummaryAsyncReport : IBoschProtocolMessage, IBoschStatus
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.EventMemorySummaryAsyncReport; } }

        public List<EventMemoryStateEntry> EventMemoryStateEntries;

        public EventMemorySummaryAsyncReport(List<byte> asyncMessage, out int bytesProcessed)
        {
            bytesProcessed = 0;
            EventMemoryStateEntries = new List<EventMemoryStateEntry>();

            if (asyncMessage.Count > 0)
            {
                int priorityCount = asyncMessage[bytesProcessed++];
                // A count larger than the data is cut short once fewer than three bytes remain, so
                // a partial trailing record is ignored.
                while (priorityCount-- > 0 && bytesProcessed + 3 <= asyncMessage.Count)
                {
                    BoschAlarmPriority priority = BoschAlarmPriority.NoPriority;

                    // Codes 0x01 to 0x0A select priorities in the order listed; 0x00 and any
                    // larger code become NoPriority. For example, 0x07 gives BurgAlarm and 0x0B
                    // gives NoPriority.
                    switch (asyncMessage[bytesProcessed++])
                    {
                        case (0x01):
                            priority = BoschAlarmPriority.BurgTrouble;
                            break;
                        case (0x02):
                            priority = BoschAlarmPriority.BurgSupervisory;
                            break;
                        case (0x03):
                            priority = BoschAlarmPriority.GasTrouble;
                            break;
                        case (0x04):
                            priority = BoschAlarmPriority.GasSupervisory;
                            break;
                        case (0x05):
                            priority = BoschAlarmPriority.FireTrouble;
                            break;
                        case (0x06):
                            priority = BoschAlarmPriority.FireSupervisory;
                            break;
                        case (0x07):
                            priority = BoschAlarmPriority.BurgAlarm;
                            break;
                        case (0x08):
                            priority = BoschAlarmPriority.PersonalEmergency;
                            break;
                        case (0x09):
                            priority = BoschAlarmPriority.GasAlarm;
                            break;
                        case (0x0A):
                            priority = BoschAlarmPriority.FireAlarm;
                            break;
                        case (0x00):
                        default:
                            priority = BoschAlarmPriority.NoPriority;
                            break;
                    }
                    // High byte first: bytes 0x01 0x02 give 258, stored as AlarmCount.
                    ushort areaCount = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);

                    EventMemoryStateEntry entry = new EventMemoryStateEntry { AlarmPriority = priority, AlarmCount = areaCount };
                    EventMemoryStateEntries.Add(entry);
                }
            }
        }

    public BoschStatus[] ConvertToStatus(BoschController controller)
    {
      // Hands the whole list to the controller overload that takes EventMemoryStateEntry values;
      // the result is whatever that method generates.
      return controller.UpdateAndGenerateStatusFromAreas(EventMemoryStateEntries);
    }
  }

    /// <summary>
    /// One priority and its count from a summary record.
    /// </summary>
    internal class EventMemoryStateEntry
    {
        public BoschAlarmPriority AlarmPriority;
        public ushort AlarmCount;
    }
}
