/*
 * Decodes a configured-points bitmap into 1-based point numbers using the same high-bit-first
 * layout as the area and output reports; it offers no status conversion.
 */
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class ConfiguredPointsReport : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.ConfiguredPointsReport; } }

        private List<ushort> _configuredPoints;

        public List<ushort> ConfiguredPoints { get { return _configuredPoints; } }

        public ConfiguredPointsReport(List<byte> messageDataBytes)
        {
            ushort sectionCount = 0;
            _configuredPoints = new List<ushort>();

            foreach (byte b in messageDataBytes)
            {
                for (int bin = 7; bin >= 0; bin--)
                {
                    if ((b & (1 << bin)) > 0)
                    {
                        // An empty payload yields an empty list; a single byte 0xFF yields points
                        // 1 through 8.
                        _configuredPoints.Add((ushort)((sectionCount * 8) + (8 - bin)));
                    }
                }
                sectionCount++;
            }
        }
    }
}
