/*
 * Expands a bitmap of output states into a dictionary keyed by output number, one entry per bit,
 * reading the most significant bit first.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    class OutputStatusReport : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType
        {
            get { return BoschProtocolMessageType.OutputStatusReport; }
        }

        public Dictionary<ushort, BoschOutputStatus> OutputStatuses;

        public OutputStatusReport()
        {
            OutputStatuses = new Dictionary<ushort, BoschOutputStatus>();
        }

        public OutputStatusReport(List<byte> messageDataBytes)
        {
            // With no data bytes the dictionary is not created and OutputStatuses stays null. Only
            // the parameterless constructor gives an empty dictionary.
            if (messageDataBytes.Count > 0)
            {
                OutputStatuses = new Dictionary<ushort, BoschOutputStatus>();
                var block = 0;

                foreach (var byteValue in messageDataBytes)
                {
                    for (int bitNumber = 7; bitNumber >= 0; bitNumber--)
                    {
                        // Bit 7 of byte n maps to output n*8+1 and bit 0 to n*8+8. Example: byte
                        // index 1 holding 0x81 makes outputs 9 and 16 Active and outputs 10 to 15
                        // Inactive.
                        OutputStatuses.Add((ushort)(block * 8 + (8 - bitNumber)), (byteValue & (1 << bitNumber)) > 0 ? BoschOutputStatus.Active : BoschOutputStatus.Inactive);
                    }

                    block++;
                }
            }
        }
    }
}
