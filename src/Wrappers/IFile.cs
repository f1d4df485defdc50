/*
 * File system calls PartialDownloader needs, so a substitute can be passed to its internal
 * constructor.
 */
namespace seltevan.Wrappers
{
    public interface IFile
    {
        void Delete(string fileName);
        bool Exists(string fileName);
        void Move(string sourceFileName, string destinationFileName);
        void WriteAllBytes(string path, byte[] bytes);
    }
}
