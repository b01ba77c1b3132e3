/*
 * Holds one command for a target, stamped with the local arrival time when created, plus its
 * processing time, failure flag and error text.
 */
using System;

namespace PrilaRio.dnaFusion.Bosch {
  class MessageLog {
    public MessageLog() {
      Arrived = DateTime.Now;
    }
    public string Target { get; set; }
    public DateTime Arrived { get; set; }
    public DateTime Processed { get; set; }
    public string Command { get; set; }
    public bool Failed { get; set; }
    public string Error { get; set; }
  }
}
