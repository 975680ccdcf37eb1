using System.IO;
using System.Text;

namespace ThunderScreen.App.Diagnostics;

/// <summary>
/// Reads the tail of the most recent log file with a shared read, so the running app can keep writing it.
/// </summary>
internal static class LogTailReader
{
    public static (string? File, IReadOnlyList<string> Lines) ReadTail(string directory, int maxLines)
    {
        // The newest file is chosen by last write time, not by name. A directory that does not
        // exist throws here, and the caller's section handler catches it.
        FileInfo? newest = new DirectoryInfo(directory)
            .EnumerateFiles("thunderscreen-*.log")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault();

        if (newest is null)
        {
            return (null, []);
        }

        // The queue holds a sliding window of at most maxLines lines. For example, with maxLines =
        // 200 and a 1,000-line file, lines 801 to 1,000 remain. The file is read from start to
        // end, so the time taken grows with its size.
        Queue<string> window = new(maxLines + 1);
        // Write and Delete sharing are required because the app's logger keeps the file open for
        // writing. A read-only share would fail to open it.
        using (FileStream stream = new(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        using (StreamReader reader = new(stream, Encoding.UTF8))
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                window.Enqueue(line);
                if (window.Count > maxLines)
                {
                    window.Dequeue();
                }
            }

            return (newest.FullName, window.ToList());
        }
    }
}
