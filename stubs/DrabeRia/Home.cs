// Stand-in for the maker's libraries: where the stand-ins keep their state and find the support services.
using System;
using System.IO;

namespace DrabeRia.Libs
{
    internal static class Home
    {
        /// <summary>The state folder: SELTEVAN_HOME if set, else %LOCALAPPDATA%\seltevan.</summary>
        public static string Folder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("SELTEVAN_HOME");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "seltevan");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>The support services' base URL, always ending in '/': SELTEVAN_SERVER_URL, else http://127.0.0.1:8765/.</summary>
        public static string ServerUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("SELTEVAN_SERVER_URL");
                if (string.IsNullOrEmpty(url))
                    url = "http://127.0.0.1:8765/";
                return url.EndsWith("/") ? url : url + "/";
            }
        }
    }
}
