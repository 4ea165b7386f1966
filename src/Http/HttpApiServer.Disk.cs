namespace ValneRo.Http;

public sealed partial class HttpApiServer
{
    /// <summary>
    /// Total bytes of the volume holding path (0 when unknown); free bytes through freeBytes. A path
    /// that does not exist yet is measured at its nearest existing parent folder.
    /// </summary>
    private static long GetDiskSpace(string path, out long freeBytes)
    {
        freeBytes = 0;
        try
        {
            var dir = Path.GetFullPath(path);
            while (!Directory.Exists(dir) && Path.GetDirectoryName(dir) is { } parent) dir = parent;
            var drive = new DriveInfo(dir);
            freeBytes = drive.AvailableFreeSpace;
            return drive.TotalSize;
        }
        catch { return 0; }
    }
}
