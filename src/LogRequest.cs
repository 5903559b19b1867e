/*
 * Carries one log entry to JsonCreater.ToJson; msg is typed object, so any value is written out
 * through its ToString.
 */
using System;

namespace MyHarmonyLauncher
{
    public class LogRequest
    {
        public object msg { get; set; }
        public string email { get; set; }
        public string accountId { get; set; }
        public DateTime date { get; set; }
        public string mode { get; set; }
        public string clientType { get; set; }
        public string host { get; set; }
        public string LogType { get; set; }
    }
}
