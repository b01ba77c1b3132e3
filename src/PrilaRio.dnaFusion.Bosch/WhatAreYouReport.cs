/*
 * Decodes a panel identification reply into the panel model, three protocol versions and a busy
 * flag. Each version has one-byte major and minor parts and a two-byte micro part. Unlike most
 * multi-byte fields in these reports, the micro part is stored low byte first.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System;
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    class WhatAreYouReport : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType
        {
            get
            {
                return BoschProtocolMessageType.WhatAreYouReport;
            }
        }
        public BoschPanelType ReportedPanelType { get; set; }

        public byte RpsProtocolMajor { get; set; }
        public byte RpsProtocolMinor { get; set; }
        public UInt16 RpsProtocolMicro { get; set; }

        public byte AutomationProtocolMajor { get; set; }
        public byte AutomationProtocolMinor { get; set; }
        public UInt16 AutomationProtocolMicro { get; set; }

        public byte ExecuteProtocolMajor { get; set; }
        public byte ExecuteProtocolMinor { get; set; }
        public UInt16 ExecuteProtocolMicro { get; set; }

        public bool Busy { get; set; }

        /// <summary>
        /// Requires at least 14 bytes. Shorter payloads leave every property at its default,
        /// including Busy as false, and raise no error.
        /// </summary>
        public WhatAreYouReport(List<byte> messageDataBytes)
        {
            if (messageDataBytes.Count >= 14)
            {
                // Uses the same panel code table as PanelSystemStatusReport; an unlisted code
                // gives Unknown.
                switch (messageDataBytes[0])
                {
                    case 0x20:
                        ReportedPanelType = BoschPanelType.Solution2000;
                        break;
                    case 0x21:
                        ReportedPanelType = BoschPanelType.Solution3000;
                        break;
                    case 0x22:
                        ReportedPanelType = BoschPanelType.Amax2100;
                        break;
                    case 0x23:
                        ReportedPanelType = BoschPanelType.Amax3000;
                        break;
                    case 0x24:
                        ReportedPanelType = BoschPanelType.Amax4000;
                        break;
                    case 0x79:
                        ReportedPanelType = BoschPanelType.D7412GV4;
                        break;
                    case 0x84:
                        ReportedPanelType = BoschPanelType.D9412GV4;
                        break;
                    case 0xA0:
                        ReportedPanelType = BoschPanelType.B4512;
                        break;
                    case 0xA4:
                        ReportedPanelType = BoschPanelType.B5512;
                        break;
                    case 0xA6:
                        ReportedPanelType = BoschPanelType.B8512G;
                        break;
                    case 0xA7:
                        ReportedPanelType = BoschPanelType.B9512G;
                        break;
                    case 0xA8:
                        ReportedPanelType = BoschPanelType.B3512;
                        break;
                    case 0xA9:
                        ReportedPanelType = BoschPanelType.B6512;
                        break;
                    default:
                        ReportedPanelType = BoschPanelType.Unknown;
                        break;
                }

                RpsProtocolMajor = messageDataBytes[1];
                RpsProtocolMinor = messageDataBytes[2];
                // Micro is little-endian: byte 3 is the low half and byte 4, shifted up, is the
                // high half, so 0x34,0x12 gives 0x1234.
                RpsProtocolMicro = messageDataBytes[3];
                RpsProtocolMicro += (UInt16)(messageDataBytes[4] << 8);

                // The automation and execute versions repeat the same four-byte layout, starting
                // at offsets 5 and 9.
                AutomationProtocolMajor = messageDataBytes[5];
                AutomationProtocolMinor = messageDataBytes[6];
                AutomationProtocolMicro = messageDataBytes[7];
                AutomationProtocolMicro += (UInt16)(messageDataBytes[8] << 8);

                ExecuteProtocolMajor = messageDataBytes[9];
                ExecuteProtocolMinor = messageDataBytes[10];
                ExecuteProtocolMicro = messageDataBytes[11];
                ExecuteProtocolMicro += (UInt16)(messageDataBytes[12] << 8);

                // Any non-zero byte counts as busy.
                Busy = messageDataBytes[13] > 0;
            }
        }
    }
}
