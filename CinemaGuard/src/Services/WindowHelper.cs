using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace Cinema_Guard.Services;

/// <summary>Small window utilities the views share.</summary>
public static class WindowHelper
{
    /// <summary>The HWND, needed by Win32-style pickers.</summary>
    public static nint GetHandle(Window? window) => window == null ? nint.Zero : WindowNative.GetWindowHandle(window);

    /// <summary>Dialogs must be parented to the right window before they can be shown.</summary>
    public static void SetXamlRoot(ContentDialog dialog, Window? window)
    {
        // With no window or no content yet the dialog is left unparented and the caller's
        // ShowAsync will fail.
        if (window?.Content != null) dialog.XamlRoot = window.Content.XamlRoot;
    }
}
