// Stand-in, not the real thing: the host that the in-game overlay library (IGL), user32 and the Chromium
// Embedded Framework keep for RigWindow, in memory. Its public calls let the example and the tests act as
// the game, the user and the page, and read back what the host holds.
namespace Ixtelin.RIG
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;

    public class HostWindow
    {
        internal unsafe HWND__* Handle;
        internal unsafe IIGL_Callbacks* Callbacks;
        public Rectangle Bounds;
        public bool Visible;
        public int ExStyle = 0x8;
        public string Url = "";
        public bool Registered;
        public bool RawInput;
        public readonly List<Rectangle> DragRects = new List<Rectangle>();
    }

    internal class HostHotKey
    {
        public IntPtr Window;
        public int Id;
        public int Modifiers;
        public int Key;
    }

    public static unsafe class OverlayHost
    {
        internal static readonly Dictionary<IntPtr, HostWindow> s_windows = new Dictionary<IntPtr, HostWindow>();
        internal static readonly List<HostHotKey> s_hotKeys = new List<HostHotKey>();

        public static Dictionary<string, string> Cookies { get; } = new Dictionary<string, string>();

        public static string GameCatcher { get; internal set; }

        public static bool InGame { get; private set; }

        public static bool OverlayInput { get; private set; }

        public static HostWindow Window(IntPtr handle)
        {
            HostWindow window;
            s_windows.TryGetValue(handle, out window);
            return window;
        }

        internal static HostWindow Find(HWND__* hwnd)
        {
            return Window(new IntPtr(hwnd));
        }

        internal static byte[] Utf8(string text)
        {
            return Encoding.UTF8.GetBytes(text + "\0");
        }

        public static int[] HotKeyIds(IntPtr window)
        {
            return s_hotKeys.Where(k => k.Window == window).Select(k => k.Id).ToArray();
        }

        private static List<HostWindow> Registered()
        {
            return s_windows.Values.Where(w => w.Registered).ToList();
        }

        public static void SetInGame(bool inGame, IntPtr gameWindow)
        {
            InGame = inGame;
            foreach (HostWindow w in Registered())
            {
                ((delegate* unmanaged[Cdecl]<HWND__*, CefBrowser*, byte, HWND__*, void>)w.Callbacks->InGameStateChange)(w.Handle, null, inGame ? (byte)1 : (byte)0, (HWND__*)gameWindow.ToPointer());
            }
        }

        public static void SetOverlayInput(bool enabled, IntPtr topWindow)
        {
            OverlayInput = enabled;
            foreach (HostWindow w in Registered())
            {
                ((delegate* unmanaged[Cdecl]<HWND__*, byte, HWND__*, void>)w.Callbacks->NotifyOIMStateChange)(w.Handle, enabled ? (byte)1 : (byte)0, (HWND__*)topWindow.ToPointer());
            }
        }

        public static void ChangeTopWindow(IntPtr topWindow)
        {
            foreach (HostWindow w in Registered())
            {
                ((delegate* unmanaged[Cdecl]<HWND__*, void>)w.Callbacks->NotifyTopWindowChange)((HWND__*)topWindow.ToPointer());
            }
        }

        public static void ReportFps(uint fps)
        {
            foreach (HostWindow w in Registered())
            {
                ((delegate* unmanaged[Cdecl]<HWND__*, uint, void>)w.Callbacks->NotifyFps)(w.Handle, fps);
            }
        }

        public static void StartServer()
        {
            foreach (HostWindow w in Registered())
            {
                ((delegate* unmanaged[Cdecl]<HWND__*, void>)w.Callbacks->ServerStarting)(w.Handle);
            }
        }

        public static void StopServer(bool bySetup)
        {
            foreach (HostWindow w in Registered())
            {
                ((delegate* unmanaged[Cdecl]<HWND__*, byte, void>)w.Callbacks->ServerShuttingDown)(w.Handle, bySetup ? (byte)1 : (byte)0);
            }
        }

        // A registered hotkey wins; in game, a window registered for raw input gets the key as raw input.
        public static void PressKey(IntPtr window, KeyModifier mods, Keys key)
        {
            HostWindow w = s_windows[window];
            HostHotKey hotKey = s_hotKeys.Find(k => k.Window == window && k.Modifiers == (int)mods && k.Key == (int)key);
            if (hotKey != null)
            {
                ((delegate* unmanaged[Cdecl]<HWND__*, int, int, int, void>)w.Callbacks->HotkeyNotification)(w.Handle, hotKey.Id, hotKey.Modifiers, hotKey.Key);
            }
            else if (InGame && w.RawInput)
            {
                tagRAWINPUT input = new tagRAWINPUT { dwType = 1 };
                input.data.VKey = (ushort)key;
                input.data.Message = 0x100;
                ((delegate* unmanaged[Cdecl]<HWND__*, tagRAWINPUT*, void>)w.Callbacks->RawInput)(w.Handle, &input);
            }
            else
            {
                ((delegate* unmanaged[Cdecl]<HWND__*, uint, ushort, void>)w.Callbacks->KeyPressed)(w.Handle, 0x100, (ushort)key);
            }
        }

        // button: 0 left, 1 right, 2 middle, 3 and 4 the extra buttons.
        public static void PressMouseButton(IntPtr window, int button)
        {
            HostWindow w = s_windows[window];
            if (InGame && w.RawInput)
            {
                tagRAWINPUT input = new tagRAWINPUT { dwType = 0 };
                input.data.usButtonFlags = (ushort)(1 << (2 * button));
                ((delegate* unmanaged[Cdecl]<HWND__*, tagRAWINPUT*, void>)w.Callbacks->RawInput)(w.Handle, &input);
            }
            else
            {
                ((delegate* unmanaged[Cdecl]<HWND__*, ushort, ushort, void>)w.Callbacks->MouseButtonPressed)(w.Handle, (ushort)button, 1);
            }
        }

        public static void Touch(IntPtr window, uint contactId, int x, int y, uint events)
        {
            HostWindow w = s_windows[window];
            ((delegate* unmanaged[Cdecl]<HWND__*, uint, int, int, uint, void>)w.Callbacks->Touch)(w.Handle, contactId, x, y, events);
        }

        public static bool SendMessage(IntPtr window, uint msg, uint wParam, int lParam)
        {
            HostWindow w = Window(window);
            bool consumed = false;
            if (w != null)
            {
                ((delegate* unmanaged[Cdecl]<HWND__*, uint, uint, int, bool*, int>)w.Callbacks->WndProc)(w.Handle, msg, wParam, lParam, &consumed);
                if (!consumed && msg == 0x10)
                {
                    s_windows.Remove(window);
                }
            }
            return consumed;
        }

        public static bool Drag(IntPtr window, Point from, Point to)
        {
            HostWindow w = s_windows[window];
            if (!w.DragRects.Any(r => r.Contains(from)))
            {
                return false;
            }
            w.Bounds.Offset(to.X - from.X, to.Y - from.Y);
            ((delegate* unmanaged[Cdecl]<HWND__*, Point, void>)w.Callbacks->PositionChanged)(w.Handle, w.Bounds.Location);
            return true;
        }

        public static bool RequestDragRects(IntPtr window)
        {
            HostWindow w = s_windows[window];
            return ((delegate* unmanaged[Cdecl]<HWND__*, byte>)w.Callbacks->SetDragRects)(w.Handle) != 0;
        }

        // arguments: ints and object[] lists of them, as the page's message carries them.
        public static bool SendPageMessage(IntPtr window, string name, params object[] arguments)
        {
            Module1.s_cefValues.Clear();
            void* message = Module1.CefValue(new object[] { name, arguments });
            return ((delegate* unmanaged[Cdecl]<void*, byte>)s_windows[window].Callbacks->Message)(message) != 0;
        }

        public static bool ConsoleMessage(IntPtr window, string message)
        {
            HostWindow w = s_windows[window];
            fixed (byte* text = Utf8(message), source = Utf8(w.Url))
            {
                if (((delegate* unmanaged[Cdecl]<CefBrowser*, byte*, byte*, int, byte>)w.Callbacks->ConsoleMessage)(null, text, source, 1) != 0)
                {
                    return false;
                }
            }
            Console.WriteLine("console: " + message);
            return true;
        }

        public static void StatusMessage(IntPtr window, string message)
        {
            fixed (byte* text = Utf8(message))
            {
                ((delegate* unmanaged[Cdecl]<CefBrowser*, byte*, void>)s_windows[window].Callbacks->StatusMessage)(null, text);
            }
        }

        public static bool RequestPopup(IntPtr window, string url)
        {
            fixed (byte* text = Utf8(url))
            {
                return ((delegate* unmanaged[Cdecl]<byte*, byte>)s_windows[window].Callbacks->NotifyPopupRequested)(text) != 0;
            }
        }
    }
}
