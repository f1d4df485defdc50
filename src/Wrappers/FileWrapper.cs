/*
 * Implements IFile by passing each call, with the same arguments, to the System.IO.File method of
 * the same name; exceptions propagate unchanged, and deleting a missing file does not throw.
 */
namespace seltevan.Wrappers
{
    using System.IO;

    public class FileWrapper : IFile
    {
        public void Delete(string fileName)
        {
            File.Delete(fileName);
        }

        public bool Exists(string fileName)
        {
            return File.Exists(fileName);
        }

        public void Move(string sourceFileName, string destinationFileName)
        {
            File.Move(sourceFileName, destinationFileName);
        }

        public void WriteAllBytes(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
        }
    }
}
