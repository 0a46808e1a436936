namespace Ixtelin.RIG
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;

    public partial class RigWindow
    {
        private const int SnapDistance = 10;

        public unsafe RigWindow(Point position, Size size, byte alpha, [MarshalAs(UnmanagedType.U1)] bool allowResizeWithGrip, [MarshalAs(UnmanagedType.U1)] bool renderOffFocus, [MarshalAs(UnmanagedType.U1)] bool showInStream, [MarshalAs(UnmanagedType.U1)] bool clickToActivate, [MarshalAs(UnmanagedType.U1)] bool recordOnly, int navHeight)
        {
            this.m_unregisterIds = new List<int>();
            this.m_dragRects = new ObservableCollection<Rectangle>();
            this.m_elementRects = new List<Rectangle>();
            this.m_messageDelegates = new Dictionary<string, MessageDelegate>();
            this.m_disposeEvent = new ManualResetEvent(false);
            this.m_documentTitle = "";
            this.m_alpha = alpha;
            this.m_allowResizeWithGrip = allowResizeWithGrip;
            this.m_renderOffFocus = renderOffFocus;
            this.m_showInStream = showInStream;
            this.m_clickToActivate = clickToActivate;
            this.m_recordOnly = recordOnly;
            this.m_navHeight = navHeight;
            this.m_hwnd = Module1.IGL_CreateWindow(position.X, position.Y, size.Width, size.Height, alpha, allowResizeWithGrip, renderOffFocus, showInStream, clickToActivate, recordOnly, navHeight);
            this.Initialize();
        }

        ~RigWindow()
        {
            this.Dispose(false);
        }

        private static void EnableHardwareRendering()
        {
            Module1.IGL_EnableHardwareRendering();
        }

        private unsafe void ReleaseNativeResources()
        {
            if (this.m_hwnd == null)
            {
                return;
            }
            foreach (int id in this.m_unregisterIds)
            {
                Module1.IGL_UnregisterHotKey(this.m_hwnd, id);
            }
            this.m_unregisterIds.Clear();
            Module1.IGL_DestroyWindow(this.m_hwnd);
            m_windows.Remove(this.Handle);
            Module1.delete(this.m_callbackHelper, sizeof(CallbackHelper));
            this.m_callbackHelper = null;
            this.m_hwnd = null;
        }

        public unsafe void RegisterHotKey(int id, KeyModifier mods, Keys key, [MarshalAs(UnmanagedType.U1)] bool unregisterOnDispose)
        {
            Module1.IGL_RegisterHotKey(this.m_hwnd, id, (int)mods, (int)key);
            if (unregisterOnDispose)
            {
                this.m_unregisterIds.Add(id);
            }
        }

        public void RegisterMessage(string name, MessageDelegate handler)
        {
            this.m_messageDelegates[name] = handler;
        }

        public unsafe string Url
        {
            get
            {
                return Module1.IGL_GetUrl(this.m_hwnd);
            }
            set
            {
                Module1.IGL_Navigate(this.m_hwnd, this.FormatUrl(value));
            }
        }

        public unsafe void Show()
        {
            Module1.ShowWindow(this.m_hwnd, 5);
            this.m_visible = true;
        }

        public unsafe void Hide()
        {
            Module1.ShowWindow(this.m_hwnd, 0);
            this.m_visible = false;
        }

        public unsafe Point Position
        {
            get
            {
                tagRECT rect;
                Module1.GetWindowRect(this.m_hwnd, &rect);
                return new Point(rect.left, rect.top);
            }
            set
            {
                // SWP_NOSIZE | SWP_NOZORDER
                Module1.SetWindowPos(this.m_hwnd, null, value.X, value.Y, 0, 0, 5);
            }
        }

        public unsafe Size Size
        {
            get
            {
                tagRECT rect;
                Module1.GetWindowRect(this.m_hwnd, &rect);
                return new Size(rect.right - rect.left, rect.bottom - rect.top);
            }
            set
            {
                // SWP_NOMOVE | SWP_NOZORDER
                Module1.SetWindowPos(this.m_hwnd, null, 0, 0, value.Width, value.Height, 6);
            }
        }

        public int Width
        {
            get
            {
                return this.Size.Width;
            }
            set
            {
                this.Size = new Size(value, this.Height);
            }
        }

        public int Height
        {
            get
            {
                return this.Size.Height;
            }
            set
            {
                this.Size = new Size(this.Width, value);
            }
        }

        public unsafe void ResetDragRects()
        {
            List<Rectangle> rects = new List<Rectangle>(this.m_dragRects);
            rects.AddRange(this.m_elementRects);
            if (this.m_fullWindowDrag)
            {
                rects = new List<Rectangle> { new Rectangle(Point.Empty, this.Size) };
            }
            tagRECT[] native = new tagRECT[rects.Count];
            for (int i = 0; i < native.Length; i++)
            {
                native[i] = new tagRECT { left = rects[i].Left, top = rects[i].Top, right = rects[i].Right, bottom = rects[i].Bottom };
            }
            fixed (tagRECT* pointer = native)
            {
                Module1.IGL_SetDragRects(this.m_hwnd, pointer, native.Length);
            }
        }

        private static unsafe void* Slot(Delegate handler)
        {
            return Marshal.GetFunctionPointerForDelegate(handler).ToPointer();
        }

        private unsafe void SetupCallbackHelper()
        {
            IIGL_Callbacks* callbacks = &this.m_callbackHelper->m_callbacks;
            callbacks->InGameStateChange = Slot(this.InGameStateChange_handler = new InGameStateChangeHandler(this.OnInGameStateChange));
            callbacks->HotkeyNotification = Slot(this.HotkeyNotification_handler = new HotkeyNotificationHandler(this.OnHotkeyNotification));
            callbacks->Touch = Slot(this.Touch_handler = new TouchHandler(this.OnTouch));
            callbacks->KeyPressed = Slot(this.KeyPressed_handler = new KeyPressedHandler(this.OnKeyPressed));
            callbacks->MouseButtonPressed = Slot(this.MouseButtonPressed_handler = new MouseButtonPressedHandler(this.OnMouseButtonPressed));
            callbacks->ServerStarting = Slot(this.ServerStarting_handler = new ServerStartingHandler(this.OnServerStarting));
            callbacks->ServerShuttingDown = Slot(this.ServerShuttingDown_handler = new ServerShuttingDownHandler(this.OnServerShuttingDown));
            callbacks->LoadingStateChange = Slot(this.LoadingStateChange_handler = new LoadingStateChangeHandler(this.OnLoadingStateChange));
            callbacks->SetDragRects = Slot(this.SetDragRects_handler = new SetDragRectsHandler(this.OnSetDragRects));
            callbacks->NotifyTopWindowChange = Slot(this.NotifyTopWindowChange_handler = new NotifyTopWindowChangeHandler(this.OnNotifyTopWindowChange));
            callbacks->NotifyOIMStateChange = Slot(this.NotifyOIMStateChange_handler = new NotifyOIMStateChangeHandler(this.OnNotifyOIMStateChange));
            callbacks->NotifyPopupRequested = Slot(this.NotifyPopupRequested_handler = new NotifyPopupRequestedHandler(this.OnNotifyPopupRequested));
            callbacks->AddressChanged = Slot(this.AddressChanged_handler = new AddressChangedHandler(this.OnAddressChanged));
            callbacks->ConsoleMessage = Slot(this.ConsoleMessage_handler = new ConsoleMessageHandler(this.OnConsoleMessage));
            callbacks->StatusMessage = Slot(this.StatusMessage_handler = new StatusMessageHandler(this.OnStatusMessage));
            callbacks->TitleChanged = Slot(this.TitleChanged_handler = new TitleChangedHandler(this.OnTitleChanged));
            callbacks->LoadEnd = Slot(this.LoadEnd_handler = new LoadEndHandler(this.OnLoadEnd));
            callbacks->LoadError = Slot(this.LoadError_handler = new LoadErrorHandler(this.OnLoadError));
            callbacks->LoadStarted = Slot(this.LoadStarted_handler = new LoadStartedHandler(this.OnLoadStarted));
            callbacks->NotifyFps = Slot(this.NotifyFps_handler = new NotifyFpsHandler(this.OnNotifyFps));
            callbacks->RawInput = Slot(this.RawInput_handler = new RawInputHandler(this.OnRawInput));
            callbacks->PositionChanged = Slot(this.PositionChanged_handler = new PositionChangedHandler(this.OnPositionChanged));
            callbacks->OnBeforeBrowse = Slot(this.OnBeforeBrowse_handler = new OnBeforeBrowseHandler(this.OnBeforeBrowse));
            callbacks->WndProc = Slot(this.WndProc_handler = new WndProcHandler(this.OnWndProc));
            callbacks->Message = Slot(this.Message_handler = new MessageHandler(this.OnMessage));
        }

        private unsafe void OnInGameStateChange(HWND__* hWnd, CefBrowser* browser, bool inGameState, HWND__* hGameWindow)
        {
            this.raise_InGameStateChanged(this, new InGameStateChangedEventArgs(inGameState, new IntPtr(hGameWindow)));
        }

        private unsafe void OnHotkeyNotification(HWND__* hWnd, int id, int mods, int vkey)
        {
            this.raise_HotKeyPressed(this, new HotKeyEventArgs(id, (KeyModifier)mods, (Keys)vkey));
        }

        private unsafe void OnTouch(HWND__* hWnd, uint ContactId, int LastX, int LastY, uint Events)
        {
            this.raise_Touched(this, new TouchEventArgs(ContactId, new Point(LastX, LastY), Events));
        }

        private unsafe void OnKeyPressed(HWND__* hWnd, uint nMsg, ushort usVKey)
        {
            this.raise_KeyPressed(this, new KeyPressedEventArgs(nMsg, (Keys)usVKey));
        }

        // usButton: 0 left, 1 right, 2 middle, 3 and 4 the extra buttons, as MouseButtons orders them.
        private unsafe void OnMouseButtonPressed(HWND__* hWnd, ushort usButton, ushort usState)
        {
            this.raise_MouseButtonPressed(this, new MouseButtonPressedEventArgs((MouseButtons)((int)MouseButtons.Left << usButton), usState != 0));
        }

        private unsafe void OnServerStarting(HWND__* hWnd)
        {
            this.raise_ServerStarting(this, EventArgs.Empty);
        }

        private unsafe void OnServerShuttingDown(HWND__* hWnd, bool bySetup)
        {
            this.raise_ServerStopping(this, new ServerStoppingEventArgs(bySetup));
        }

        private unsafe void OnLoadingStateChange(CefBrowser* browser, bool isLoading, bool canGoBack, bool canGoForward)
        {
            this.raise_LoadingStateChanged(this, new LoadingStateChangedEventArgs(isLoading, canGoBack, canGoForward));
        }

        private unsafe bool OnSetDragRects(HWND__* hWnd)
        {
            this.raise_SetDragRects(this, new SetDragRectsEventArgs());
            this.ResetDragRects();
            return true;
        }

        private unsafe void OnNotifyTopWindowChange(HWND__* hWnd)
        {
            this.raise_TopWindowChanged(this, new TopWindowChangedEventArgs(new IntPtr(hWnd)));
        }

        private unsafe void OnNotifyOIMStateChange(HWND__* hWnd, bool enabled, HWND__* hWndTop)
        {
            this.raise_OIMStateChanged(this, new OIMStateChangedEventArgs(enabled, new IntPtr(hWndTop)));
        }

        private bool OnNotifyPopupRequested(string url)
        {
            PopupRequestedEventArgs args = new PopupRequestedEventArgs(url);
            this.raise_PopupRequested(this, args);
            return args.Handled;
        }

        private void OnAddressChanged(string address)
        {
            this.raise_AddressChanged(this, new AddressChangedEventArgs(address));
        }

        // CEF prints the message unless the handler returns true.
        private unsafe bool OnConsoleMessage(CefBrowser* browser, string message, string source, int line)
        {
            return !this.m_allowConsoleMessages;
        }

        private unsafe void OnStatusMessage(CefBrowser* browser, string message)
        {
            this.raise_StatusMessage(this, new StatusMessageEventArgs(message));
        }

        private unsafe void OnTitleChanged(CefBrowser* browser, string title)
        {
            this.m_documentTitle = title;
            this.raise_TitleChanged(this, new TitleChangedEventArgs(title));
        }

        private unsafe void OnLoadEnd(CefBrowser* browser, CefFrame* frame, int httpStatusCode)
        {
            this.raise_Loaded(this, new LoadedEventArgs(httpStatusCode));
        }

        private unsafe void OnLoadError(CefBrowser* browser, CefFrame* frame, CefErrorCode errorCode, string errorText, string failedUrl)
        {
            this.raise_LoadError(this, new LoadErrorEventArgs((int)errorCode, errorText, failedUrl));
        }

        private unsafe void OnLoadStarted(CefBrowser* browser, CefFrame* frame)
        {
            this.raise_LoadStarted(this, new LoadStartedEventArgs());
        }

        private unsafe void OnNotifyFps(HWND__* hWnd, uint fps)
        {
            this.raise_NotifyFps(this, new NotifyFpsEventArgs(fps));
        }

        private unsafe void OnRawInput(HWND__* hWnd, tagRAWINPUT* prawInput)
        {
            // RIM_TYPEKEYBOARD
            if (prawInput->dwType == 1)
            {
                this.OnKeyPressed(hWnd, prawInput->data.Message, prawInput->data.VKey);
            }
            // RIM_TYPEMOUSE: two bits a button, its down flag first, then its up flag.
            else if (prawInput->dwType == 0)
            {
                for (int button = 0; button < 5; button++)
                {
                    int flags = (prawInput->data.usButtonFlags >> (2 * button)) & 3;
                    if (flags != 0)
                    {
                        this.OnMouseButtonPressed(hWnd, (ushort)button, (ushort)(flags & 1));
                    }
                }
            }
        }

        private unsafe void OnPositionChanged(HWND__* hWnd, Point newPosition)
        {
            if (this.m_snapToEdge)
            {
                tagRECT rect;
                tagRECT* r = this[&rect];
                newPosition = new Point(Snap(r->left, r->right, Module1.GetSystemMetrics(0)), Snap(r->top, r->bottom, Module1.GetSystemMetrics(1)));
                this.Position = newPosition;
            }
            this.raise_PositionChanged(this, new PositionChangedEventArgs(newPosition));
        }

        private static int Snap(int near, int far, int edge)
        {
            if (Math.Abs(near) <= SnapDistance)
            {
                return 0;
            }
            if (Math.Abs(edge - far) <= SnapDistance)
            {
                return edge - (far - near);
            }
            return near;
        }

        private unsafe bool OnBeforeBrowse(HWND__* hWnd, string url, bool isRedirect)
        {
            BeforeBrowseEventArgs args = new BeforeBrowseEventArgs(url, isRedirect);
            this.raise_BeforeBrowse(this, args);
            return args.Cancel;
        }

        private unsafe int OnWndProc(HWND__* hWnd, uint msg, uint wParam, int lParam, bool* consumed)
        {
            *consumed = this.WndProc(msg, wParam, lParam);
            if (*consumed)
            {
                return 0;
            }
            switch (msg)
            {
                // WM_CLOSE
                case 0x10:
                    this.raise_Closing(this, EventArgs.Empty);
                    break;

                // WM_MOUSEMOVE
                case 0x200:
                    if (!this.m_mouseInWindow)
                    {
                        this.m_mouseInWindow = true;
                        this.raise_MouseEnter(this, EventArgs.Empty);
                    }
                    break;

                // WM_MOUSELEAVE
                case 0x2A3:
                    this.m_mouseInWindow = false;
                    this.raise_MouseLeave(this, EventArgs.Empty);
                    break;
            }
            return 0;
        }

        private unsafe bool OnMessage(void* message)
        {
            MessageDelegate handler;
            string name = Module1.CefProcessMessage_GetName(message);
            if (!this.m_messageDelegates.TryGetValue(name, out handler))
            {
                return false;
            }
            return handler(this, name, ReadArguments(Module1.CefProcessMessage_GetArgumentList(message)));
        }

        private static unsafe MessageArgument[] ReadArguments(void* list)
        {
            MessageArgument[] arguments = new MessageArgument[Module1.CefListValue_GetSize(list)];
            for (int i = 0; i < arguments.Length; i++)
            {
                if (Module1.CefListValue_GetType(list, i) == CefValueType.VTYPE_LIST)
                {
                    arguments[i] = new ListArgument(ReadArguments(Module1.CefListValue_GetList(list, i)));
                }
                else
                {
                    arguments[i] = new IntArgument(Module1.CefListValue_GetInt(list, i));
                }
            }
            return arguments;
        }
    }
}
