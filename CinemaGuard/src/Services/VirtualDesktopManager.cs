using System.Runtime.InteropServices;

namespace Cinema_Guard.Services;

public static partial class VirtualDesktops
{
    /// <summary>The Shell's object behind IVirtualDesktopManager (CLSID_VirtualDesktopManager).</summary>
    [ComImport, Guid("aa509086-5ca9-4c25-8f95-589d3c07b48a")]
    private class VirtualDesktopManager
    {
    }
}
