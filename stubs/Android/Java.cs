// Host stand-in for the Java bindings (Java.Lang, Java.IO, Java.Util.Concurrent): the called
// members only, over System.IO.
using System;
using System.IO;

namespace Java.Lang
{
    public class Object { }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string path;
        public File(string pathname) { path = pathname; }
        public string AbsolutePath => Path.GetFullPath(path);
        public bool Exists() => System.IO.File.Exists(path) || Directory.Exists(path);

        public bool CreateNewFile()
        {
            if (Exists())
            {
                return false;
            }
            // When the parent directory is missing, this throws DirectoryNotFoundException rather
            // than the Java.IO.IOException that Java's createNewFile throws.
            System.IO.File.Create(path).Dispose();
            return true;
        }
    }

    public class IOException : Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
        public void PrintStackTrace() => Console.Error.WriteLine(this);
    }

    public class OutputStream : Java.Lang.Object
    {
        protected Stream stream;
        public void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);
        public void Close() => stream.Dispose();
    }

    public class FileOutputStream : OutputStream
    {
        public FileOutputStream(File file) { stream = new FileStream(file.AbsolutePath, FileMode.Create); }
    }
}

namespace Java.Util.Concurrent
{
    public enum TimeUnit { Seconds }
}
