/*
 * Expands a bitmap of configured areas into a list of area numbers, one byte per group of eight.
 * It answers status requests by asking the controller for its status rather than using the list.
 */
using System.Collections.Generic;
using PrilaRio.dnaFusion.Bosch.Status;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class ConfiguredAreasReport : IBoschProtocolMessage, IBoschStatus
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.ConfiguredAreasReport; } }

        private List<ushort> _configuredAreas;

        public List<ushort> ConfiguredAreas { get { return _configuredAreas; } }

        public ConfiguredAreasReport(List<byte> messageDataBytes)
        {
            ushort sectionCount = 0;
            _configuredAreas = new List<ushort>();

            foreach (byte b in messageDataBytes)
            {
                for (int bin = 7; bin >= 0; bin--)
                {
                    if ((b & (1 << bin)) > 0)
                    {
                        // Numbers are 1-based with the high bit first: bit 7 of byte 0 is area 1
                        // and bit 0 is area 8, so bytes 0x81 0x40 give areas 1, 8 and 10.
                        _configuredAreas.Add((ushort)((sectionCount * 8) + (8 - bin)));
                    }
                }
                sectionCount++;
            }
        }

        /// <summary>
        /// The decoded list is not passed on; the status comes solely from
        /// GenerateStatusFromController.
        /// </summary>
        public BoschStatus[] ConvertToStatus(BoschController controller)
        {
            return controller.GenerateStatusFromController();
        }

    }
}
