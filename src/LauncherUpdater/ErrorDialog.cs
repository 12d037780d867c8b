using System.Runtime.InteropServices;

/// <summary>
/// The updater's user-facing error box: a Windows message box through user32 MessageBoxW.
/// Where there is no user32 the call throws, and ShowUserFacingUpdateError swallows it.
/// </summary>
internal static class ErrorDialog
{
    private const uint MbOk = 0x00000000;
    private const uint MbIconError = 0x00000010;
    private const uint MbTopMost = 0x00040000;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr owner, string text, string caption, uint type);

    internal static void Show(string message, string title)
    {
        MessageBox(IntPtr.Zero, message, title, MbOk | MbIconError | MbTopMost);
    }
}
