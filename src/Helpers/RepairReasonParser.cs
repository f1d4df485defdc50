/*
 * Loads pairs of repair reason strings from a JSON file named clean.json in the current working
 * directory into a public list. Any text before the first opening brace is ignored.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;

namespace seltevan.Helpers
{
    public class RepairReasonParser
    {
        public List<RepairReasonString> RepairReasonStrings = new List<RepairReasonString>();
        public void ParseRepairReasons()
        {
            var jsonFile = Path.Combine(Directory.GetCurrentDirectory(), "clean.json");
            if (File.Exists(jsonFile))
            {
                var jsonString = File.ReadAllText(jsonFile);
                // Any prefix before the first '{' is cut off so parsing starts at the object; with
                // no brace the text is parsed unchanged.
                int firstPossibleJsonCharIndex = jsonString.IndexOf('{');
                if (firstPossibleJsonCharIndex >= 0 && firstPossibleJsonCharIndex < jsonString.Length)
                {
                    jsonString = jsonString.Substring(firstPossibleJsonCharIndex);
                }
                if (!string.IsNullOrEmpty(jsonString))
                {
                    // Malformed JSON throws here, and this method does not catch it.
                    JObject cleanJson = JObject.Parse(jsonString);
                    if (cleanJson["repairReasonList"] != null)
                    {
                        RepairReasonString[] repairReasons = cleanJson["repairReasonList"].ToObject<RepairReasonString[]>();
                        // Entries are appended, so each further call adds the file's reasons
                        // again.
                        RepairReasonStrings.AddRange(repairReasons);
                    }
                }
            }
        }
    }

    public class RepairReasonString
    {
        public string ReasonString1 { get; set; }
        public string ReasonString2 { get; set; }
    }
}
