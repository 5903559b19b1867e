/*
 * Builds a JSON object string by hand from a LogRequest, appending each field between fixed key
 * text and passing its value through Escape; email and accountId are always written as null,
 * whatever the request holds.
 */
using Newtonsoft.Json;
using System.Linq;
using System.Text;

namespace MyHarmonyLauncher
{
    class JsonCreater
    {
        public static string ToJson(LogRequest logRequest)
        {
            StringBuilder msg = new StringBuilder();
            msg.Append("{\"msg\":\"");
            msg.Append(Escape(logRequest.msg));
            msg.Append("\",\"email\":null,\"accountId\":null,\"date\":\"");
            // DateTime.ToString() follows the current culture, so the date text varies by machine.
            msg.Append(Escape(logRequest.date.ToString()));
            msg.Append("\",\"mode\":\"");
            msg.Append(Escape(logRequest.mode));
            msg.Append("\",\"clientType\":\"");
            msg.Append(Escape(logRequest.clientType));
            msg.Append("\",\"host\":\"");
            msg.Append(Escape(logRequest.host));
            msg.Append("\",\"LogType\":\"");
            msg.Append(Escape(logRequest.LogType));
            msg.Append("\"}");
            return msg.ToString();
        }

        private static string Escape(object value)
        {
            // A null value becomes an empty string, so the field shows up as "" rather than null.
            if (value == null)
            {
                return "";
            }
            // JsonConvert.ToString wraps the text in quotes and escapes it, so a"b becomes "a\"b";
            // Substring then drops the outer quotes, leaving a\"b.
            string quoted = JsonConvert.ToString(value.ToString());
            return quoted.Substring(1, quoted.Length - 2);
        }
    }
}
