/*
 * Creates an IStreamWriter for a file name; append defaults to false.
 */
namespace seltevan.Wrappers
{
    public interface IStreamWriterFactory
    {
        IStreamWriter CreateInstance(string fileName, bool append = false);
    }
}
