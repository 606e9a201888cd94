using System.IO;
using System.Linq;

namespace AlraTro.Utils
{
    public static class Tools
    {
        /// <summary>
        /// True when one of the paths is a whole drive (a root such as "C:\" or "D:\"), which is never sent.
        /// </summary>
        public static bool ContainsDisk(string[] paths)
        {
            return paths.Any(p => new DirectoryInfo(p).Parent == null);
        }
    }
}
