/*
 * Parses an asynchronous event log report into EventLogEntry objects. After a count byte, each
 * event carries a 25-byte fixed part: log number, event id, area, three parameters, packed
 * timestamp, a four-character contact id, a skipped byte and a text length. That many bytes of
 * text follow. The packed timestamp is unpacked into a local DateTime, falling back to the current
 * time when the fields do not form a valid date. bytesProcessed reports the consumed length and is
 * reset to zero when a text length does not fit the buffer.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gurock.SmartInspect;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class EventLogAsyncReport : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.EventLogAsyncReport; } }

        public List<EventLogEntry> EventEntries;

        public EventLogAsyncReport(List<byte> asyncMessage, out int bytesProcessed)
        {
            bytesProcessed = 0;
            EventEntries = new List<EventLogEntry>();

            if (asyncMessage.Count > 0)
            {
                int eventCount = asyncMessage[bytesProcessed++];
                // Requires more than 25 bytes left, which covers the whole fixed part of an event
                // before any of it is read; the text length is checked separately below.
                while(eventCount-- > 0 && bytesProcessed < asyncMessage.Count-25)
                {
                     int inProcess = bytesProcessed;
                    
                     uint eventLogNumber = (uint)((asyncMessage[bytesProcessed++] << 24) + (asyncMessage[bytesProcessed++] << 16) + (asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                     ushort eventId = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                     ushort areaNumber = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                     ushort param1 = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                     ushort param2 = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                     ushort param3 = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                                          
                     uint timestamp = (uint)((asyncMessage[bytesProcessed++] << 24) + (asyncMessage[bytesProcessed++] << 16) + (asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                    // This shifted copy only feeds the diagnostic log line; the value actually
                    // decoded is shifted in place just after it.
                    uint adjusted = timestamp<<6;

                    Gurock.SmartInspect.SiAuto.Main.LogMessage(string.Format("[Date Test] Raw timestamp {0:x8} - Adjusted {1:x8}", timestamp, adjusted));
                    timestamp<<=6;
                    DateTime eventTime;
                     // After the six-bit left shift the fields sit at bit 26 (year offset from
                     // 2010), 22 (month minus one), 17 (day minus one), 12 (hour), 6 (minute) and
                     // 0 (second). Each field is masked and shifted down, and year, month and day
                     // get their offsets added.
                     int year = (int)((timestamp & 0xfc000000) >> 26) + 2010;
                     int month = (((int)timestamp & 0x03c00000) >> 22) + 1;
                     int day = (((int)timestamp & 0x003e0000) >> 17) + 1;
                     int hour = (((int)timestamp & 0x0001f000) >> 12);
                     int minute = (((int)timestamp & 0x00000fc0) >> 6);
                     int second = (((int)timestamp & 0x0000003f) >> 0);
                     // The fields can exceed calendar ranges, for example a month field of 12
                     // gives month 13 or an hour field can exceed 23, and then the DateTime
                     // constructor throws. The catch logs the decoded fields and substitutes
                     // DateTime.Now.
                     try
                     {
                         Gurock.SmartInspect.SiAuto.Main.LogMessage(string.Format("[Date Test] {0}-{1}-{2} {3}:{4}:{5}", month,day,year,hour,minute, second));
                         eventTime = new DateTime(year,
                                                      month,
                                                      day,
                                                      hour,
                                                      minute,
                                                      second,
                                                      DateTimeKind.Local);
                                      Gurock.SmartInspect.SiAuto.Main.LogMessage(string.Format("[Date Test] Event Date/Time - {0}", eventTime));
                         
                     }
                     catch (Exception)
                     {
                         Gurock.SmartInspect.SiAuto.Main.LogError(string.Format("Error converting date - {0}-{1}-{2} {3}:{4}:{5}", month,day,year,hour,minute, second));
                         eventTime = DateTime.Now;
                     }
                    
              //ContactID
              string contactId = System.Text.UTF8Encoding.ASCII.GetString(asyncMessage.GetRange(bytesProcessed, 4).ToArray());
              // GetRange does not move the cursor, so it is advanced here past the four contact id
              // bytes.
              bytesProcessed =  bytesProcessed + 4;
                     
              //jump empty
              bytesProcessed = bytesProcessed + 1;
                     //log Entry Length
              ushort logEntryLength = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);

                     //log Entry
                     string logEntry = "";
              // The text is only read when its declared length is non-zero and fits in what
              // remains; a zero length leaves logEntry empty and consumes nothing more.
              if (0 < logEntryLength && bytesProcessed + logEntryLength <= asyncMessage.Count)
                     {
                         // The string takes one byte fewer than the declared length, but the
                         // cursor still moves past all of it, so a length of 6 yields five
                         // characters and advances six bytes.
                         logEntry =
                            System.Text.UTF8Encoding.ASCII.GetString(asyncMessage.GetRange(bytesProcessed, logEntryLength-1).ToArray());
                         bytesProcessed = bytesProcessed + logEntryLength;
                     }
              else if (logEntryLength != 0)
                     {
                // A non-zero length running past the buffer ends parsing of the whole report:
                // bytesProcessed is zeroed and the loop exits, while entries already added stay in
                // EventEntries.
                Log.WriteLine("Missized Log Entry Text!  Should never happen breaking.");
                         bytesProcessed=0;
                         break;
                     }
                     if (bytesProcessed - inProcess > 0)
                     {
                         // EventTime here is either the unpacked timestamp or the fallback time
                         // chosen in the catch above.
                         EventLogEntry entry = new EventLogEntry
                         {
                             EventLogNumber = eventLogNumber,
                             EventId = eventId,
                             AreaNumber = areaNumber,
                             Param1 = param1,
                             Param2 = param2,
                             Param3 = param3,
                             EventTime = eventTime,
                             ContactID = contactId,
                             LogEntry = logEntry
                         };
                         EventEntries.Add(entry);
                     }
                }
            }
        }
    }
}
