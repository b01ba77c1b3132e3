/*
 * Turns the data bytes of a negative acknowledgement into a NakType and pairs it with a message
 * container handed in by the caller. The constructor reads only the first data byte and maps it
 * through a fixed table. Any byte not in that table becomes NonSpecific, so an unknown code never
 * throws. The container is stored unchanged and exposed read-only, while NakCode can still be
 * overwritten after construction.
 */
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    class NakReport : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType
        {
            get { return BoschProtocolMessageType.NAK; }
        }
        public NakType NakCode { get; set; }

        /// <summary>
        /// Assigned only in the constructor and exposed without a setter, so the container kept
        /// with this NAK cannot be swapped after parsing.
        /// </summary>
        private BoschMessageContainer _transmittedMessage;
        public BoschMessageContainer TransmittedMessage
        {
            get { return _transmittedMessage; }
        }

        /// <summary>
        /// Precondition: messageDataBytes holds at least one byte, because index 0 is read without
        /// a length check and an empty List indexer throws ArgumentOutOfRangeException. Bytes after
        /// the first are ignored.
        /// </summary>
        public NakReport(List<byte> messageDataBytes, BoschMessageContainer transmittedMessage)
        {
            _transmittedMessage = transmittedMessage;

            // Recognised codes sit in separate runs: 0x01 to 0x0E, 0x20 to 0x24, 0x40 to 0x44, and
            // 0xE0 to 0xEF with 0xEE absent. Example: a first byte of 0x05 sets DataOutOfRange,
            // while 0xEE or 0x10 falls through to NonSpecific.
            switch (messageDataBytes[0])
            {
                case 0x01:
                    NakCode = NakType.ChecksumFailure;
                    break;
                case 0x02:
                    NakCode = NakType.InvalidLength;
                    break;
                case 0x03:
                    NakCode = NakType.InvalidCommand;
                    break;
                case 0x04:
                    NakCode = NakType.InvalidInterfaceState;
                    break;
                case 0x05:
                    NakCode = NakType.DataOutOfRange;
                    break;
                case 0x06:
                    NakCode = NakType.NoAuthority;
                    break;
                case 0x07:
                    NakCode = NakType.UnsupportedCommand;
                    break;
                case 0x08:
                    NakCode = NakType.CannotArmPanel;
                    break;
                case 0x09:
                    NakCode = NakType.InvalidRemoteId;
                    break;
                case 0x0A:
                    NakCode = NakType.InvalidLicense;
                    break;
                case 0x0B:
                    NakCode = NakType.InvalidMagicNumber;
                    break;
                case 0x0C:
                    NakCode = NakType.ExpiredLicense;
                    break;
                case 0x0D:
                    NakCode = NakType.ExpiredMagicNumber;
                    break;
                case 0x0E:
                    NakCode = NakType.UnsupportedFormatVersion;
                    break;
                case 0x20:
                    NakCode = NakType.ExecutionFunctionNoErrors;
                    break;
                case 0x21:
                    NakCode = NakType.ExecutionFunctionInvalidArea;
                    break;
                case 0x22:
                    NakCode = NakType.InvalidCommand;
                    break;
                case 0x23:
                    NakCode = NakType.ExecutionFunctionNotAuthenticated;
                    break;
                case 0x24:
                    NakCode = NakType.ExecutionFunctionInvalidUser;
                    break;
                case 0x40:
                    NakCode = NakType.ExecutionFunctionParameterIncorrect;
                    break;
                case 0x41:
                    NakCode = NakType.ExecutionFunctionSequenceWrong;
                    break;
                case 0x42:
                    NakCode = NakType.ExecutionFunctionInvalidConfigurationRequest;
                    break;
                case 0x43:
                    NakCode = NakType.ExecutionFunctionInvalidSize;
                    break;
                case 0x44:
                    NakCode = NakType.ExecutionFunctionTimeOut;
                    break;
                case 0xE0:
                    NakCode = NakType.NoRfDeviceWithThatRfid;
                    break;
                case 0xE1:
                    NakCode = NakType.BadRfidNotProperFormat;
                    break;
                case 0xE2:
                    NakCode = NakType.TooManyRfDevices;
                    break;
                case 0xE3:
                    NakCode = NakType.DuplicateRfid;
                    break;
                case 0xE4:
                    NakCode = NakType.DuplicateAccessCard;
                    break;
                case 0xE5:
                    NakCode = NakType.BadAccessCardData;
                    break;
                case 0xE6:
                    NakCode = NakType.BadLanguageChoice;
                    break;
                case 0xE7:
                    NakCode = NakType.BadSupervisionModeSelection;
                    break;
                case 0xE8:
                    NakCode = NakType.BadEnableDisableChoice;
                    break;
                case 0xE9:
                    NakCode = NakType.BadMonth;
                    break;
                case 0xEA:
                    NakCode = NakType.BadDay;
                    break;
                case 0xEB:
                    NakCode = NakType.BadHour;
                    break;
                case 0xEC:
                    NakCode = NakType.BadMinute;
                    break;
                case 0xED:
                    NakCode = NakType.BadTimeEditChoice;
                    break;
                case 0xEF:
                    NakCode = NakType.BadRemoteEnable;
                    break;
                // Catches every byte not listed above, including 0x00 and the gaps between the
                // runs, so parsing a NAK always yields some code.
                default:
                    NakCode = NakType.NonSpecific;
                    break;
            }
        }
    }
}
