/*
 * Parses an asynchronous output-change payload into a map from output number to Active or
 * Inactive. It then hands that map to the controller, which updates its state for just those
 * outputs and builds the resulting statuses.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    class OutputStatusAsyncReport : IBoschProtocolMessage, IBoschStatus
    {
        public BoschProtocolMessageType ProtocolMessageType
        {
            get
            {
                return BoschProtocolMessageType.OutputStatusAsyncReport;
            }
        }

        public Dictionary<ushort, BoschOutputStatus> OutputStatuses;

        /// <summary>
        /// Layout is one count byte, then count entries of three bytes each: a big-endian output
        /// number and a state byte. bytesProcessed returns how far parsing got. Example: [2,
        /// 0x00,0x03,0x01, 0x00,0x07,0x00] gives output 3 Active and output 7 Inactive, with
        /// bytesProcessed 7.
        /// </summary>
        public OutputStatusAsyncReport(List<byte> asyncMessage, out int bytesProcessed)
        {
            bytesProcessed = 0;
            OutputStatuses = new Dictionary<ushort, BoschOutputStatus>();

            if (asyncMessage.Count > 0)
            {
                var changeCount = asyncMessage[bytesProcessed++];
                // Stops early when fewer than three bytes remain, so a truncated payload yields
                // only its complete entries. An output number repeated in one payload makes
                // Dictionary.Add throw.
                while (changeCount-- > 0 && bytesProcessed + 3 <= asyncMessage.Count)
                {
                    /* We want to update the devices named in this collection and this collection alone, not trigger a general status update */
                    var outputNumber = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                    var outputStatus = asyncMessage[bytesProcessed++] > 0 ? BoschOutputStatus.Active : BoschOutputStatus.Inactive;
                    OutputStatuses.Add(outputNumber, outputStatus);
                }
            }
        }

        public BoschStatus[] ConvertToStatus(BoschController controller)
        {
            return controller.UpdateAndGenerateStatusFromOutputs(OutputStatuses);
        }
    }
}
