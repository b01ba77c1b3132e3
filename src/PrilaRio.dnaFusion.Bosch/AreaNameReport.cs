/*
 * Builds an area number and area name from the raw bytes of an area-name report. The two number
 * bytes are read big-endian, and the name bytes are decoded as ASCII, minus one trailing 0x00
 * byte. Fixed fallback names are used for empty data or a decoding error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrilaRio.dnaFusion.Bosch {
  class AreaNameReport : IBoschProtocolMessage {
    public BoschProtocolMessageType ProtocolMessageType => BoschProtocolMessageType.AreaNameReport;
    public UInt16 AreaNumber { get; set; }
    public string AreaName { get; set; }
    public AreaNameReport(List<byte> areaNumberAsBytes, List<byte> messageDataBytes) {
      // Stays 0 unless exactly two bytes are given, so a null or wrongly sized list yields area 0.
      AreaNumber = 0;
      if (areaNumberAsBytes != null && areaNumberAsBytes.Count == 2)
        AreaNumber = (UInt16)((areaNumberAsBytes[0] << 8) + areaNumberAsBytes[1]);

      // An empty list gets its own fallback name, so AreaName is never left null once the
      // constructor returns.
      if (messageDataBytes.Count > 0) {
        try {
          if (messageDataBytes.Last() == 0x00) // drop the 0x00 terminator if present
            AreaName = System.Text.Encoding.ASCII.GetString(messageDataBytes.GetRange(0, messageDataBytes.Count - 1).ToArray());
          else
            AreaName = System.Text.Encoding.ASCII.GetString(messageDataBytes.ToArray());
        }
        catch {
          AreaName = "Unspecified Area";
        }
      }
      else
        AreaName = "Empty Area";
    }
  }
}
