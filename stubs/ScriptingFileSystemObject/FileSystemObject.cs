// Stand-in for Scripting.FileSystemObject (Windows COM, scrrun.dll "Microsoft Scripting Runtime"):
// only the members CoffeeDevice calls. Folder.Size sums the lengths of all files under the folder.
using System.IO;
using System.Linq;

namespace Scripting
{
    public class FileSystemObject
    {
        public Folder GetFolder(string path)
        {
            return new Folder(path);
        }
    }

    public class Folder
    {
        private readonly string mPath;

        internal Folder(string path)
        {
            mPath = path;
        }

        public long Size
        {
            get { return new DirectoryInfo(mPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        }
    }
}
