/*
 * Plain data holder pairing a display Name with a Url string.
 */
namespace seltevan.Model
{
    public class HelpTopicLink
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}
