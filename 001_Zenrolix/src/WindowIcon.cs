using Godot;

namespace Zenrolix;

/// <summary>
/// The window's own title-bar and switcher icon on Windows. The .ico is read as
/// bytes from <c>res://icon.ico</c>, copied to <c>user://</c>, and its 16 and 32 px
/// frames are loaded and handed to Win32 as ICON_SMALL/ICON_BIG, followed by a
/// SWP_FRAMECHANGED nudge. It is applied again once the window exists, hence the
/// timer in VideoBoot.
/// </summary>
public static class WindowIcon
{
	private const string Source = "res://icon.ico";
	private const string Copy = "user://icon.ico";
	private const int SetIcon = 0x0080, IconSmall = 0, IconBig = 1;
	private const uint LoadFromFile = 0x0010, ImageIcon = 1, FrameChanged = 0x0027;

	[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern nint LoadImage(nint instance, string name, uint type, int width, int height, uint load);
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

	public static void Apply()
	{
		// Only on Windows with a real display and a bundled icon; the Win32 calls below exist only
		// there.
		if (!OS.HasFeature("windows") || Runtime.IsHeadless() || !FileAccess.FileExists(Source))
			return;
		var window = (nint)DisplayServer.WindowGetNativeHandle(DisplayServer.HandleType.WindowHandle);
		if (window == 0)
			return;
		var path = ProjectSettings.GlobalizePath(Copy);
		var bytes = FileAccess.GetFileAsBytes(Source);
		if (bytes.Length == 0)
			return;
		System.IO.File.WriteAllBytes(path, bytes);

		// One load per size, so Windows picks the matching 16 px and 32 px frames from the .ico.
		var small = LoadImage(0, path, ImageIcon, 16, 16, LoadFromFile);
		var big = LoadImage(0, path, ImageIcon, 32, 32, LoadFromFile);
		// A failed load returns 0, and that size is then skipped without touching the other.
		if (small != 0)
			SendMessage(window, SetIcon, IconSmall, small);
		if (big != 0)
			SendMessage(window, SetIcon, IconBig, big);
		// With position and size zero, the flags must keep the window where it is while still
		// redrawing the frame so the new icon appears.
		SetWindowPos(window, 0, 0, 0, 0, 0, FrameChanged);
	}
}
