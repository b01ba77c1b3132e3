using PrilaRio.dnaFusion.Bosch.Status;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaRio.dnaFusion.Bosch
{
    /// <summary>
    /// Parses an area status notification: a count byte, then 3-byte entries of [area, 2 bytes
    /// big-endian][status].
    /// </summary>
    internal class AreaStatusAsyncReport : IBoschProtocolMessage, IBoschStatus
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.AreaStatusAsyncReport; } }

        public Dictionary<ushort, BoschAreaStatus> AreaStatuses;

        public AreaStatusAsyncReport(List<byte> asyncMessage, out int bytesProcessed)
        {
            bytesProcessed = 0;
           AreaStatuses = new Dictionary<ushort, BoschAreaStatus>();

            if (asyncMessage.Count > 0)
            {
                // bytesProcessed includes this count byte, so the caller can step past the whole
                // notification.
                var areaCount = asyncMessage[bytesProcessed++];
                // If fewer than 3 bytes remain, the trailing entry is dropped, so nothing is read
                // past the end.
                while (areaCount-- > 0 && bytesProcessed + 3 <= asyncMessage.Count)
                {
                    ushort areaNumber = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                    BoschAreaStatus status = BoschAreaStatus.Unknown;

                    // Codes above 0x0E read as Unknown, the same as 0x00.
                    switch (asyncMessage[bytesProcessed++])
                    {
                        case (0x00):
                            status = BoschAreaStatus.Unknown;
                            break;
                        case (0x01):
                            status = BoschAreaStatus.AllOn;
                            break;
                        case (0x02):
                            status = BoschAreaStatus.PartOnInstant;
                            break;
                        case (0x03):
                            status = BoschAreaStatus.PartOnDelay;
                            break;
                        case (0x04):
                            status = BoschAreaStatus.Disarmed;
                            break;
                        case (0x05):
                            status = BoschAreaStatus.AllOnEntryDelay;
                            break;
                        case (0x06):
                            status = BoschAreaStatus.PartOnEntryDelay;
                            break;
                        case (0x07):
                            status = BoschAreaStatus.AllOnExitDelay;
                            break;
                        case (0x08):
                            status = BoschAreaStatus.PartOnExitDelay;
                            break;
                        case (0x09):
                            status = BoschAreaStatus.AllOnInstantArmed;
                            break;
                        case (0x0A):
                            status = BoschAreaStatus.Stay1On;
                            break;
                        case (0x0B):
                            status = BoschAreaStatus.Stay2On;
                            break;
                        case (0x0C):
                            status = BoschAreaStatus.AwayOn;
                            break;
                        case (0x0D):
                            status = BoschAreaStatus.AwayExitDelay;
                            break;
                        case (0x0E):
                            status = BoschAreaStatus.AwayEntryDelay;
                            break;
                        default:
                            status = BoschAreaStatus.Unknown;
                            break;
                    }

                    // If one notification names the same area twice, Add throws. HandleAsync logs
                    // it and drops the rest of that payload.
                    AreaStatuses.Add(areaNumber, status);
                }
            }
        }

        /// <summary>
        /// Returns statuses only for known areas whose status actually changed.
        /// </summary>
        public BoschStatus[] ConvertToStatus(BoschController controller)
        {
            return controller.UpdateAndGenerateStatusFromAreas(AreaStatuses);
        }
    }
}
