/*
 * Immutable holder for a single title string set at construction.
 */
namespace seltevan.Model
{
    public class DataItem
    {
        public string Title { get; private set; }

        public DataItem(string title)
        {
            this.Title = title;
        }
    }
}
