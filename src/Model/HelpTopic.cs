/*
 * Plain data holder pairing a help topic's display name, identifier and ticket value.
 */
namespace seltevan.Model
{
    public class HelpTopic
    {
        #region Properties

        public string Name { get; set; }
        public TopicID Id { get; set; }
        public string Value { get; set; }

        #endregion
    }
}
