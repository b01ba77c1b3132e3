/*
 * Parses an asynchronous walk-test payload into an ordered list of entries. Each entry pairs a
 * point number and its status with a count of points still untested. The constructor returns the
 * number of bytes consumed, so the caller can keep reading after it.
 */
using PrilaRio.dnaFusion.Bosch.Status;
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    /// <summary>
    /// A plain record, filled once per payload entry by WalkTestAsyncReport; it has no behaviour of
    /// its own.
    /// </summary>
    class WalkTestStateEntry
    {
        public ushort PointNumber;
        public ushort UntestedPointCount;
        public BoschPointStatus PointStatus;
    }


    class WalkTestAsyncReport : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType
        {
            get { return BoschProtocolMessageType.WalkTestAsyncReport; }
        }

        public List<WalkTestStateEntry> WalkTestStates;

        /// <summary>
        /// Layout is one count byte, then five-byte entries: the untested count (big-endian), the
        /// point number (big-endian) and a status code. Example: [1, 0x00,0x05, 0x00,0x0C, 0x03]
        /// gives one entry with 5 untested, point 12, Normal, and bytesProcessed 6.
        /// </summary>
        public WalkTestAsyncReport(List<byte> asyncMessage, out int bytesProcessed)
        {
            bytesProcessed = 0;       

            WalkTestStates = new List<WalkTestStateEntry>();

            if (asyncMessage.Count > 0)
            {
                var changeCount = asyncMessage[bytesProcessed++];
                // Stops at the declared count or when fewer than five bytes remain. Because
                // entries go into a list rather than a dictionary, a point reported twice is kept
                // twice, in payload order.
                while (changeCount-- > 0 && bytesProcessed + 5 <= asyncMessage.Count)
                {
                    var untestedPoints = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);
                    var pointNumber = (ushort)((asyncMessage[bytesProcessed++] << 8) + asyncMessage[bytesProcessed++]);

                    BoschPointStatus pointStatus = BoschPointStatus.Unknown;

                    // Status codes use the shared point-status mapping: 1 to 6 are named, anything
                    // else is Unknown.
                    switch (asyncMessage[bytesProcessed++])
                    {
                        case 1:
                            pointStatus = BoschPointStatus.Short;
                            break;
                        case 2:
                            pointStatus = BoschPointStatus.Open;
                            break;
                        case 3:
                            pointStatus = BoschPointStatus.Normal;
                            break;
                        case 4:
                            pointStatus = BoschPointStatus.Missing;
                            break;
                        case 5:
                            pointStatus = BoschPointStatus.RX2;
                            break;
                        case 6:
                            pointStatus = BoschPointStatus.RX3;
                            break;
                        case 0:
                        case 255:
                        default:
                            pointStatus = BoschPointStatus.Unknown;
                            break;
                    }

                    var walkTestStateEntry = new WalkTestStateEntry()
                    {
                        PointNumber = pointNumber,
                        UntestedPointCount = untestedPoints,
                        PointStatus = pointStatus
                    };

                    WalkTestStates.Add(walkTestStateEntry);
                }
            }
        }
    }
}
