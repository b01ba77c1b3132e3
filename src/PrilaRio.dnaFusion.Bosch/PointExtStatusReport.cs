/*
 * Parses a full point status payload of three-byte records into a dictionary from point number to
 * BoschPointStatus. Unlike PointExtStatusAsyncReport, its ConvertToStatus does not pass this
 * dictionary on. It asks the controller for statuses built from the controller's own state.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    class PointExtStatusReport : IBoschProtocolMessage, IBoschStatus
    {
        public Dictionary<ushort, BoschPointStatus> PointStatuses;

        public BoschProtocolMessageType ProtocolMessageType
        {
            get
            {
                return BoschProtocolMessageType.PointExtStatusReport;
            }
        }

        public PointExtStatusReport(List<byte> messageDataBytes)
        {
            // The payload is accepted only when its length is a non-zero multiple of three;
            // otherwise PointStatuses is never assigned and stays null. Example: 7 bytes are
            // rejected whole, not parsed as two records.
            if (messageDataBytes.Count > 0 && messageDataBytes.Count % 3 == 0)
            {
                PointStatuses = new Dictionary<ushort, BoschPointStatus>();

                for (var count = 0; count < messageDataBytes.Count; count += 3)
                {
                    // Each record holds a two-byte big-endian point number at count and count+1
                    // and a status code at count+2. A repeated point number makes Dictionary.Add
                    // throw.
                    var pointNumber = (ushort)((messageDataBytes[count] << 8) + messageDataBytes[count+1]);
                    BoschPointStatus pointStatus = BoschPointStatus.Unknown;

                    // Uses the same code table as the async and walk-test parsers: 1 to 6 map to
                    // named statuses, anything else to Unknown.
                    switch (messageDataBytes[count+2])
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
            return controller.GenerateStatusFromController();
        }
    }
}
