/*
 * Decodes a panel system status payload into firmware details, a panel model, and sets of fault
 * and event flags. Multi-byte fields are read big-endian, and each flag comes from one bit of a
 * byte or of a 16-bit word. ConvertToStatus does not use any parsed field; it asks the controller
 * to build statuses from the controller's own state.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System;
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    class PanelSystemStatusReport : IBoschProtocolMessage, IBoschStatus
    {
        public BoschProtocolMessageType ProtocolMessageType
        {
            get
            {
                return BoschProtocolMessageType.PanelSystemStatusReport;
            }
        }

        public BoschPanelType ReportedPanelType { get; set; }
        public byte FirmwareVersion { get; set; }
        public UInt16 FirmwareRevision { get; set; }
        
        public bool TwoPhoneLines { get; set; }
        public bool LocalProgrammingActive { get; set; }
        public bool PanelInResetMode { get; set; }
        public bool LocalFirmwareAuthorizationGranted { get; set; }

        public bool LogThreshold { get; set; }
        public bool LogOverflow { get; set; }
        public bool PointBusFailSinceRpsHangup { get; set; }
        public bool FailToCallSinceRpsHangup { get; set; }
        public bool UserCodeTamperSinceRpsHangup { get; set; }
        public bool SdiFailSinceRpsHangup { get; set; }
        public bool CommunicationFailSinceRpsHangup { get; set; }

        public bool AcFail { get; set; }
        public bool BatteryMissing { get; set; }
        public bool BatteryLow { get; set; }
        public bool ParameterCrcDailinPif { get; set; }
        public bool PhoneLineFailure { get; set; }

        public UInt16 RomChecksum { get; set; }
        public UInt16 ParamaterCrc { get; set; }

        public bool EventPriority1 { get; set; }
        public bool EventPriority2 { get; set; }
        public bool EventPriority3 { get; set; }
        public bool EventPriority4 { get; set; }
        public bool EventPriority5 { get; set; }
        public bool EventPriority6 { get; set; }
        public bool EventPriority7 { get; set; }
        public bool EventPriority8 { get; set; }

        /// <summary>
        /// Requires at least 13 bytes. With fewer, every property keeps its default (false, zero,
        /// or the enum's default value) and no error is raised. Bytes past index 12 are ignored.
        /// </summary>
        public PanelSystemStatusReport(List<byte> messageDataBytes)
        {
            if (messageDataBytes.Count >= 13)
            {
                FirmwareVersion = messageDataBytes[0];
                // Big-endian: bytes 0x01,0x2C give revision 300.
                FirmwareRevision = (UInt16)((messageDataBytes[1] << 8) + messageDataBytes[2]);

                // Uses the same code-to-model table as WhatAreYouReport. An unlisted code yields
                // Unknown instead of failing.
                switch (messageDataBytes[3])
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

                // Only bits 6, 5, 4 and 1 of byte 4 are read; bits 7, 3, 2 and 0 are ignored.
                TwoPhoneLines = (messageDataBytes[4] & (1 << 6)) > 0;
                LocalProgrammingActive = (messageDataBytes[4] & (1 << 5)) > 0;
                PanelInResetMode = (messageDataBytes[4] & (1 << 4)) > 0;
                LocalFirmwareAuthorizationGranted = (messageDataBytes[4] & (1 << 1)) > 0;

                // Bytes 5 and 6 form one big-endian word, so the flag positions below count from
                // that word's top bit. Example: 0x80,0x20 gives 0x8020, which sets LogThreshold
                // (bit 15) and AcFail (bit 5) and clears every other flag.
                var tempStatus = (UInt16)((messageDataBytes[5] << 8) + messageDataBytes[6]);

                // Bits 12, 11, 6 and 0 of the word have no property and are skipped.
                LogThreshold = (tempStatus & (1 << 15)) > 0;
                LogOverflow = (tempStatus & (1 << 14)) > 0;
                PointBusFailSinceRpsHangup = (tempStatus & (1 << 13)) > 0;
                FailToCallSinceRpsHangup = (tempStatus & (1 << 10)) > 0;
                UserCodeTamperSinceRpsHangup = (tempStatus & (1 << 9)) > 0;
                SdiFailSinceRpsHangup = (tempStatus & (1 << 8)) > 0;
                CommunicationFailSinceRpsHangup = (tempStatus & (1 << 7)) > 0;
                AcFail = (tempStatus & (1 << 5)) > 0;
                BatteryMissing = (tempStatus & (1 << 4)) > 0;
                BatteryLow = (tempStatus & (1 << 3)) > 0;
                ParameterCrcDailinPif = (tempStatus & (1 << 2)) > 0;
                PhoneLineFailure = (tempStatus & (1 << 1)) > 0;

                // Both checksums are copied as raw big-endian words; nothing here checks them
                // against anything.
                RomChecksum = (UInt16)((messageDataBytes[7] << 8) + messageDataBytes[8]);
                ParamaterCrc = (UInt16)((messageDataBytes[9] << 8) + messageDataBytes[10]);

                // Only bits 0 to 7 are tested, and all of them come from byte 12. Byte 11 fills
                // the high half of the word but sets no priority flag. Example: byte 12 = 0x05
                // sets EventPriority1 and EventPriority3.
                var tempEventPriority = (UInt16)((messageDataBytes[11] << 8) + messageDataBytes[12]);

                EventPriority1 = (tempEventPriority & (1 << 0)) > 0;
                EventPriority2 = (tempEventPriority & (1 << 1)) > 0;
                EventPriority3 = (tempEventPriority & (1 << 2)) > 0;
                EventPriority4 = (tempEventPriority & (1 << 3)) > 0;
                EventPriority5 = (tempEventPriority & (1 << 4)) > 0;
                EventPriority6 = (tempEventPriority & (1 << 5)) > 0;
                EventPriority7 = (tempEventPriority & (1 << 6)) > 0;
                EventPriority8 = (tempEventPriority & (1 << 7)) > 0;
            }
        }

        /// <summary>
        /// Returns statuses the controller generates from its own state; the values decoded into
        /// this report are not passed along.
        /// </summary>
        public BoschStatus[] ConvertToStatus(BoschController controller)
        {
            return controller.GenerateStatusFromController();
        }
    }
}
