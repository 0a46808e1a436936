/*
 * Exercises RigWindow against the in-memory OverlayHost, which plays the game, the user and the
 * page. Watch subscribes a Recorder to every public event by reflection, so m_events gathers one
 * line per raised event: its name, then its arguments' property values. Each test compares that
 * list with the sequence it expects. xUnit makes a new instance for each test, so m_events starts
 * empty, but OverlayHost's state is static and carries over between tests.
 */
namespace Ixtelin.RIG.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using Xunit;

    public class RigWindowTests
    {
        private readonly List<string> m_events = new List<string>();

        /// <summary>
        /// Every test window starts at (10, 20) with size 300 by 200, which the geometry and drag
        /// assertions build on.
        /// </summary>
        private RigWindow Open() => Watch(new RigWindow(new Point(10, 20), new Size(300, 200), 200, true, false, true, false, true, 30));

        // Records each event the window raises: its name, then its arguments' properties.
        private RigWindow Watch(RigWindow window)
        {
            foreach (EventInfo info in typeof(RigWindow).GetEvents())
            {
                // Record(object, EventArgs) binds to an event's handler type only if that type
                // takes a sender and an EventArgs-derived argument; an event of another shape
                // would make CreateDelegate throw.
                info.AddEventHandler(window, Delegate.CreateDelegate(info.EventHandlerType, new Recorder { Window = window, Name = info.Name, Events = this.m_events }, typeof(Recorder).GetMethod("Record")));
            }
            return window;
        }

        private class Recorder
        {
            public RigWindow Window;
            public string Name;
            public List<string> Events;

            public void Record(object sender, EventArgs args)
            {
                // The expected strings assume GetProperties returns properties in declaration
                // order, as in "PopupRequested help False" for Url and then Handled.
                IEnumerable<object> values = args.GetType().GetProperties().Select(property => property.GetValue(args));
                this.Events.Add(sender == this.Window ? string.Join(" ", new object[] { this.Name }.Concat(values)) : "another sender");
            }
        }

        /// <summary>
        /// Its WndProc consumes WM_CLOSE (0x10), so closing raises no Closing event and the host
        /// keeps the window.
        /// </summary>
        private class ConsumingWindow : RigWindow
        {
            public ConsumingWindow() : base(Point.Empty, Size.Empty, 255, false, false, false, false, false, 0)
            {
            }

            protected override bool WndProc(uint msg, uint wParam, int lParam) => msg == 0x10;
        }

        [Fact]
        public void OpensShowsPlacesAndSizesTheWindow()
        {
            using (RigWindow window = Open())
            {
                HostWindow host = OverlayHost.Window(window.Handle);
                Assert.Equal(new Rectangle(10, 20, 300, 200), host.Bounds);
                Assert.True(window.TopMost && window.ShowInTaskbar);
                Assert.Equal(new Size(100, 100), window.MinimumSize);
                window.Show();
                Assert.True(host.Visible && window.IsVisible);
                window.Hide();
                Assert.False(host.Visible || window.IsVisible);
                window.Position = new Point(5, 6);
                window.Width = 400;
                // Raising MinimumSize above the current height is expected to grow the window from
                // 400 by 200 to 400 by 250.
                window.MinimumSize = new Size(100, 250);
                Assert.Equal(new Rectangle(5, 6, 400, 250), host.Bounds);
                window.ShowInTaskbar = false;
                Assert.False(window.ShowInTaskbar);
            }
        }

        [Fact]
        public void CloseClosesTheWindowUnlessWndProcConsumesIt()
        {
            // The three windows close in three ways: directly, through the page message
            // RigWindow.Close, and with a WndProc that consumes WM_CLOSE. Only the first two raise
            // Closing and leave the host, and the ?? makes the null check cover both.
            using (RigWindow window = Open(), paged = Open(), consuming = Watch(new ConsumingWindow()))
            {
                window.Close();
                OverlayHost.SendPageMessage(paged.Handle, "RigWindow.Close");
                consuming.Close();
                Assert.Equal(new[] { "Closing", "Closing" }, this.m_events);
                Assert.Null(OverlayHost.Window(window.Handle) ?? OverlayHost.Window(paged.Handle));
                Assert.NotNull(OverlayHost.Window(consuming.Handle));
            }
        }

        [Fact]
        public void DisposeReleasesTheWindowAndMarkedHotKeys()
        {
            RigWindow window = Open();
            IntPtr handle = window.Handle;
            // The three-argument overload is expected to unregister on dispose, so only id 2,
            // registered with false, remains; the second Dispose must be harmless.
            window.RegisterHotKey(1, KeyModifier.Alt, Keys.F1);
            window.RegisterHotKey(2, KeyModifier.Alt, Keys.F2, false);
            window.Dispose();
            window.Dispose();
            Assert.Null(OverlayHost.Window(handle));
            Assert.Equal(new[] { 2 }, OverlayHost.HotKeyIds(handle));
        }

        [Fact]
        public void DeleteAllCookiesEmptiesTheHostsStore()
        {
            OverlayHost.Cookies["session"] = "1";
            RigWindow.DeleteAllCookies();
            Assert.Empty(OverlayHost.Cookies);
        }

        [Fact]
        public void LoadingAPageRaisesItsEventsInOrder()
        {
            string page = Path.GetTempFileName();
            File.WriteAllText(page, "<title>Hello</title>");
            using (RigWindow window = Open())
            {
                window.Navigate(page);
                Assert.Equal(page, window.Url);
                // OverlayHost reads the temp file, so the title comes from its <title> element.
                // BeforeBrowse lists the url, isRedirect false and Cancel false.
                Assert.Equal(new[] { "BeforeBrowse " + page + " False False", "LoadStarted", "LoadingStateChanged True False False", "AddressChanged " + page, "TitleChanged Hello", "Loaded 200", "LoadingStateChanged False False False" }, this.m_events);
                Assert.Equal("Hello", window.DocumentTitle);
            }
        }

        [Fact]
        public void CancelStopsTheLoadAndAMissingFileRaisesLoadError()
        {
            using (RigWindow window = Open())
            {
                window.BeforeBrowse += (sender, e) => e.Cancel = e.Url == "http://localhost/";
                window.Navigate(new Uri("http://localhost"));
                window.Navigate("missing.html");
                Assert.Equal("BeforeBrowse http://localhost/ False False", this.m_events[0]);
                Assert.Equal("LoadError -6 ERR_FILE_NOT_FOUND " + Path.Combine(Application.StartupPath, "missing.html"), this.m_events[5]);
                Assert.Equal(7, this.m_events.Count);
            }
        }

        [Fact]
        public void PageStatusPopupsAndConsoleMessagesReachTheWindow()
        {
            using (RigWindow window = Open())
            {
                // Open subscribed the Recorder before this handler, so both popups are recorded
                // with Handled still false, even though RequestPopup for help returns true.
                window.PopupRequested += (sender, e) => e.Handled = e.Url == "help";
                OverlayHost.StatusMessage(window.Handle, "ready");
                Assert.True(OverlayHost.RequestPopup(window.Handle, "help"));
                Assert.False(OverlayHost.RequestPopup(window.Handle, "ad"));
                Assert.Equal(new[] { "StatusMessage ready", "PopupRequested help False", "PopupRequested ad False" }, this.m_events);
                // While AllowConsoleMessages is off, the callback answers true and the host
                // suppresses the message and returns false. Once it is on, the host prints the
                // message and returns true.
                Assert.False(OverlayHost.ConsoleMessage(window.Handle, "hidden"));
                window.AllowConsoleMessages = true;
                Assert.True(OverlayHost.ConsoleMessage(window.Handle, "shown"));
            }
        }

        [Fact]
        public void InputRaisesItsEvents()
        {
            using (RigWindow window = Open())
            {
                window.RegisterHotKey(7, KeyModifier.Control | KeyModifier.Shift, Keys.F5);
                // Control+Shift+F5 matches hot key 7, while Control+F5 matches none and arrives as
                // KeyPressed 256. Button 1 becomes Right through Left << 1, and of the two mouse
                // moves only the first raises MouseEnter.
                OverlayHost.PressKey(window.Handle, KeyModifier.Control | KeyModifier.Shift, Keys.F5);
                OverlayHost.PressKey(window.Handle, KeyModifier.Control, Keys.F5);
                OverlayHost.PressMouseButton(window.Handle, 1);
                OverlayHost.Touch(window.Handle, 3, 40, 50, 2);
                OverlayHost.SendMessage(window.Handle, 0x200, 0, 0);
                OverlayHost.SendMessage(window.Handle, 0x200, 0, 0);
                OverlayHost.SendMessage(window.Handle, 0x2A3, 0, 0);
                Assert.Equal(new[] { "HotKeyPressed 7 Control, Shift F5", "KeyPressed 256 F5", "MouseButtonPressed Right True", "Touched 3 {X=40,Y=50} 2", "MouseEnter", "MouseLeave" }, this.m_events);
            }
        }

        [Fact]
        public void GameStateAndRawInputRaiseTheirEvents()
        {
            RigWindow.InitGameCatcher(GameCatcherType.GMS);
            Assert.Equal("GMS", OverlayHost.GameCatcher);
            RigWindow.InitGameCatcher(GameCatcherType.GSS);
            Assert.Equal("GSS", OverlayHost.GameCatcher);
            Assert.Throws<ArgumentOutOfRangeException>(() => RigWindow.InitGameCatcher((GameCatcherType)2));
            using (RigWindow window = Open())
            {
                // Broadcast reaches only registered windows, so these events require the window to
                // be registered with the host. In game, Alt+A and button 2 may come as raw input,
                // which still yields KeyPressed 256 A and, from flag 0x10, Middle True.
                OverlayHost.SetInGame(true, new IntPtr(7));
                OverlayHost.SetOverlayInput(true, new IntPtr(8));
                Assert.True(RigWindow.IsInGame && RigWindow.OverlayInputActive);
                OverlayHost.ChangeTopWindow(new IntPtr(9));
                OverlayHost.ReportFps(60);
                OverlayHost.StartServer();
                OverlayHost.StopServer(true);
                OverlayHost.PressKey(window.Handle, KeyModifier.Alt, Keys.A);
                OverlayHost.PressMouseButton(window.Handle, 2);
                OverlayHost.SetInGame(false, IntPtr.Zero);
                Assert.False(RigWindow.IsInGame);
                Assert.Equal(new[] { "InGameStateChanged True 7", "OIMStateChanged True 8", "TopWindowChanged 9", "NotifyFps 60", "ServerStarting", "ServerStopping True", "KeyPressed 256 A", "MouseButtonPressed Middle True", "InGameStateChanged False 0" }, this.m_events);
            }
        }

        [Fact]
        public void PageMessagesReachTheirHandlers()
        {
            using (RigWindow window = Open())
            {
                window.RegisterMessage("Score", (sender, name, arguments) =>
                {
                    ListArgument list = (ListArgument)arguments[1];
                    // For 4 and [1, [3]] this appends Score, 4, the outer list's count 2 and the
                    // innermost 3, giving Score423. Returning sender == window makes
                    // SendPageMessage return true.
                    this.m_events.Add(name + ((IntArgument)arguments[0]).Value + list.Value.Count + ((IntArgument)((ListArgument)list[1])[0]).Value);
                    return sender == window;
                });
                Assert.True(OverlayHost.SendPageMessage(window.Handle, "Score", 4, new object[] { 1, new object[] { 3 } }));
                Assert.Equal(new[] { "Score423" }, this.m_events);
                Assert.False(OverlayHost.SendPageMessage(window.Handle, "Unknown"));
            }
        }

        [Fact]
        public void DragRegionsMoveTheWindowAndSnapToTheEdge()
        {
            using (RigWindow window = Open())
            {
                HostWindow host = OverlayHost.Window(window.Handle);
                window.DragRects.Add(new Rectangle(0, 0, 300, 20));
                // Each element is x, y, width, height; the three-value entry is expected to be
                // skipped, since only (5, 30, 10, 10) reaches the host.
                object[] elements = { new object[] { 5, 30, 10, 10 }, new object[] { 1, 2, 3 } };
                Assert.True(OverlayHost.SendPageMessage(window.Handle, "RigWindow.AddDragRects", new object[] { elements }));
                host.DragRects.Clear();
                Assert.True(OverlayHost.RequestDragRects(window.Handle));
                Assert.Equal(new[] { new Rectangle(0, 0, 300, 20), new Rectangle(5, 30, 10, 10) }, host.DragRects);
                // (50, 100) lies in neither rectangle, so no drag happens. (50, 10) lies inside
                // (0, 0, 300, 20), and the move by (10, 5) takes the window from (10, 20) to (20,
                // 25).
                Assert.False(OverlayHost.Drag(window.Handle, new Point(50, 100), Point.Empty));
                Assert.True(OverlayHost.Drag(window.Handle, new Point(50, 10), new Point(60, 15)));
                window.SnapToEdge = true;
                // This drag by (-14, 850) leaves the window at (6, 875), 6 pixels from the left
                // and 5 from the bottom of the 1080-high screen, so snapping moves it to (0, 880).
                OverlayHost.Drag(window.Handle, new Point(50, 10), new Point(36, 860));
                Assert.Equal(new Point(0, 880), window.Position);
                // Setting FullWindowDrag is expected to push the single full-window rectangle at
                // once, without raising SetDragRects.
                window.FullWindowDrag = true;
                Assert.Equal(new[] { new Rectangle(0, 0, 300, 200) }, host.DragRects);
                Assert.Equal(new[] { "SetDragRects", "PositionChanged {X=20,Y=25}", "PositionChanged {X=0,Y=880}" }, this.m_events);
            }
        }
    }
}
