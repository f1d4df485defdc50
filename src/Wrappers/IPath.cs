/*
 * Path calls PartialDownloader uses to build temporary and final file names.
 */
namespace seltevan.Wrappers
{
    public interface IPath
    {
        string Combine(params string[] paths);

        string GetExtension(string path);

        string GetFileNameWithoutExtension(string path);
    }
}
