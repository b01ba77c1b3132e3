/*
 * Maps the first byte of a passcode reply onto a UserAuthorization value, using NotAuthorized for
 * anything it does not recognise.
 */
using System.Collections.Generic;

namespace PrilaRio.dnaFusion.Bosch
{
    class PasscodeReport : IBoschProtocolMessage
    {
        public UserAuthorization Authorized { get; set; }

        public BoschProtocolMessageType ProtocolMessageType
        {
            get { return BoschProtocolMessageType.PasscodeReport; }
        }

        /// <summary>
        /// An empty payload and any code other than 0x01 or 0x02 both give NotAuthorized, so only
        /// 0x01 grants Authorized. Extra bytes are ignored.
        /// </summary>
        public PasscodeReport(List<byte> messageDataBytes)
        {
            if (messageDataBytes.Count > 0)
            {
                switch (messageDataBytes[0])
                {
                    case 0x00:
                        Authorized = UserAuthorization.NotAuthorized;
                        break;
                    case 0x01:
                        Authorized = UserAuthorization.Authorized;
                        break;
                    case 0x02:
                        Authorized = UserAuthorization.ConnectionInUse;
                        break;
                    default:
                        Authorized = UserAuthorization.NotAuthorized;
                        break;
                }
            }
            else
            {
                Authorized = UserAuthorization.NotAuthorized;
            }
        }
    }
}
