// Stand-in, not the real thing: the in-game overlay library (IGL), user32 and the Chromium Embedded Framework,
// in memory. OverlayHost lets the example and the tests act as the game, the user and the page.
namespace Ixtelin.RIG
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    public struct HWND__
    {
        public int unused;
    }

    internal struct tagRECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    internal unsafe struct tagRAWINPUT
    {
        public uint dwType;
        public uint dwSize;
        public void* hDevice;
        public void* wParam;
        public tagRAWDATA data;
    }

    // The union of RAWMOUSE and RAWKEYBOARD, with the fields that are read.
    [StructLayout(LayoutKind.Explicit)]
    internal struct tagRAWDATA
    {
        [FieldOffset(4)]
        public ushort usButtonFlags;
        [FieldOffset(6)]
        public ushort VKey;
        [FieldOffset(8)]
        public uint Message;
    }

    internal struct CefBrowser
    {
    }

    internal struct CefFrame
    {
    }

    internal enum CefErrorCode
    {
        ERR_FILE_NOT_FOUND = -6
    }

    internal enum CefValueType
    {
        VTYPE_INT = 3,
        VTYPE_LIST = 8
    }

    internal unsafe struct IIGL_Callbacks
    {
        public void* InGameStateChange, HotkeyNotification, Touch, KeyPressed, MouseButtonPressed;
        public void* ServerStarting, ServerShuttingDown, LoadingStateChange, SetDragRects, NotifyTopWindowChange;
        public void* NotifyOIMStateChange, NotifyPopupRequested, AddressChanged, ConsoleMessage, StatusMessage;
        public void* TitleChanged, LoadEnd, LoadError, LoadStarted, NotifyFps;
        public void* RawInput, PositionChanged, OnBeforeBrowse, WndProc, Message;
    }

    internal static unsafe partial class NativeMethods
    {
        private static int s_lastHandle;
        internal static readonly List<object> s_cefValues = new List<object>();

        public static void IGL_EnableHardwareRendering()
        {
        }

        public static HWND__* IGL_CreateWindow(int x, int y, int width, int height, byte alpha, bool allowResizeWithGrip, bool renderOffFocus, bool showInStream, bool clickToActivate, bool recordOnly, int navHeight)
        {
            HostWindow window = new HostWindow { Handle = (HWND__*)++s_lastHandle, Bounds = new Rectangle(x, y, width, height) };
            OverlayHost.s_windows.Add(new IntPtr(window.Handle), window);
            return window.Handle;
        }

        public static void IGL_DestroyWindow(HWND__* hwnd) => OverlayHost.s_windows.Remove(new IntPtr(hwnd));

        public static void IGL_RegisterCallbacks(HWND__* hwnd, IIGL_Callbacks* callbacks) => OverlayHost.Find(hwnd).Callbacks = callbacks;

        public static void IGL_RegisterWindow(HWND__* hwnd, bool registered) => OverlayHost.Find(hwnd).Registered = registered;

        public static void IGL_RegisterRawInputInGame(HWND__* hwnd) => OverlayHost.Find(hwnd).RawInput = true;

        public static void IGL_RegisterHotKey(HWND__* hwnd, int id, int mods, int vkey)
        {
            OverlayHost.s_hotKeys.Add(new HostHotKey { Window = new IntPtr(hwnd), Id = id, Modifiers = mods, Key = vkey });
        }

        public static void IGL_UnregisterHotKey(HWND__* hwnd, int id) => OverlayHost.s_hotKeys.RemoveAll(k => k.Window == new IntPtr(hwnd) && k.Id == id);

        public static string IGL_GetUrl(HWND__* hwnd) => OverlayHost.Find(hwnd).Url;

        public static void IGL_Navigate(HWND__* hwnd, string url)
        {
            HostWindow window = OverlayHost.Find(hwnd);
            IIGL_Callbacks* c = window.Callbacks;
            fixed (byte* address = OverlayHost.Utf8(url))
            {
                if (((delegate* unmanaged[Cdecl]<HWND__*, byte*, byte, byte>)c->OnBeforeBrowse)(hwnd, address, 0) != 0)
                {
                    return;
                }
                window.Url = url;
                ((delegate* unmanaged[Cdecl]<CefBrowser*, CefFrame*, void>)c->LoadStarted)(null, null);
                ((delegate* unmanaged[Cdecl]<CefBrowser*, byte, byte, byte, void>)c->LoadingStateChange)(null, 1, 0, 0);
                ((delegate* unmanaged[Cdecl]<byte*, void>)c->AddressChanged)(address);
                if (File.Exists(url))
                {
                    Match title = Regex.Match(File.ReadAllText(url), "(?is)<title>(.*?)</title>");
                    fixed (byte* text = OverlayHost.Utf8(title.Success ? title.Groups[1].Value : url))
                    {
                        ((delegate* unmanaged[Cdecl]<CefBrowser*, byte*, void>)c->TitleChanged)(null, text);
                    }
                    ((delegate* unmanaged[Cdecl]<CefBrowser*, CefFrame*, int, void>)c->LoadEnd)(null, null, 200);
                }
                else
                {
                    fixed (byte* text = OverlayHost.Utf8("ERR_FILE_NOT_FOUND"))
                    {
                        ((delegate* unmanaged[Cdecl]<CefBrowser*, CefFrame*, CefErrorCode, byte*, byte*, void>)c->LoadError)(null, null, CefErrorCode.ERR_FILE_NOT_FOUND, text, address);
                    }
                }
                ((delegate* unmanaged[Cdecl]<CefBrowser*, byte, byte, byte, void>)c->LoadingStateChange)(null, 0, 0, 0);
            }
        }

        public static void IGL_SetDragRects(HWND__* hwnd, tagRECT* rects, int count) => OverlayHost.Find(hwnd).DragRects = Enumerable.Range(0, count).Select(i => Rectangle.FromLTRB(rects[i].left, rects[i].top, rects[i].right, rects[i].bottom)).ToList();

        public static void IGL_SetTaskBarContainer(HWND__* hwnd) => OverlayHost.Find(hwnd).ExStyle &= ~0x80;

        public static void IGL_SetNoTaskBarContainer(HWND__* hwnd) => OverlayHost.Find(hwnd).ExStyle |= 0x80;

        public static void IGL_DeleteAllCookies() => OverlayHost.Cookies.Clear();

        public static void IGL_InitGameCatcher() => OverlayHost.GameCatcher = "GSS";

        public static void IGL_InitGameCatcherGMS(int flags) => OverlayHost.GameCatcher = "GMS";

        public static bool IGL_GetInGameState() => OverlayHost.InGame;

        public static bool IGL_GetOverlayInputMode() => OverlayHost.OverlayInput;

        // No message loop here: a posted message is delivered at once.
        public static void PostMessageW(HWND__* hwnd, uint msg, ulong wParam, long lParam) => OverlayHost.SendMessage(new IntPtr(hwnd), msg, (uint)wParam, (int)lParam);

        /// <summary>
        /// Only GWL_EXSTYLE (-20) is kept here and every other index gives 0, unlike Windows, which
        /// returns the window's style, id or other stored value for that index.
        /// </summary>
        public static int GetWindowLongW(HWND__* hwnd, int index) => index == -20 ? OverlayHost.Find(hwnd).ExStyle : 0;

        /// <summary>
        /// A handle with no window throws NullReferenceException here through Find, whereas
        /// Windows' GetWindowRect returns FALSE.
        /// </summary>
        public static void GetWindowRect(HWND__* hwnd, tagRECT* rect)
        {
            Rectangle bounds = OverlayHost.Find(hwnd).Bounds;
            *rect = new tagRECT { left = bounds.Left, top = bounds.Top, right = bounds.Right, bottom = bounds.Bottom };
        }

        /// <summary>
        /// Only SWP_NOSIZE (1) and SWP_NOMOVE (2) are honored here; insertAfter and the other
        /// flags, such as SWP_NOZORDER, are ignored. Windows also changes Z order, activation and
        /// frame according to them.
        /// </summary>
        public static void SetWindowPos(HWND__* hwnd, HWND__* insertAfter, int x, int y, int cx, int cy, uint flags)
        {
            HostWindow window = OverlayHost.Find(hwnd);
            if ((flags & 2) == 0)
            {
                window.Bounds.Location = new Point(x, y);
            }
            if ((flags & 1) == 0)
            {
                window.Bounds.Size = new Size(cx, cy);
            }
        }

        /// <summary>
        /// Any command other than SW_HIDE (0) just marks the window visible here, unlike Windows,
        /// where commands such as SW_MINIMIZE or SW_MAXIMIZE also change its state.
        /// </summary>
        public static void ShowWindow(HWND__* hwnd, int command) => OverlayHost.Find(hwnd).Visible = command != 0;

        // The stand-in's one screen.
        public static int GetSystemMetrics(int index) => index == 0 ? 1920 : 1080;

        internal static void* CefValue(object value)
        {
            s_cefValues.Add(value);
            return (void*)s_cefValues.Count;
        }

        private static object[] CefList(void* list) => (object[])s_cefValues[(int)list - 1];

        public static string CefProcessMessage_GetName(void* message) => (string)CefList(message)[0];

        public static void* CefProcessMessage_GetArgumentList(void* message) => CefValue(CefList(message)[1]);

        public static int CefListValue_GetSize(void* list) => CefList(list).Length;

        /// <summary>
        /// Every value that is not an object[] is reported as VTYPE_INT here, unlike CEF, which
        /// reports each value's own type, such as string or double.
        /// </summary>
        public static CefValueType CefListValue_GetType(void* list, int index) => CefList(list)[index] is object[] ? CefValueType.VTYPE_LIST : CefValueType.VTYPE_INT;

        public static int CefListValue_GetInt(void* list, int index) => (int)CefList(list)[index];

        public static void* CefListValue_GetList(void* list, int index) => CefValue(CefList(list)[index]);
    }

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
        public List<Rectangle> DragRects = new List<Rectangle>();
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

        public static HostWindow Window(IntPtr handle) => s_windows.TryGetValue(handle, out HostWindow window) ? window : null;

        internal static HostWindow Find(HWND__* hwnd) => Window(new IntPtr(hwnd));

        internal static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + "\0");

        public static int[] HotKeyIds(IntPtr window) => s_hotKeys.Where(k => k.Window == window).Select(k => k.Id).ToArray();

        private static void Broadcast(Action<HostWindow> notify) => s_windows.Values.Where(w => w.Registered).ToList().ForEach(notify);

        public static void SetInGame(bool inGame, IntPtr gameWindow)
        {
            InGame = inGame;
            Broadcast(w => ((delegate* unmanaged[Cdecl]<HWND__*, CefBrowser*, byte, HWND__*, void>)w.Callbacks->InGameStateChange)(w.Handle, null, Convert.ToByte(inGame), (HWND__*)gameWindow));
        }

        public static void SetOverlayInput(bool enabled, IntPtr topWindow)
        {
            OverlayInput = enabled;
            Broadcast(w => ((delegate* unmanaged[Cdecl]<HWND__*, byte, HWND__*, void>)w.Callbacks->NotifyOIMStateChange)(w.Handle, Convert.ToByte(enabled), (HWND__*)topWindow));
        }

        public static void ChangeTopWindow(IntPtr topWindow) => Broadcast(w => ((delegate* unmanaged[Cdecl]<HWND__*, void>)w.Callbacks->NotifyTopWindowChange)((HWND__*)topWindow));

        public static void ReportFps(uint fps) => Broadcast(w => ((delegate* unmanaged[Cdecl]<HWND__*, uint, void>)w.Callbacks->NotifyFps)(w.Handle, fps));

        public static void StartServer() => Broadcast(w => ((delegate* unmanaged[Cdecl]<HWND__*, void>)w.Callbacks->ServerStarting)(w.Handle));

        public static void StopServer(bool bySetup) => Broadcast(w => ((delegate* unmanaged[Cdecl]<HWND__*, byte, void>)w.Callbacks->ServerShuttingDown)(w.Handle, Convert.ToByte(bySetup)));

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
                tagRAWINPUT input = new tagRAWINPUT { dwType = 1, data = new tagRAWDATA { VKey = (ushort)key, Message = 0x100 } };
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
                tagRAWINPUT input = new tagRAWINPUT { data = new tagRAWDATA { usButtonFlags = (ushort)(1 << (2 * button)) } };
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
            NativeMethods.s_cefValues.Clear();
            void* message = NativeMethods.CefValue(new object[] { name, arguments });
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
