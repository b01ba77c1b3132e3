/*
 * Holds one event decoded by EventLogAsyncReport: the raw numeric fields, the converted event
 * time, the contact id text and the log text.
 */
using System;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class EventLogEntry
    {
        public uint EventLogNumber;
        public ushort EventId;
        public ushort AreaNumber;
        public ushort Param1;
        public ushort Param2;
        public ushort Param3;
        public DateTime EventTime;
        public string ContactID;
        public string LogEntry;
    }
}
