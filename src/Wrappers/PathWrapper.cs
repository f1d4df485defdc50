/*
 * Implements IPath by passing each call to the System.IO.Path method of the same name; a null
 * element given to Combine makes Path.Combine throw ArgumentNullException.
 */
namespace seltevan.Wrappers
{
    using System.IO;

    public class PathWrapper : IPath
    {
        public string Combine(params string[] paths)
        {
            return Path.Combine(paths);
        }

        public string GetExtension(string path)
        {
            return Path.GetExtension(path);
        }

        public string GetFileNameWithoutExtension(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }
    }
}
