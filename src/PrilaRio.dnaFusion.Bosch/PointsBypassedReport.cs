/*
 * Reads bypassed point numbers as big-endian byte pairs. When the payload holds more than is read,
 * it reports where a follow-up should resume.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System.Collections.Generic;
using System.Linq;

namespace PrilaRio.dnaFusion.Bosch
{
    class PointsBypassedReport : IBoschProtocolMessage, IBoschStatus
    {
        public BoschProtocolMessageType ProtocolMessageType
        {
            get
            {
                return BoschProtocolMessageType.PointBypassedReport;
            }
        }

        public List<ushort> PointsBypassed;

        /// <summary>
        /// At most 196 bytes (98 points) are read. resumePoint stays 0 unless the data runs past
        /// 196 bytes; then it is one past the last point read. Example: 200 bytes whose 98th pair
        /// is 0x00,0x96 give resumePoint 151. With no data, PointsBypassed stays null.
        /// </summary>
        public PointsBypassedReport(List<byte> messageDataBytes, out ushort resumePoint)
        {
            resumePoint = 0;
            
            if (messageDataBytes.Count > 0)
            {
                PointsBypassed = new List<ushort>();

                for (var count = 0; count < messageDataBytes.Count && count < 196; count += 2)
                {
                    var pointNumber = (ushort)((messageDataBytes[count] << 8) + messageDataBytes[count+1]);
                    PointsBypassed.Add(pointNumber);
                }

                if (messageDataBytes.Count > 196 && PointsBypassed.Count > 0)
                {
                    resumePoint = PointsBypassed.Last();
                    resumePoint++;
                }
            }
        }

        public BoschStatus[] ConvertToStatus(BoschController controller)
        {
            return controller.GenerateStatusFromController();
        }
    }
}
