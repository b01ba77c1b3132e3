/*
 * Decodes an area status report made of three-byte records into a dictionary keyed by area number.
 * Each record holds a big-endian area number followed by one status code, which the switch maps
 * onto BoschAreaStatus. The dictionary is only created when the payload is a non-empty multiple of
 * three bytes, so callers must expect AreaStatuses to be null otherwise.
 */
using System.Collections.Generic;
using PrilaRio.dnaFusion.Bosch.Status;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class AreaStatusReport : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.AreaStatusReport; } }

        public Dictionary<ushort, BoschAreaStatus> AreaStatuses;

        public AreaStatusReport(List<byte> messageDataBytes)
        {
            // A 7-byte or empty payload fails this check and leaves AreaStatuses null rather than
            // empty; a 6-byte payload gives two records.
            if (messageDataBytes.Count > 0 && messageDataBytes.Count % 3 == 0)
            {
                AreaStatuses = new Dictionary<ushort, BoschAreaStatus>();
                for (int index = 0; index < messageDataBytes.Count; index += 3)
                {
                    // High byte first: bytes 0x00 0x05 give area 5, and with a following status
                    // byte 0x04 that area is recorded as Disarmed.
                    ushort area = (ushort)((messageDataBytes[index] << 8) + messageDataBytes[index + 1]);
                    BoschAreaStatus status = BoschAreaStatus.Unknown;
                    // Codes 0x01 through 0x0E each select a named state; 0x00 and any code above
                    // 0x0E become Unknown.
                    switch (messageDataBytes[index + 2])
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
                    // Dictionary.Add throws if the same area number appears twice in one payload,
                    // so a duplicate record aborts the constructor.
                    AreaStatuses.Add(area, status);
                }
            }
        }
    }
}
