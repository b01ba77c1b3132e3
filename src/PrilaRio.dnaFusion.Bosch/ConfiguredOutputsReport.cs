/*
 * Turns a configured-outputs bitmap into a list of output numbers, eight per byte, and on status
 * conversion defers entirely to the controller's own status generation.
 */
using System.Collections.Generic;
using PrilaRio.dnaFusion.Bosch.Status;

namespace PrilaRio.dnaFusion.Bosch
{
    internal class ConfiguredOutputsReport : IBoschProtocolMessage, IBoschStatus
    {
        public BoschProtocolMessageType ProtocolMessageType { get { return BoschProtocolMessageType.ConfiguredOutputsReport; } }
        
        private List<ushort> _configuredOutputs;

        public List<ushort> ConfiguredOutputs { get { return _configuredOutputs; } }

        public ConfiguredOutputsReport(List<byte> messageDataBytes)
        {
            ushort sectionCount = 0;
            _configuredOutputs = new List<ushort>();

            foreach (byte b in messageDataBytes)
            {
                for (int bin = 7; bin >= 0; bin--)
                {
                    if ((b & (1 << bin)) > 0)
                    {
                        // The output number is the byte index times eight plus a 1-based bit
                        // position counted from the high bit: 0x20 in the second byte sets bit 5,
                        // giving 8 + 3 = output 11.
                        _configuredOutputs.Add((ushort)((sectionCount * 8) + (8 - bin)));
                    }
                }
                sectionCount++;
            }
        }

      /// <summary>
      /// ConfiguredOutputs is not used here; the result is whatever GenerateStatusFromController
      /// returns.
      /// </summary>
      public BoschStatus[] ConvertToStatus(BoschController controller)
      {
        return controller.GenerateStatusFromController();
      }
    }
}
