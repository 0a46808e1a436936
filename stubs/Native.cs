// Stand-in, not the real thing: the native layer RigWindow calls, that is the in-game overlay library
// (IGL), user32 and the Chromium Embedded Framework (CEF). It keeps its windows and state in OverlayHost
// and calls a window's callbacks through the slots it was given.
namespace Ixtelin.RIG
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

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
        ERR_FAILED = -2,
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

    internal static unsafe partial class Module1
    {
        private static int s_lastHandle;
        internal static readonly List<object> s_cefValues = new List<object>();

        public static void IGL_EnableHardwareRendering()
        {
        }

        // The rendering options are the renderer's; nothing renders here.
        public static HWND__* IGL_CreateWindow(int x, int y, int width, int height, byte alpha, bool allowResizeWithGrip, bool renderOffFocus, bool showInStream, bool clickToActivate, bool recordOnly, int navHeight)
        {
            HostWindow window = new HostWindow { Handle = (HWND__*)++s_lastHandle, Bounds = new Rectangle(x, y, width, height) };
            OverlayHost.s_windows.Add(new IntPtr(window.Handle), window);
            return window.Handle;
        }

        public static void IGL_DestroyWindow(HWND__* hwnd)
        {
            OverlayHost.s_windows.Remove(new IntPtr(hwnd));
        }

        public static void IGL_RegisterCallbacks(HWND__* hwnd, IIGL_Callbacks* callbacks)
        {
            OverlayHost.Find(hwnd).Callbacks = callbacks;
        }

        public static void IGL_RegisterWindow(HWND__* hwnd)
        {
            OverlayHost.Find(hwnd).Registered = true;
        }

        public static void IGL_UnregisterWindow(HWND__* hwnd)
        {
            OverlayHost.Find(hwnd).Registered = false;
        }

        public static void IGL_RegisterRawInputInGame(HWND__* hwnd)
        {
            OverlayHost.Find(hwnd).RawInput = true;
        }

        public static void IGL_RegisterHotKey(HWND__* hwnd, int id, int mods, int vkey)
        {
            OverlayHost.s_hotKeys.Add(new HostHotKey { Window = new IntPtr(hwnd), Id = id, Modifiers = mods, Key = vkey });
        }

        public static void IGL_UnregisterHotKey(HWND__* hwnd, int id)
        {
            OverlayHost.s_hotKeys.RemoveAll(k => k.Window == new IntPtr(hwnd) && k.Id == id);
        }

        public static string IGL_GetUrl(HWND__* hwnd)
        {
            return OverlayHost.Find(hwnd).Url;
        }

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
                string page = null;
                CefErrorCode error = url.StartsWith("http") ? CefErrorCode.ERR_FAILED : CefErrorCode.ERR_FILE_NOT_FOUND;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        page = url.StartsWith("about:") ? "" : url.StartsWith("http") ? client.DownloadString(url) : File.ReadAllText(url);
                    }
                }
                catch (Exception)
                {
                    fixed (byte* text = OverlayHost.Utf8(error.ToString()))
                    {
                        ((delegate* unmanaged[Cdecl]<CefBrowser*, CefFrame*, CefErrorCode, byte*, byte*, void>)c->LoadError)(null, null, error, text, address);
                    }
                }
                if (page != null)
                {
                    Match title = Regex.Match(page, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    fixed (byte* text = OverlayHost.Utf8(title.Success ? title.Groups[1].Value : url))
                    {
                        ((delegate* unmanaged[Cdecl]<CefBrowser*, byte*, void>)c->TitleChanged)(null, text);
                    }
                    ((delegate* unmanaged[Cdecl]<CefBrowser*, CefFrame*, int, void>)c->LoadEnd)(null, null, 200);
                }
                ((delegate* unmanaged[Cdecl]<CefBrowser*, byte, byte, byte, void>)c->LoadingStateChange)(null, 0, 0, 0);
            }
        }

        public static void IGL_SetDragRects(HWND__* hwnd, tagRECT* rects, int count)
        {
            List<Rectangle> dragRects = OverlayHost.Find(hwnd).DragRects;
            dragRects.Clear();
            for (int i = 0; i < count; i++)
            {
                dragRects.Add(Rectangle.FromLTRB(rects[i].left, rects[i].top, rects[i].right, rects[i].bottom));
            }
        }

        public static void IGL_SetTaskBarContainer(HWND__* hwnd)
        {
            OverlayHost.Find(hwnd).ExStyle &= ~0x80;
        }

        public static void IGL_SetNoTaskBarContainer(HWND__* hwnd)
        {
            OverlayHost.Find(hwnd).ExStyle |= 0x80;
        }

        public static void IGL_DeleteAllCookies()
        {
            OverlayHost.Cookies.Clear();
        }

        public static void IGL_InitGameCatcher()
        {
            OverlayHost.GameCatcher = "GSS";
        }

        public static void IGL_InitGameCatcherGMS(int flags)
        {
            OverlayHost.GameCatcher = "GMS";
        }

        public static bool IGL_GetInGameState()
        {
            return OverlayHost.InGame;
        }

        public static bool IGL_GetOverlayInputMode()
        {
            return OverlayHost.OverlayInput;
        }

        // No message loop here: a posted message is delivered at once.
        public static int PostMessageW(HWND__* hwnd, uint msg, ulong wParam, long lParam)
        {
            OverlayHost.SendMessage(new IntPtr(hwnd), msg, (uint)wParam, (int)lParam);
            return 1;
        }

        public static int GetWindowLongW(HWND__* hwnd, int index)
        {
            return index == -20 ? OverlayHost.Find(hwnd).ExStyle : 0;
        }

        public static int GetWindowRect(HWND__* hwnd, tagRECT* rect)
        {
            Rectangle bounds = OverlayHost.Find(hwnd).Bounds;
            *rect = new tagRECT { left = bounds.Left, top = bounds.Top, right = bounds.Right, bottom = bounds.Bottom };
            return 1;
        }

        public static int SetWindowPos(HWND__* hwnd, HWND__* insertAfter, int x, int y, int cx, int cy, uint flags)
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
            return 1;
        }

        public static int ShowWindow(HWND__* hwnd, int command)
        {
            OverlayHost.Find(hwnd).Visible = command != 0;
            return 1;
        }

        // The stand-in's one screen.
        public static int GetSystemMetrics(int index)
        {
            return index == 0 ? 1920 : 1080;
        }

        internal static void* CefValue(object value)
        {
            s_cefValues.Add(value);
            return (void*)s_cefValues.Count;
        }

        private static object[] CefList(void* list)
        {
            return (object[])s_cefValues[(int)list - 1];
        }

        public static string CefProcessMessage_GetName(void* message)
        {
            return (string)CefList(message)[0];
        }

        public static void* CefProcessMessage_GetArgumentList(void* message)
        {
            return CefValue(CefList(message)[1]);
        }

        public static int CefListValue_GetSize(void* list)
        {
            return CefList(list).Length;
        }

        public static CefValueType CefListValue_GetType(void* list, int index)
        {
            return CefList(list)[index] is object[] ? CefValueType.VTYPE_LIST : CefValueType.VTYPE_INT;
        }

        public static int CefListValue_GetInt(void* list, int index)
        {
            return (int)CefList(list)[index];
        }

        public static void* CefListValue_GetList(void* list, int index)
        {
            return CefValue(CefList(list)[index]);
        }
    }
}
