/*
 * Lists the results of a user authorization check, including connection in use.
 */
using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch
{
  public enum UserAuthorization
  {
    Authorized,
    NotAuthorized,
    ConnectionInUse
  }
}
