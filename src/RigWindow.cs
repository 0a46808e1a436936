/*
 * Wraps a native overlay window that hosts a browser page and can be drawn inside a running game,
 * turning native notifications into .NET events and window state into properties. Initialize
 * allocates a native callback helper for the window handle and registers it with the native layer.
 * It also registers the window for in-game display and raw input, records the instance in a static
 * handle-to-window map, and hooks the page messages for drag rectangles and closing. Drag regions
 * come from the public DragRects collection and from rectangles sent by the page, and a change to
 * either, or to FullWindowDrag, calls ResetDragRects. Each public event has a protected raise
 * method. Dispose releases native resources before the dispose event.
 */
namespace Ixtelin.RIG
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Drawing;
    using System.IO;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows.Forms;
    using System.Collections.ObjectModel;

    public partial class RigWindow : IDisposable
    {
        /// <summary>
        /// Raw native window handle that every native call in this class receives; Handle exposes
        /// it as an IntPtr and m_windows uses that IntPtr as its key.
        /// </summary>
        protected unsafe HWND__* m_hwnd;
        /// <summary>
        /// Handler fields, one for each private callback delegate type declared at the end of the
        /// class; holding them in instance fields keeps each delegate reachable for as long as this
        /// window object is.
        /// </summary>
        private InGameStateChangeHandler InGameStateChange_handler;
        private HotkeyNotificationHandler HotkeyNotification_handler;
        private TouchHandler Touch_handler;
        private KeyPressedHandler KeyPressed_handler;
        private MouseButtonPressedHandler MouseButtonPressed_handler;
        private ServerStartingHandler ServerStarting_handler;
        private ServerShuttingDownHandler ServerShuttingDown_handler;
        private LoadingStateChangeHandler LoadingStateChange_handler;
        private SetDragRectsHandler SetDragRects_handler;
        private NotifyTopWindowChangeHandler NotifyTopWindowChange_handler;
        private NotifyOIMStateChangeHandler NotifyOIMStateChange_handler;
        private NotifyPopupRequestedHandler NotifyPopupRequested_handler;
        private AddressChangedHandler AddressChanged_handler;
        private ConsoleMessageHandler ConsoleMessage_handler;
        private StatusMessageHandler StatusMessage_handler;
        private TitleChangedHandler TitleChanged_handler;
        private LoadEndHandler LoadEnd_handler;
        private LoadErrorHandler LoadError_handler;
        private LoadStartedHandler LoadStarted_handler;
        private NotifyFpsHandler NotifyFps_handler;
        private RawInputHandler RawInput_handler;
        private PositionChangedHandler PositionChanged_handler;
        private OnBeforeBrowseHandler OnBeforeBrowse_handler;
        private WndProcHandler WndProc_handler;
        private MessageHandler Message_handler;
        /// <summary>
        /// Native callback object created in Initialize from memory obtained through
        /// NativeMethods.@new and passed to IGL_RegisterCallbacks as the window's callback
        /// interface.
        /// </summary>
        private unsafe CallbackHelper* m_callbackHelper;
        /// <summary>
        /// Backing value for ShowInGame; it records the last value passed to IGL_RegisterWindow.
        /// </summary>
        private bool m_registered;
        private bool m_visible;
        private byte m_alpha;
        private bool m_allowConsoleMessages;
        private bool m_allowResizeWithGrip;
        private bool m_renderOffFocus;
        private bool m_showInStream;
        private bool m_clickToActivate;
        private bool m_recordOnly;
        private bool m_fullWindowDrag;
        private bool m_snapToEdge;
        private bool m_mouseInWindow;
        private bool m_trackingNcMouse;
        private bool m_isNavWindow;
        private readonly List<int> m_unregisterIds;
        /// <summary>
        /// Public drag-rectangle collection; Initialize subscribes HandleDragRectsChanged to it, so
        /// any later add, remove or replace recomputes the drag regions.
        /// </summary>
        private readonly ObservableCollection<Rectangle> m_dragRects;
        /// <summary>
        /// Rectangles supplied by the page through the "RigWindow.AddDragRects" message; each such
        /// message replaces the whole list.
        /// </summary>
        private readonly List<Rectangle> m_elementRects;
        private Size m_minimumSize;
        private string m_documentTitle;
        private int m_navHeight;
        /// <summary>
        /// Message name to handler map that RegisterMessage fills; Initialize adds the two built-in
        /// handlers.
        /// </summary>
        private readonly Dictionary<string, MessageDelegate> m_messageDelegates;
        private readonly ManualResetEvent m_disposeEvent;
        /// <summary>
        /// Process-wide map from window handle to its RigWindow instance; Dictionary.Add in
        /// Initialize throws ArgumentException if a second instance registers the same handle.
        /// </summary>
        private static readonly Dictionary<IntPtr, RigWindow> m_windows;
        internal static CookieVisitor m_visitor;

        /// <summary>
        /// Runs once, before the first RigWindow is created or any static member is used, so the
        /// window map exists and EnableHardwareRendering has been called before any instance
        /// initializes.
        /// </summary>
        static RigWindow()
        {
            m_windows = new Dictionary<IntPtr, RigWindow>();
            m_visitor = null;
            EnableHardwareRendering();
        }

        /// <summary>
        /// Managed disposal currently releases the same native resources that the finalizer path
        /// releases.
        /// </summary>
        private void DisposeManagedResources()
        {
            ReleaseNativeResources();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing true, managed objects such as the dispose event may still be touched;
            // on the finalizer path (false) only native resources are released.
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                    // The return skips the ReleaseNativeResources call below, because
                    // DisposeManagedResources already made it; the finally block still runs, so
                    // the event is disposed after the native release.
                    return;
                }
                finally
                {
                    this.m_disposeEvent.Dispose();
                }
            }
            ReleaseNativeResources();
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Resources are already released at this point, so the GC is told not to run a
            // finalizer for this object.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Posts WM_CLOSE (16) to the window's message queue and returns without waiting, so the
        /// window closes only when its message loop processes the message; this also means
        /// HandleMessage_Close does not tear the window down while its own handler is still
        /// running.
        /// </summary>
        public unsafe void Close()
        {
            NativeMethods.PostMessageW(this.m_hwnd, 16, 0, 0);
        }

        /// <summary>
        /// Convenience overload that passes true as the fourth argument to the full RegisterHotKey
        /// overload.
        /// </summary>
        public void RegisterHotKey(int id, KeyModifier mods, Keys key)
        {
            this.RegisterHotKey(id, mods, key, true);
        }

        public void Navigate(Uri url)
        {
            // Uses the absolute form of the Uri; a null Uri throws NullReferenceException here.
            Url = url.AbsoluteUri;
        }

        public void Navigate(string url)
        {
            // Passes the string through unchanged to the Url property.
            Url = url;
        }

        public static void DeleteAllCookies()
        {
            NativeMethods.IGL_DeleteAllCookies();
        }

        /// <summary>
        /// Picks the native start-up routine for the chosen catcher type; GMS calls its variant
        /// with 0, and any value other than the two handled cases throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static void InitGameCatcher(GameCatcherType catcher)
        {
            switch (catcher)
            {
                case GameCatcherType.GSS:
                    NativeMethods.IGL_InitGameCatcher();
                    return;

                case GameCatcherType.GMS:
                    NativeMethods.IGL_InitGameCatcherGMS(0);
                    return;
            }
            throw new ArgumentOutOfRangeException("catcher");
        }

        public event EventHandler<InGameStateChangedEventArgs> InGameStateChanged;

        /// <summary>
        /// Copying the delegate to a local first means that if the last subscriber detaches on
        /// another thread between the null check and the call, the saved delegate is still invoked
        /// instead of a null reference; the other raise methods below follow the same pattern.
        /// </summary>
        protected void raise_InGameStateChanged(object sender, InGameStateChangedEventArgs e)
        {
            EventHandler<InGameStateChangedEventArgs> handler = this.InGameStateChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<HotKeyEventArgs> HotKeyPressed;

        protected void raise_HotKeyPressed(object sender, HotKeyEventArgs e)
        {
            EventHandler<HotKeyEventArgs> handler = this.HotKeyPressed;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<TouchEventArgs> Touched;

        protected void raise_Touched(object sender, TouchEventArgs e)
        {
            EventHandler<TouchEventArgs> handler = this.Touched;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<KeyPressedEventArgs> KeyPressed;

        protected void raise_KeyPressed(object sender, KeyPressedEventArgs e)
        {
            EventHandler<KeyPressedEventArgs> handler = this.KeyPressed;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<MouseButtonPressedEventArgs> MouseButtonPressed;

        protected void raise_MouseButtonPressed(object sender, MouseButtonPressedEventArgs e)
        {
            EventHandler<MouseButtonPressedEventArgs> handler = this.MouseButtonPressed;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Plain EventHandler event with no payload; its raise method passes the caller's EventArgs
        /// through unchanged.
        /// </summary>
        public event EventHandler ServerStarting;

        protected void raise_ServerStarting(object sender, EventArgs e)
        {
            EventHandler handler = this.ServerStarting;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<ServerStoppingEventArgs> ServerStopping;

        protected void raise_ServerStopping(object sender, ServerStoppingEventArgs e)
        {
            EventHandler<ServerStoppingEventArgs> handler = this.ServerStopping;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        protected void raise_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            EventHandler<LoadingStateChangedEventArgs> handler = this.LoadingStateChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<SetDragRectsEventArgs> SetDragRects;

        protected void raise_SetDragRects(object sender, SetDragRectsEventArgs e)
        {
            EventHandler<SetDragRectsEventArgs> handler = this.SetDragRects;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<TopWindowChangedEventArgs> TopWindowChanged;

        protected void raise_TopWindowChanged(object sender, TopWindowChangedEventArgs e)
        {
            EventHandler<TopWindowChangedEventArgs> handler = this.TopWindowChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<OIMStateChangedEventArgs> OIMStateChanged;

        protected void raise_OIMStateChanged(object sender, OIMStateChangedEventArgs e)
        {
            EventHandler<OIMStateChangedEventArgs> handler = this.OIMStateChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<PopupRequestedEventArgs> PopupRequested;

        protected void raise_PopupRequested(object sender, PopupRequestedEventArgs e)
        {
            EventHandler<PopupRequestedEventArgs> handler = this.PopupRequested;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<AddressChangedEventArgs> AddressChanged;

        protected void raise_AddressChanged(object sender, AddressChangedEventArgs e)
        {
            EventHandler<AddressChangedEventArgs> handler = this.AddressChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<StatusMessageEventArgs> StatusMessage;

        protected void raise_StatusMessage(object sender, StatusMessageEventArgs e)
        {
            EventHandler<StatusMessageEventArgs> handler = this.StatusMessage;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<TitleChangedEventArgs> TitleChanged;

        protected void raise_TitleChanged(object sender, TitleChangedEventArgs e)
        {
            EventHandler<TitleChangedEventArgs> handler = this.TitleChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<LoadedEventArgs> Loaded;

        protected void raise_Loaded(object sender, LoadedEventArgs e)
        {
            EventHandler<LoadedEventArgs> handler = this.Loaded;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<LoadErrorEventArgs> LoadError;

        protected void raise_LoadError(object sender, LoadErrorEventArgs e)
        {
            EventHandler<LoadErrorEventArgs> handler = this.LoadError;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<LoadStartedEventArgs> LoadStarted;

        protected void raise_LoadStarted(object sender, LoadStartedEventArgs e)
        {
            EventHandler<LoadStartedEventArgs> handler = this.LoadStarted;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<NotifyFpsEventArgs> NotifyFps;

        protected void raise_NotifyFps(object sender, NotifyFpsEventArgs e)
        {
            EventHandler<NotifyFpsEventArgs> handler = this.NotifyFps;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<PositionChangedEventArgs> PositionChanged;

        protected void raise_PositionChanged(object sender, PositionChangedEventArgs e)
        {
            EventHandler<PositionChangedEventArgs> handler = this.PositionChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler<BeforeBrowseEventArgs> BeforeBrowse;

        protected void raise_BeforeBrowse(object sender, BeforeBrowseEventArgs e)
        {
            EventHandler<BeforeBrowseEventArgs> handler = this.BeforeBrowse;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Closing, MouseEnter and MouseLeave carry no payload, so their raise methods use the
        /// non-generic EventHandler.
        /// </summary>
        public event EventHandler Closing;

        protected void raise_Closing(object sender, EventArgs e)
        {
            EventHandler handler = this.Closing;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler MouseEnter;

        protected void raise_MouseEnter(object sender, EventArgs e)
        {
            EventHandler handler = this.MouseEnter;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public event EventHandler MouseLeave;

        protected void raise_MouseLeave(object sender, EventArgs e)
        {
            EventHandler handler = this.MouseLeave;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Queried from the native layer on every read; no value is cached in this class.
        /// </summary>
        public static bool IsInGame
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return NativeMethods.IGL_GetInGameState();
            }
        }

        /// <summary>
        /// Also read live from the native layer on each access, and shared by every window because
        /// it is static.
        /// </summary>
        public static bool OverlayInputActive
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return NativeMethods.IGL_GetOverlayInputMode();
            }
        }

        public byte Alpha
        {
            get
            {
                return this.m_alpha;
            }
        }

        /// <summary>
        /// Reading returns the stored flag, while writing routes through Show or Hide instead of
        /// setting m_visible directly.
        /// </summary>
        public bool IsVisible
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_visible;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // True shows the window and false hides it.
                if (value)
                {
                    Show();
                }
                else
                {
                    Hide();
                }
            }
        }

        /// <summary>
        /// Wraps the native pointer in an IntPtr; this is the key under which Initialize stores the
        /// instance in m_windows.
        /// </summary>
        public unsafe IntPtr Handle
        {
            get
            {
                return new IntPtr(this.m_hwnd);
            }
        }

        /// <summary>
        /// Only stores the flag; this property makes no native call.
        /// </summary>
        public bool AllowConsoleMessages
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_allowConsoleMessages;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.m_allowConsoleMessages = value;
            }
        }

        public bool AllowResizeWithGrip
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_allowResizeWithGrip;
            }
        }

        public bool RenderOffFocus
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_renderOffFocus;
            }
        }

        /// <summary>
        /// Setting the minimum only grows the window, never shrinks it. For example, with a current
        /// size of 80x300 and a new minimum of 100x100, Width becomes 100 and Height stays 300.
        /// </summary>
        public Size MinimumSize
        {
            get
            {
                return this.m_minimumSize;
            }
            set
            {
                // The new minimum is stored before the Width and Height checks below, so those
                // size setters already see the new value.
                this.m_minimumSize = value;
                if (Width < this.m_minimumSize.Width)
                {
                    Width = this.m_minimumSize.Width;
                }
                if (Height < this.m_minimumSize.Height)
                {
                    Height = this.m_minimumSize.Height;
                }
            }
        }

        /// <summary>
        /// Drag regions are rebuilt only when the value actually changes; setting the current value
        /// again does nothing.
        /// </summary>
        public bool FullWindowDrag
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_fullWindowDrag;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (value != this.m_fullWindowDrag)
                {
                    this.m_fullWindowDrag = value;
                    ResetDragRects();
                }
            }
        }

        /// <summary>
        /// The same readonly collection instance is returned each time, so callers edit it in place
        /// and the CollectionChanged subscription made in Initialize picks up their changes.
        /// </summary>
        public ObservableCollection<Rectangle> DragRects
        {
            get
            {
                return this.m_dragRects;
            }
        }

        /// <summary>
        /// Reads the extended style (GWL_EXSTYLE, -20) and tests bit 3, WS_EX_TOPMOST. For example,
        /// a style of 0x88 shifted right by 3 is 0x11, which ANDed with 1 gives 1, so the result is
        /// true.
        /// </summary>
        public unsafe bool TopMost
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return ((NativeMethods.GetWindowLongW(this.m_hwnd, -20) >> 3) & 1) != 0;
            }
        }

        /// <summary>
        /// The getter tests bit 7 of the extended style (WS_EX_TOOLWINDOW) and returns true only
        /// when that bit is clear. For example, a style of 0x80 gives (0x80 &gt;&gt; 7) = 1, then
        /// ~1 &amp; 1 = 0, so the result is false.
        /// </summary>
        public bool ShowInTaskbar
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                unsafe
                {
                    return (~(NativeMethods.GetWindowLongW(this.m_hwnd, -20) >> 7) & 1) != 0;
                }
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                unsafe
                {
                    // The setter does not edit the style bits itself; it asks the native layer to
                    // move the window into or out of a taskbar container, and the getter then
                    // reflects whatever style that change leaves.
                    if (value)
                    {
                        NativeMethods.IGL_SetTaskBarContainer(this.m_hwnd);
                    }
                    else
                    {
                        NativeMethods.IGL_SetNoTaskBarContainer(this.m_hwnd);
                    }
                }
            }
        }

        /// <summary>
        /// Only stores the flag; this property makes no native call.
        /// </summary>
        public bool SnapToEdge
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_snapToEdge;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.m_snapToEdge = value;
            }
        }

        public string DocumentTitle
        {
            get
            {
                return this.m_documentTitle;
            }
        }

        public bool ShowInStream
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_showInStream;
            }
        }

        public int NavHeight
        {
            get
            {
                return this.m_navHeight;
            }
        }

        public bool ClickToActivate
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_clickToActivate;
            }
        }

        public bool RecordOnly
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_recordOnly;
            }
        }

        protected string FormatUrl(string url)
        {
            if (url.StartsWith("about:"))
            {
                return url;
            }
            if ((!url.StartsWith("http") && !url.Contains(@":\")) && !url.StartsWith("www"))
            {
                url = Path.Combine(Application.StartupPath, url);
            }
            return url;
        }

        /// <summary>
        /// The base implementation returns false for every message; derived classes override it to
        /// return another result.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected virtual bool WndProc(uint msg, uint wParam, int lParam)
        {
            return false;
        }

        /// <summary>
        /// Must run after m_hwnd holds the window handle, since each native registration below and
        /// the key added to m_windows are taken from it.
        /// </summary>
        private void Initialize()
        {
            unsafe
            {
                CallbackHelper* helper;
                // Memory for the helper is obtained from the native allocator, so it has to be
                // released with the matching native delete rather than by the GC.
                CallbackHelper* memory = (CallbackHelper*)NativeMethods.@new(sizeof(CallbackHelper));
                // The constructed flag makes the finally block free the memory only when
                // ConstructCallbackHelper throws; on success, ownership passes to
                // m_callbackHelper.
                bool constructed = false;
                try
                {
                    if (memory != null)
                    {
                        helper = NativeMethods.ConstructCallbackHelper(memory, this.m_hwnd);
                    }
                    else
                    {
                        // When allocation returns null, no constructor runs and helper stays null.
                        helper = null;
                    }
                    constructed = true;
                }
                finally
                {
                    if (!constructed)
                    {
                        NativeMethods.delete(memory, sizeof(CallbackHelper));
                    }
                }
                this.m_callbackHelper = helper;
                // Callbacks are registered with the native layer before SetupCallbackHelper runs
                // and before the window is shown in game.
                NativeMethods.IGL_RegisterCallbacks(this.m_hwnd, (IIGL_Callbacks*)helper);
                SetupCallbackHelper();
                // Goes through the ShowInGame setter, so this both sets m_registered and calls
                // IGL_RegisterWindow with true.
                ShowInGame = true;
                // Adding the instance to the static map makes it reachable by its handle from
                // static code; a duplicate handle throws here, after the native registrations
                // above have already been made.
                m_windows.Add(this.Handle, this);
                // Subscribing before MinimumSize and the message handlers means any drag-rectangle
                // change from this point on triggers ResetDragRects.
                this.m_dragRects.CollectionChanged += this.HandleDragRectsChanged;
                // Applies a 100x100 floor, which can grow the window through the MinimumSize
                // setter.
                MinimumSize = new Size(100, 100);
                NativeMethods.IGL_RegisterRawInputInGame(this.m_hwnd);
                // Lets the page set drag rectangles and close the window by sending these message
                // names.
                RegisterMessage("RigWindow.AddDragRects", this.HandleMessage_AddDragRect);
                RegisterMessage("RigWindow.Close", this.HandleMessage_Close);
            }
        }

        /// <summary>
        /// Fills the caller's RECT with the window's bounds, with right and bottom computed as
        /// edges rather than sizes, and returns the same pointer. For example, position (50, 60)
        /// and size 200x100 give left 50, top 60, right 250, bottom 160.
        /// </summary>
        [IndexerName("Rect")]
        private unsafe tagRECT* this[tagRECT* r]
        {
            get
            {
                Point position = Position;
                Size size = Size;
                r->left = position.X;
                r->right = size.Width + position.X;
                r->top = position.Y;
                r->bottom = size.Height + position.Y;
                return r;
            }
        }

        /// <summary>
        /// Setting always calls IGL_RegisterWindow, even when the value is unchanged.
        /// </summary>
        private bool ShowInGame
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.m_registered;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.m_registered = value;
                unsafe
                {
                    NativeMethods.IGL_RegisterWindow(this.m_hwnd, value);
                }
            }
        }

        /// <summary>
        /// Any change to DragRects, whatever its kind, leads to a full recomputation rather than an
        /// incremental update.
        /// </summary>
        private void HandleDragRectsChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            ResetDragRects();
        }

        /// <summary>
        /// Expects arguments[0] to be a list of lists, each holding at least X, Y, Width and Height
        /// as integers. Entries with fewer than four items are skipped; an argument of another type
        /// throws InvalidCastException. For example, [[10,20,300,40],[5,5]] yields one rectangle
        /// (10, 20, 300, 40).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool HandleMessage_AddDragRect(RigWindow window, string name, MessageArgument[] arguments)
        {
            // Clearing first makes each message replace the earlier page rectangles instead of
            // adding to them; an empty list leaves no page rectangles at all.
            this.m_elementRects.Clear();
            foreach (ListArgument arg in ((ListArgument)arguments[0]).Value)
            {
                if (arg.Value.Count >= 4)
                {
                    // Only the first four items are read, so a fifth item or any later ones are
                    // ignored.
                    this.m_elementRects.Add(new Rectangle { X = ((IntArgument)arg[0]).Value, Y = ((IntArgument)arg[1]).Value, Width = ((IntArgument)arg[2]).Value, Height = ((IntArgument)arg[3]).Value });
                }
            }
            // Drag regions are rebuilt once, after the whole list has been read, rather than once
            // for each rectangle.
            this.ResetDragRects();
            // Returns true to report the message as handled.
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool HandleMessage_Close(RigWindow window, string name, MessageArgument[] arguments)
        {
            // Only posts WM_CLOSE, so the handler returns before the window actually closes.
            this.Close();
            return true;
        }

        /// <summary>
        /// Private delegate types describing the native callback signatures; each instance is
        /// stored in the matching handler field declared above.
        /// </summary>
        private delegate void AddressChangedHandler(string address);

        /// <summary>
        /// U1 marshals the bool as a single byte rather than the four-byte Win32 BOOL; the same
        /// attribute appears on each bool parameter and return value of these callback types.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe delegate bool ConsoleMessageHandler(CefBrowser* browser, string message, string source, int line);

        private unsafe delegate void HotkeyNotificationHandler(HWND__* hWnd, int id, int mods, int vkey);

        private unsafe delegate void InGameStateChangeHandler(HWND__* hWnd, CefBrowser* browser, [MarshalAs(UnmanagedType.U1)] bool inGameState, HWND__* hGameWindow);

        private unsafe delegate void KeyPressedHandler(HWND__* hWnd, uint nMsg, ushort usVKey);

        private unsafe delegate void LoadEndHandler(CefBrowser* browser, CefFrame* frame, int httpStatusCode);

        private unsafe delegate void LoadErrorHandler(CefBrowser* browser, CefFrame* frame, CefErrorCode errorCode, string errorText, string failedUrl);

        private unsafe delegate void LoadStartedHandler(CefBrowser* browser, CefFrame* frame);

        private unsafe delegate void LoadingStateChangeHandler(CefBrowser* browser, [MarshalAs(UnmanagedType.U1)] bool isLoading, [MarshalAs(UnmanagedType.U1)] bool canGoBack, [MarshalAs(UnmanagedType.U1)] bool canGoForward);

        /// <summary>
        /// Receives the native message as an untyped pointer and returns a one-byte bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe delegate bool MessageHandler(void* message);

        private unsafe delegate void MouseButtonPressedHandler(HWND__* hWnd, ushort usButton, ushort usState);

        private unsafe delegate void NotifyFpsHandler(HWND__* hWnd, uint fps);

        private unsafe delegate void NotifyOIMStateChangeHandler(HWND__* hWnd, [MarshalAs(UnmanagedType.U1)] bool enabled, HWND__* hWndTop);

        [return: MarshalAs(UnmanagedType.U1)]
        private delegate bool NotifyPopupRequestedHandler(string url);

        private unsafe delegate void NotifyTopWindowChangeHandler(HWND__* hWnd);

        /// <summary>
        /// The returned bool is marshalled as one byte back to the native caller.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe delegate bool OnBeforeBrowseHandler(HWND__* hWnd, string url, [MarshalAs(UnmanagedType.U1)] bool isRedirect);

        private unsafe delegate void PositionChangedHandler(HWND__* hWnd, Point newPosition);

        private unsafe delegate void RawInputHandler(HWND__* hWnd, tagRAWINPUT* prawInput);

        private unsafe delegate void ServerShuttingDownHandler(HWND__* hWnd, [MarshalAs(UnmanagedType.U1)] bool bySetup);

        private unsafe delegate void ServerStartingHandler(HWND__* hWnd);

        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe delegate bool SetDragRectsHandler(HWND__* hWnd);

        private unsafe delegate void StatusMessageHandler(CefBrowser* browser, string message);

        private unsafe delegate void TitleChangedHandler(CefBrowser* browser, string title);

        private unsafe delegate void TouchHandler(HWND__* hWnd, uint contactId, int lastX, int lastY, uint events);

        /// <summary>
        /// Besides the int return value, this callback reports a second result through the consumed
        /// pointer, which the handler writes into native memory.
        /// </summary>
        private unsafe delegate int WndProcHandler(HWND__* hWnd, uint msg, uint wParam, int lParam, bool* consumed);
    }
}
