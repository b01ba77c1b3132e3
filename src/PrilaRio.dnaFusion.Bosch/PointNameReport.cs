using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrilaRio.dnaFusion.Bosch
{
    class PointNameReport : IBoschProtocolMessage
    {
        public BoschProtocolMessageType ProtocolMessageType
        {
            get
            {
                return BoschProtocolMessageType.PointNameReport;
            }
        }

        public ushort PointNumber { get; set; }
        public string PointName { get; set; }

        public PointNameReport(List<byte> pointNumberAsBytes, List<byte> messageDataBytes)
        {
            PointNumber = 0;

            // The point number is big-endian across exactly two bytes. Null or any other length
            // leaves it 0.
            if (pointNumberAsBytes != null && pointNumberAsBytes.Count == 2)
            {
                PointNumber = (ushort)((pointNumberAsBytes[0] << 8) + pointNumberAsBytes[1]);
            }

            if (messageDataBytes.Count > 0)
            {
                /* Well covering our butt here since if I run into a terminating 0 I have to toss it. */
                try
                {
                    // A trailing zero is treated as a terminator and dropped, so 'D','o','o','r',0
                    // gives "Door".
                    if (messageDataBytes.Last() == 0) /* strip terminating 0, throws exception when empty */
                    {
                        PointName = Encoding.ASCII.GetString(messageDataBytes.GetRange(0, messageDataBytes.Count - 1).ToArray());
                    }
                    else /* Lord help us if the terminating 0 is on transmition, but that happens sometimes, technically it means the message data is too long */
                    {
                        // With no trailing zero the whole payload becomes the name, and any zero
                        // bytes inside it stay in the string.
                        PointName = Encoding.ASCII.GetString(messageDataBytes.ToArray());
                    }
                } 
                catch
                {
                    PointName = $"Unspecified Point";
                }
            }
            else
            {
                // Distinct placeholders tell an empty payload apart from one that failed to
                // decode.
                PointName = $"Empty Point";
            }
        }
    }
}
