using System.Runtime.InteropServices;

namespace CinemaGuard.Core.Tools;

/// <summary>Deletes the originals: to the Recycle Bin through the Windows shell, or for good.</summary>
public static class RecycleBin
{
    /// <summary>Whether the shell may show its error dialogs; off when no one is there to answer them.</summary>
    public static bool ShowErrorDialogs { get; set; } = true;

    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT operation);

    /// <summary>Moves the file to the Recycle Bin; a missing file is fine.</summary>
    public static void Send(string path)
    {
        if (!File.Exists(path)) return;
        var operation = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            // The shell takes a list of names, each ended by a null, the list by a second one.
            pFrom = Path.GetFullPath(path) + "\0\0",
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | (ShowErrorDialogs ? 0 : FOF_NOERRORUI)),
        };
        var result = SHFileOperation(ref operation);
        if (result != 0 || operation.fAnyOperationsAborted != 0)
        {
            throw new IOException($"Could not move {Path.GetFileName(path)} to the Recycle Bin (error {result}).");
        }
    }

    /// <summary>Deletes the file for good; a missing file is fine.</summary>
    public static void DeletePermanently(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
