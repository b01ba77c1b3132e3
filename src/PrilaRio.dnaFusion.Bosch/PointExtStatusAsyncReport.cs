/*
 * Parses an asynchronous point-change payload into a map from point number to BoschPointStatus. It
 * passes that map to the controller, which updates and reports just those points. The constructor
 * returns how many bytes it used, so a caller can move past this message.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    class PointExtStatusAsyncReport : IBoschProtocolMessage, IBoschStatus
    {
        public BoschProtocolMessageType ProtocolMessageType
        {
            get
            {
                return BoschProtocolMessageType.PointExtStatusAsyncReport;
            }
        }

        public Dictionary<ushort, BoschPointStatus> PointStatuses;

        /// <summary>
        /// Layout is one count byte followed by three-byte entries: a big-endian point number, then
        /// a status code. Example: [1, 0x01,0x02, 0x04] yields point 258 as Missing and
        /// bytesProcessed 4.
        /// </summary>
        public PointExtStatusAsyncReport(List<byte> asyncMessage, out int bytesProcessed)
        {
            bytesProcessed = 0;
            PointStatuses = new Dictionary<ushort, BoschPointStatus>();

            if (asyncMessage.Count > 0)
            {
                var changeCount = asyncMessage[bytesProcessed++];
                // Ends when the count is used up or fewer than three bytes remain, so a short
                // payload is parsed up to its last full entry. A point listed twice makes
                // Dictionary.Add throw.
                while (changeCount-- > 0 && bytesProcessed + 3 <= asyncMessage.Count)
                {
                    /* We want to update the devices named in this collection and this collection alone, not trigger a general status update */
                    var pointNumber = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                    BoschPointStatus pointStatus = BoschPointStatus.Unknown;

                    // Codes 1 to 6 map to distinct statuses; 0, 255 and any other value become
                    // Unknown.
                    switch (asyncMessage[bytesProcessed++])
                    {
                        case 1:
                            pointStatus = BoschPointStatus.Short;
                            break;
                        case 2:
                            pointStatus = BoschPointStatus.Open;
                            break;
                        case 3:
                            pointStatus = BoschPointStatus.Normal;
                            break;
                        case 4:
                            pointStatus = BoschPointStatus.Missing;
                            break;
                        case 5:
                            pointStatus = BoschPointStatus.RX2;
                            break;
                        case 6:
                            pointStatus = BoschPointStatus.RX3;
                            break;
                        case 0:
                        case 255:
                        default:
                            pointStatus = BoschPointStatus.Unknown;
                            break;
                    }

                    PointStatuses.Add(pointNumber, pointStatus);
                }
            }
        }

        public BoschStatus[] ConvertToStatus(BoschController controller)
        {
            return controller.UpdateAndGenerateStatusFromPoints(PointStatuses);
        }
    }
}
