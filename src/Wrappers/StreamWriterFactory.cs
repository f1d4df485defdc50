/*
 * Creates a StreamWriterWrap for a file path, which overwrites the file unless append is true.
 */
namespace seltevan.Wrappers
{
    public class StreamWriterFactory : IStreamWriterFactory
    {
        #region IStreamWriterFactory Implementation

        public IStreamWriter CreateInstance(string fileName, bool append = false)
        {
            return new StreamWriterWrap(fileName, append);
        }

        #endregion
    }
}
