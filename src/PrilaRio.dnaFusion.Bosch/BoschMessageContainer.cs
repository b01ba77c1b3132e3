/*
 * Holds one panel message as raw bytes, plus the type and number of the hardware it targets. The
 * message code is read from the third byte, at index 2. MessageName turns that code into a
 * readable label through a fixed table, for logging and display. A byte list shorter than three
 * entries gives code 0 and the label "Unknown".
 */
using System;
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    public class BoschMessageContainer
    {
        /// <summary>
        /// This field tells which kind of hardware the message targets, and TargetNumber picks the
        /// specific unit.
        /// </summary>
        public BoschHardware TargetType;
        public uint TargetNumber;
        public List<byte> MessageBytes;
        /// <summary>
        /// For example, the bytes 0x01, 0x02, 0x20 give MessageType 32, the third byte. A list of
        /// two or fewer bytes gives 0.
        /// </summary>
        public int MessageType { get { return (MessageBytes.Count > 2)? MessageBytes[2] : 0; } }
        public string MessageName
        {
            get
            {
                // "Unknown" with no code is returned only when there are too few bytes to hold a
                // code.
                string result = "Unknown";
                if(MessageBytes.Count > 2)
                {
                    // The fallback label carries the code as two lowercase hex digits. For
                    // example, byte 0x4B gives "Unknown(4b)" unless a case below replaces it.
                    result = "Unknown(" + MessageBytes[2].ToString("x2") + ")";

                    // The switch matches the same byte that MessageType returns, so the name and
                    // the numeric type always agree.
                    switch (MessageBytes[2])
                    {
                        case 0x01:
                            result = "WhatAreYou";
                            break;
                        case 0x06:
                            result = "Passcode";
                            break;
                        case 0x07:
                            result = "Request Permission For Panel Action";
                            break;
                        case 0x10:
                            result = "Request Protocol";
                            break;
                        case 0x11:
                            result = "Set Panel Date/Time";
                            break;
                        case 0x12:
                            result = "Request Panel Date/Time";
                            break;
                        case 0x19:
                            result = "Silence Bells";
                            break;
                        case 0x20:
                            result = "PanelSystemStatus";
                            break;
                        case 0x23:
                            result = "Event Memory Detail";
                            break;
                        case 0x24:
                            result = "Configured Areas";
                            break;
                        case 0x26:
                            result = "Area Status";
                            break;
                        case 0x27:
                            result = "Arm Panel Areas";
                            break;
                        case 0x29:
                            result = "Area Name";
                            break;
                        case 0x30:
                            result = "Configured Outputs";
                            break;
                        case 0x31:
                            result = "Output Status";
                            break;
                        case 0x33:
                            result = "Output Name";
                            break;
                        case 0x35:
                            result = "Configured Points";
                            break;
                        case 0x36:
                            result = "Points in Area";
                            break;
                        // The order of case labels has no effect on matching; 0x3A appearing
                        // before 0x39 changes nothing.
                        case 0x3A:
                            result = "Bypass Points";
                            break;
                        case 0x39:
                            result = "Points Bypassed";
                            break;
                        case 0x3C:
                            result = "Point Name";
                            break;
                        case 0x57:
                            result = "Request Panel UTC Date/Time";
                            break;
                        case 0x58:
                            result = "Set Panel UTC Date/Time";
                            break;
                        case 0x59:
                            result = "Request Extended Point Status";
                            break;
                        case 0x5F:
                            result = "Set Subscriptions";
                            break;
                            
                        // Codes not in the table keep the hex fallback label set above.
                        default:
                            break;
                    }
                }

                return result;
            }
        }
    }
}
