/*
 * Turns an area number and a membership bitmap into the list of point numbers in that area, in
 * ascending order.
 */
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    class PointsInAreaReport : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType
        {
            get
            {
                return BoschProtocolMessageType.PointsInAreaReport;
            }
        }
        public ushort AreaNumber { get; set; }

        private List<ushort> _pointsInArea;
        public List<ushort> PointsInArea
        {
            get
            {
                return _pointsInArea;
            }
        }

        public PointsInAreaReport()
        {
            _pointsInArea = new List<ushort>();
        }

        /// <summary>
        /// AreaNumber is read big-endian only when exactly two bytes are supplied; otherwise it
        /// stays 0. With no data bytes the list is never created and PointsInArea returns null,
        /// unlike the parameterless constructor, which gives an empty list.
        /// </summary>
        public PointsInAreaReport(List<byte> areaNumberAsBytes, List<byte> messageDataBytes)
        {
            AreaNumber = 0;

            if (areaNumberAsBytes != null && areaNumberAsBytes.Count == 2)
            {
                AreaNumber = (ushort)((areaNumberAsBytes[0] << 8) + areaNumberAsBytes[1]);
            }
            
            if (messageDataBytes.Count > 0)
            {
                _pointsInArea = new List<ushort>();
                var bytesProcessed = 0;

                foreach (var byteValue in messageDataBytes)
                {
                    for (int bitNumber = 7; bitNumber >= 0; bitNumber--)
                    {
                        if ((byteValue & (1 << bitNumber)) > 0)
                        {
                            // Only set bits add a point, counting from the top bit. Example: byte
                            // index 1 holding 0xA0 adds points 9 and 11.
                            _pointsInArea.Add((ushort)(bytesProcessed * 8 + (8-bitNumber)));
                        }
                    }

                    bytesProcessed++;
                }
            }
        }
    }
}
