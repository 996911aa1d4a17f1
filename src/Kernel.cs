/*
 * Logging helpers that write to standard error, and the file-system abstraction through which a
 * document environment stores copies of files. EnvironmentClass only carries the IFileSystem it
 * was given, and LocalFileSystem implements it on a local folder.
 */
using System;
using System.IO;
using System.Reflection;
using CYVIVEX.Document;

namespace CYVIVEX.Kernel
{
    public static class CYVIVEXKernel
    {
        public static void LogError(int code, object sender, MethodBase method, string message)
        {
            // A null method leaves nothing between the dot and the colon, giving for example
            // "Report.: timeout".
            Console.Error.WriteLine(sender.GetType().Name + "." + method?.Name + ": " + message);
        }

        public static void LogException(int code, object sender, Exception exception)
        {
            Console.Error.WriteLine(sender.GetType().Name + ": " + exception);
        }
    }

    public enum FileSystemTypes
    {
        LOCAL,
        AZURE
    }

    public interface IFileSystem
    {
        FileSystemTypes Type { get; }
        Uri GetUri(string path);
        bool CopyFile(string sourceFile, DocumentTypes type, string uid, string extension, bool overwrite = false);
    }

    // File system of a document environment over a local root folder: <root>/<type>/<uid><extension>
    public class LocalFileSystem : IFileSystem
    {
        public LocalFileSystem(string root)
        {
            this.Root = root;
        }

        public string Root { get; private set; }
        public FileSystemTypes Type => FileSystemTypes.LOCAL;

        public Uri GetUri(string path)
        {
            // A relative path is resolved against the process's current directory before it
            // becomes a file URI.
            return new Uri(Path.GetFullPath(path));
        }

        public bool CopyFile(string sourceFile, DocumentTypes type, string uid, string extension, bool overwrite = false)
        {
            // The enum name becomes the folder, so uid "42" with extension ".pdf" for DATA lands
            // at <root>/DATA/42.pdf.
            string folder = Path.Combine(this.Root, type.ToString());
            string target = Path.Combine(folder, uid + extension);

            // Without overwrite, an existing target makes the copy return false instead of letting
            // File.Copy throw; with overwrite, File.Copy replaces it.
            if (File.Exists(target) && !overwrite)
            {
                return false;
            }
            // CreateDirectory does nothing when the folder exists, so only the first copy of each
            // type creates it.
            Directory.CreateDirectory(folder);
            File.Copy(sourceFile, target, overwrite);
            return true;
        }
    }

    public class EnvironmentClass
    {
        public EnvironmentClass(IFileSystem fileSystem)
        {
            this.FileSystem = fileSystem;
        }

        public IFileSystem FileSystem { get; private set; }
    }
}
