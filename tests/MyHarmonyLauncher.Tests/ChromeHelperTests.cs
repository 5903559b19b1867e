using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MyHarmonyLauncher.Tests
{
    public class ChromeHelperTests
    {
        /// <summary>
        /// The public call returns at once where the platform is not Windows, so the overload that
        /// takes the Local State file is called.
        /// </summary>
        [Theory]
        [InlineData("{\"mailto\":true}")]
        [InlineData("{}")]
        public void AddsHarmonyEntryAndKeepsTheOthers(string excludedSchemes)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "{\"protocol_handler\":{\"excluded_schemes\":" + excludedSchemes + "},\"browser\":1}");

            typeof(mainForm).Assembly.GetType("MyHarmonyLauncher.ChromeHelper")
                .GetMethod("AddHarmonyEntryToChromeLocalStore", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { file });

            JObject state = JObject.Parse(File.ReadAllText(file));
            JObject schemes = (JObject)state["protocol_handler"]["excluded_schemes"];
            Assert.False((bool)schemes["harmony"]);
            Assert.Equal(JObject.Parse(excludedSchemes).Count + 1, schemes.Count);
            Assert.Equal(1, (int)state["browser"]);
        }
    }
}
