using System.Runtime.InteropServices;

namespace Cinema_Guard.Services;

/// <summary>The Shell's taskbar button interface (shobjidl_core.h), for <see cref="TaskbarProgress"/>.</summary>
/// <remarks>
/// A COM interface declared in C# cannot inherit its vtable, so ITaskbarList's and ITaskbarList2's methods
/// come first, in their order; the declaration stops after the last method used.
/// </remarks>
[ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ITaskbarList3
{
    // ITaskbarList
    void HrInit();
    void AddTab(nint window);
    void DeleteTab(nint window);
    void ActivateTab(nint window);
    void SetActiveAlt(nint window);

    // ITaskbarList2
    void MarkFullscreenWindow(nint window, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);

    // ITaskbarList3
    void SetProgressValue(nint window, ulong completed, ulong total);
    void SetProgressState(nint window, TaskbarProgressState state);
}

/// <summary>The Shell's TaskbarList object (CLSID_TaskbarList).</summary>
[ComImport, Guid("56fdf344-fd6d-11d0-958a-006097c9a090"), ClassInterface(ClassInterfaceType.None)]
internal class TaskbarList
{
}

/// <summary>TBPFLAG: how the taskbar button shows progress.</summary>
internal enum TaskbarProgressState
{
    /// <summary>No bar.</summary>
    NoProgress = 0,

    /// <summary>The green bar.</summary>
    Normal = 2,
}
