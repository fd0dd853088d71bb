/*
 * Opens a requested file read-only beneath the processor's DocRoot, or beneath the current
 * directory when there is no processor or root. Leading slashes are trimmed so the identifier is
 * joined as a relative path, and a resolved path outside the root raises FileNotFoundException.
 */
using System;
using System.IO;

namespace HTTPServer
{
    public class FileStreamProvider : IStreamProvider
    {
        public Stream GetStream(HttpProcessor processor, string identifier)
        {
            string root = (processor == null || string.IsNullOrEmpty(processor.DocRoot))
                ? Directory.GetCurrentDirectory()
                : processor.DocRoot;
            root = Path.GetFullPath(root);
            // The trailing separator keeps a root like C:\www from matching a sibling such as
            // C:\wwwx during the prefix test.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            FileInfo info = new FileInfo(Path.Combine(root, identifier.TrimStart('\\', '/')));
            identifier = info.FullName;
            if (!identifier.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new FileNotFoundException("File not found");
            }
            return new FileStream(identifier, FileMode.Open, FileAccess.Read);
        }
    }
}
