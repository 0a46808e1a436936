/*
 * Wraps a native overlay browser window and turns its notifications into .NET events. The
 * constructor records the options, has IGL_CreateWindow make the window and then runs Initialize.
 * SetupCallbackHelper fills the callback table in m_callbackHelper with pointers to the On*
 * methods. Each of those builds event arguments and raises the matching event; where the native
 * side expects an answer, it returns the handlers' decision. Geometry goes through GetWindowRect
 * and SetWindowPos, drag regions through ResetDragRects, and ReleaseNativeResources undoes the
 * construction once.
 */
namespace Ixtelin.RIG
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;

    public unsafe partial class RigWindow
    {
        /// <summary>
        /// Snap moves a window edge flush with the screen edge when it lies at most this many
        /// pixels from it.
        /// </summary>
        private const int SnapDistance = 10;

        public RigWindow(Point position, Size size, byte alpha, bool allowResizeWithGrip, bool renderOffFocus, bool showInStream, bool clickToActivate, bool recordOnly, int navHeight)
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
            this.m_hwnd = NativeMethods.IGL_CreateWindow(position.X, position.Y, size.Width, size.Height, alpha, allowResizeWithGrip, renderOffFocus, showInStream, clickToActivate, recordOnly, navHeight);
            this.Initialize();
        }

        ~RigWindow() => this.Dispose(false);

        private static void EnableHardwareRendering() => NativeMethods.IGL_EnableHardwareRendering();

        /// <summary>
        /// m_hwnd doubles as the released flag and is cleared last, so a second call returns at
        /// once. Hot keys are unregistered while the handle is still valid. The callback helper is
        /// freed only after IGL_DestroyWindow, so the callback table outlives the native window.
        /// </summary>
        private void ReleaseNativeResources()
        {
            if (this.m_hwnd == null)
            {
                return;
            }
            // Only ids registered with unregisterOnDispose set are listed here; other hot keys
            // stay registered after the window is gone.
            foreach (int id in this.m_unregisterIds)
            {
                NativeMethods.IGL_UnregisterHotKey(this.m_hwnd, id);
            }
            NativeMethods.IGL_DestroyWindow(this.m_hwnd);
            m_windows.Remove(this.Handle);
            NativeMethods.delete(this.m_callbackHelper, sizeof(CallbackHelper));
            this.m_callbackHelper = null;
            this.m_hwnd = null;
        }

        public void RegisterHotKey(int id, KeyModifier mods, Keys key, bool unregisterOnDispose)
        {
            NativeMethods.IGL_RegisterHotKey(this.m_hwnd, id, (int)mods, (int)key);
            if (unregisterOnDispose)
            {
                this.m_unregisterIds.Add(id);
            }
        }

        /// <summary>
        /// Registering a name again replaces its handler, and OnMessage looks handlers up by exact
        /// name.
        /// </summary>
        public void RegisterMessage(string name, MessageDelegate handler) => this.m_messageDelegates[name] = handler;

        public string Url
        {
            get => NativeMethods.IGL_GetUrl(this.m_hwnd);
            set => NativeMethods.IGL_Navigate(this.m_hwnd, this.FormatUrl(value));
        }

        public void Show()
        {
            NativeMethods.ShowWindow(this.m_hwnd, 5);
            this.m_visible = true;
        }

        public void Hide()
        {
            NativeMethods.ShowWindow(this.m_hwnd, 0);
            this.m_visible = false;
        }

        private Rectangle Bounds
        {
            get
            {
                tagRECT rect;
                NativeMethods.GetWindowRect(this.m_hwnd, &rect);
                return Rectangle.FromLTRB(rect.left, rect.top, rect.right, rect.bottom);
            }
        }

        public Point Position
        {
            get => this.Bounds.Location;
            // SWP_NOSIZE | SWP_NOZORDER
            set => NativeMethods.SetWindowPos(this.m_hwnd, null, value.X, value.Y, 0, 0, 5);
        }

        public Size Size
        {
            get => this.Bounds.Size;
            // SWP_NOMOVE | SWP_NOZORDER
            set => NativeMethods.SetWindowPos(this.m_hwnd, null, 0, 0, value.Width, value.Height, 6);
        }

        public int Width
        {
            get => this.Size.Width;
            // The current Size is read first so the other dimension keeps its value: Width = 400
            // on a 300 by 200 window sets 400 by 200.
            set => this.Size = new Size(value, this.Height);
        }

        public int Height
        {
            get => this.Size.Height;
            set => this.Size = new Size(this.Width, value);
        }

        /// <summary>
        /// With m_fullWindowDrag set, one rectangle from (0, 0) of the current size covers the
        /// window, so 300 by 200 gives (0, 0, 300, 200). Otherwise the user's DragRects come first
        /// and the page's element rectangles follow. fixed pins the array only for the native call,
        /// and an empty array pins as a null pointer with a count of 0.
        /// </summary>
        public void ResetDragRects()
        {
            IEnumerable<Rectangle> rects = this.m_fullWindowDrag ? new[] { new Rectangle(Point.Empty, this.Size) } : this.m_dragRects.Concat(this.m_elementRects);
            tagRECT[] native = rects.Select(r => new tagRECT { left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom }).ToArray();
            fixed (tagRECT* pointer = native)
            {
                NativeMethods.IGL_SetDragRects(this.m_hwnd, pointer, native.Length);
            }
        }

        /// <summary>
        /// GetFunctionPointerForDelegate does not keep the delegate alive. Every delegate passed
        /// here is therefore also stored in a *_handler field; otherwise it could be collected
        /// while the native side still calls the pointer.
        /// </summary>
        private static void* Slot(Delegate handler) => Marshal.GetFunctionPointerForDelegate(handler).ToPointer();

        /// <summary>
        /// m_callbackHelper must already point at allocated memory, since the table is written
        /// through it. Each line stores a delegate in its field and hands that same delegate to
        /// Slot.
        /// </summary>
        private void SetupCallbackHelper()
        {
            IIGL_Callbacks* callbacks = &this.m_callbackHelper->m_callbacks;
            callbacks->InGameStateChange = Slot(this.InGameStateChange_handler = this.OnInGameStateChange);
            callbacks->HotkeyNotification = Slot(this.HotkeyNotification_handler = this.OnHotkeyNotification);
            callbacks->Touch = Slot(this.Touch_handler = this.OnTouch);
            callbacks->KeyPressed = Slot(this.KeyPressed_handler = this.OnKeyPressed);
            callbacks->MouseButtonPressed = Slot(this.MouseButtonPressed_handler = this.OnMouseButtonPressed);
            callbacks->ServerStarting = Slot(this.ServerStarting_handler = this.OnServerStarting);
            callbacks->ServerShuttingDown = Slot(this.ServerShuttingDown_handler = this.OnServerShuttingDown);
            callbacks->LoadingStateChange = Slot(this.LoadingStateChange_handler = this.OnLoadingStateChange);
            callbacks->SetDragRects = Slot(this.SetDragRects_handler = this.OnSetDragRects);
            callbacks->NotifyTopWindowChange = Slot(this.NotifyTopWindowChange_handler = this.OnNotifyTopWindowChange);
            callbacks->NotifyOIMStateChange = Slot(this.NotifyOIMStateChange_handler = this.OnNotifyOIMStateChange);
            callbacks->NotifyPopupRequested = Slot(this.NotifyPopupRequested_handler = this.OnNotifyPopupRequested);
            callbacks->AddressChanged = Slot(this.AddressChanged_handler = this.OnAddressChanged);
            callbacks->ConsoleMessage = Slot(this.ConsoleMessage_handler = this.OnConsoleMessage);
            callbacks->StatusMessage = Slot(this.StatusMessage_handler = this.OnStatusMessage);
            callbacks->TitleChanged = Slot(this.TitleChanged_handler = this.OnTitleChanged);
            callbacks->LoadEnd = Slot(this.LoadEnd_handler = this.OnLoadEnd);
            callbacks->LoadError = Slot(this.LoadError_handler = this.OnLoadError);
            callbacks->LoadStarted = Slot(this.LoadStarted_handler = this.OnLoadStarted);
            callbacks->NotifyFps = Slot(this.NotifyFps_handler = this.OnNotifyFps);
            callbacks->RawInput = Slot(this.RawInput_handler = this.OnRawInput);
            callbacks->PositionChanged = Slot(this.PositionChanged_handler = this.OnPositionChanged);
            callbacks->OnBeforeBrowse = Slot(this.OnBeforeBrowse_handler = this.OnBeforeBrowse);
            callbacks->WndProc = Slot(this.WndProc_handler = this.OnWndProc);
            callbacks->Message = Slot(this.Message_handler = this.OnMessage);
        }

        private void OnInGameStateChange(HWND__* hWnd, CefBrowser* browser, bool inGameState, HWND__* hGameWindow) => raise_InGameStateChanged(this, new InGameStateChangedEventArgs(inGameState, new IntPtr(hGameWindow)));

        private void OnHotkeyNotification(HWND__* hWnd, int id, int mods, int vkey) => raise_HotKeyPressed(this, new HotKeyEventArgs(id, (KeyModifier)mods, (Keys)vkey));

        private void OnTouch(HWND__* hWnd, uint contactId, int lastX, int lastY, uint events) => raise_Touched(this, new TouchEventArgs(contactId, new Point(lastX, lastY), events));

        private void OnKeyPressed(HWND__* hWnd, uint nMsg, ushort usVKey) => raise_KeyPressed(this, new KeyPressedEventArgs(nMsg, (Keys)usVKey));

        // usButton: 0 left, 1 right, 2 middle, then the extra buttons, as MouseButtons orders them.
        private void OnMouseButtonPressed(HWND__* hWnd, ushort usButton, ushort usState) => raise_MouseButtonPressed(this, new MouseButtonPressedEventArgs((MouseButtons)((int)MouseButtons.Left << usButton), usState != 0));

        private void OnServerStarting(HWND__* hWnd) => raise_ServerStarting(this, EventArgs.Empty);

        private void OnServerShuttingDown(HWND__* hWnd, bool bySetup) => raise_ServerStopping(this, new ServerStoppingEventArgs(bySetup));

        private void OnLoadingStateChange(CefBrowser* browser, bool isLoading, bool canGoBack, bool canGoForward) => raise_LoadingStateChanged(this, new LoadingStateChangedEventArgs(isLoading, canGoBack, canGoForward));

        /// <summary>
        /// The event is raised before ResetDragRects, so handlers can change DragRects and the
        /// changed set is what reaches the native side. The answer is always true.
        /// </summary>
        private bool OnSetDragRects(HWND__* hWnd)
        {
            raise_SetDragRects(this, new SetDragRectsEventArgs());
            this.ResetDragRects();
            return true;
        }

        /// <summary>
        /// The callback's only handle is reported as the new top window, not as this window.
        /// </summary>
        private void OnNotifyTopWindowChange(HWND__* hWnd) => raise_TopWindowChanged(this, new TopWindowChangedEventArgs(new IntPtr(hWnd)));

        private void OnNotifyOIMStateChange(HWND__* hWnd, bool enabled, HWND__* hWndTop) => raise_OIMStateChanged(this, new OIMStateChangedEventArgs(enabled, new IntPtr(hWndTop)));

        /// <summary>
        /// Handled starts false, so the native side hears that the popup was dealt with only when a
        /// handler sets it to true.
        /// </summary>
        private bool OnNotifyPopupRequested(string url)
        {
            PopupRequestedEventArgs args = new PopupRequestedEventArgs(url);
            raise_PopupRequested(this, args);
            return args.Handled;
        }

        private void OnAddressChanged(string address) => raise_AddressChanged(this, new AddressChangedEventArgs(address));

        // CEF prints the message unless the handler returns true.
        private bool OnConsoleMessage(CefBrowser* browser, string message, string source, int line) => !this.m_allowConsoleMessages;

        private void OnStatusMessage(CefBrowser* browser, string message) => raise_StatusMessage(this, new StatusMessageEventArgs(message));

        /// <summary>
        /// m_documentTitle is updated before the event, so handlers already see the new title
        /// through it.
        /// </summary>
        private void OnTitleChanged(CefBrowser* browser, string title)
        {
            this.m_documentTitle = title;
            raise_TitleChanged(this, new TitleChangedEventArgs(title));
        }

        private void OnLoadEnd(CefBrowser* browser, CefFrame* frame, int httpStatusCode) => raise_Loaded(this, new LoadedEventArgs(httpStatusCode));

        private void OnLoadError(CefBrowser* browser, CefFrame* frame, CefErrorCode errorCode, string errorText, string failedUrl) => raise_LoadError(this, new LoadErrorEventArgs((int)errorCode, errorText, failedUrl));

        private void OnLoadStarted(CefBrowser* browser, CefFrame* frame) => raise_LoadStarted(this, new LoadStartedEventArgs());

        private void OnNotifyFps(HWND__* hWnd, uint fps) => raise_NotifyFps(this, new NotifyFpsEventArgs(fps));

        private void OnRawInput(HWND__* hWnd, tagRAWINPUT* prawInput)
        {
            // RIM_TYPEKEYBOARD
            if (prawInput->dwType == 1)
            {
                this.OnKeyPressed(hWnd, prawInput->data.Message, prawInput->data.VKey);
            }
            // RIM_TYPEMOUSE: two bits a button, its down flag first, then its up flag.
            else if (prawInput->dwType == 0)
            {
                // Only the low ten bits are decoded, two for each of five buttons; higher bits
                // such as the wheel flag are not read.
                for (int button = 0; button < 5; button++)
                {
                    // Example: usButtonFlags 0x10 is the middle button's down flag. For button 2,
                    // (0x10 >> 4) & 3 is 1, so OnMouseButtonPressed gets button 2 with state 1. A
                    // pair of 2 (up only) gives state 0, and a pair of 3 (down and up in one
                    // record) is reported once, as pressed.
                    int flags = (prawInput->data.usButtonFlags >> (2 * button)) & 3;
                    if (flags != 0)
                    {
                        this.OnMouseButtonPressed(hWnd, (ushort)button, (ushort)(flags & 1));
                    }
                }
            }
        }

        /// <summary>
        /// Without snapping, the native position is reported unchanged. With snapping, the point is
        /// rebuilt from the rectangle read through this[&amp;rect] and the primary screen size
        /// (SM_CXSCREEN, SM_CYSCREEN). The window is then moved there, and the event carries the
        /// snapped point.
        /// </summary>
        private void OnPositionChanged(HWND__* hWnd, Point newPosition)
        {
            if (this.m_snapToEdge)
            {
                tagRECT rect;
                tagRECT* r = this[&rect];
                newPosition = new Point(Snap(r->left, r->right, NativeMethods.GetSystemMetrics(0)), Snap(r->top, r->bottom, NativeMethods.GetSystemMetrics(1)));
                this.Position = newPosition;
            }
            raise_PositionChanged(this, new PositionChangedEventArgs(newPosition));
        }

        /// <summary>
        /// The near edge wins over the far one. On a 1920 by 1080 screen, a 300 by 200 window at
        /// (6, 875) has left 6, within 10 of 0, so x becomes 0. Its top 875 is not near 0, but 1080
        /// - 1075 is 5, so y becomes 1080 - 200 = 880.
        /// </summary>
        private static int Snap(int near, int far, int edge) => Math.Abs(near) <= SnapDistance ? 0 : Math.Abs(edge - far) <= SnapDistance ? edge - (far - near) : near;

        /// <summary>
        /// Returning true cancels the navigation; Cancel stays false unless a handler sets it.
        /// </summary>
        private bool OnBeforeBrowse(HWND__* hWnd, string url, bool isRedirect)
        {
            BeforeBrowseEventArgs args = new BeforeBrowseEventArgs(url, isRedirect);
            raise_BeforeBrowse(this, args);
            return args.Cancel;
        }

        /// <summary>
        /// The overridable WndProc sees every message first. When it reports a message consumed, no
        /// event is raised and the host learns so through consumed, which for WM_CLOSE keeps the
        /// window open. The return value is 0 on every path.
        /// </summary>
        private int OnWndProc(HWND__* hWnd, uint msg, uint wParam, int lParam, bool* consumed)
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
                    raise_Closing(this, EventArgs.Empty);
                    break;

                // WM_MOUSEMOVE
                case 0x200:
                    // The flag makes MouseEnter fire once per stay: the first WM_MOUSEMOVE raises
                    // it, and later moves do nothing until WM_MOUSELEAVE clears the flag.
                    if (!this.m_mouseInWindow)
                    {
                        this.m_mouseInWindow = true;
                        raise_MouseEnter(this, EventArgs.Empty);
                    }
                    break;

                // WM_MOUSELEAVE
                case 0x2A3:
                    this.m_mouseInWindow = false;
                    raise_MouseLeave(this, EventArgs.Empty);
                    break;
            }
            return 0;
        }

        /// <summary>
        /// An unknown name returns false without reading the arguments. For a known name, the
        /// handler's own result is returned.
        /// </summary>
        private bool OnMessage(void* message)
        {
            string name = NativeMethods.CefProcessMessage_GetName(message);
            return this.m_messageDelegates.TryGetValue(name, out MessageDelegate handler) && handler(this, name, ReadArguments(NativeMethods.CefProcessMessage_GetArgumentList(message)));
        }

        /// <summary>
        /// Lists are read recursively into ListArgument, and every other value is read with
        /// CefListValue_GetInt into IntArgument. For example, 4 and [1, [3]] become IntArgument 4
        /// and ListArgument(IntArgument 1, ListArgument(IntArgument 3)).
        /// </summary>
        private static MessageArgument[] ReadArguments(void* list)
        {
            MessageArgument[] arguments = new MessageArgument[NativeMethods.CefListValue_GetSize(list)];
            for (int i = 0; i < arguments.Length; i++)
            {
                arguments[i] = NativeMethods.CefListValue_GetType(list, i) == CefValueType.VTYPE_LIST ? new ListArgument(ReadArguments(NativeMethods.CefListValue_GetList(list, i))) : new IntArgument(NativeMethods.CefListValue_GetInt(list, i));
            }
            return arguments;
        }
    }
}
