namespace Ixtelin.RIG
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    [Flags]
    public enum KeyModifier
    {
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }

    public enum GameCatcherType
    {
        GSS,
        GMS
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public delegate bool MessageDelegate(RigWindow window, string name, MessageArgument[] arguments);

    public abstract class MessageArgument
    {
    }

    public class IntArgument : MessageArgument
    {
        public IntArgument(int value)
        {
            this.Value = value;
        }

        public int Value { get; }
    }

    public class ListArgument : MessageArgument
    {
        public ListArgument(IList<MessageArgument> value)
        {
            this.Value = new ReadOnlyCollection<MessageArgument>(value);
        }

        public ReadOnlyCollection<MessageArgument> Value { get; }

        public MessageArgument this[int index]
        {
            get
            {
                return this.Value[index];
            }
        }
    }

    internal class CookieVisitor
    {
    }

    public class InGameStateChangedEventArgs : EventArgs
    {
        public InGameStateChangedEventArgs(bool inGame, IntPtr gameWindow)
        {
            this.InGame = inGame;
            this.GameWindow = gameWindow;
        }

        public bool InGame { get; }

        public IntPtr GameWindow { get; }
    }

    public class HotKeyEventArgs : EventArgs
    {
        public HotKeyEventArgs(int id, KeyModifier modifiers, Keys key)
        {
            this.Id = id;
            this.Modifiers = modifiers;
            this.Key = key;
        }

        public int Id { get; }

        public KeyModifier Modifiers { get; }

        public Keys Key { get; }
    }

    public class TouchEventArgs : EventArgs
    {
        public TouchEventArgs(uint contactId, Point position, uint events)
        {
            this.ContactId = contactId;
            this.Position = position;
            this.Events = events;
        }

        public uint ContactId { get; }

        public Point Position { get; }

        public uint Events { get; }
    }

    public class KeyPressedEventArgs : EventArgs
    {
        public KeyPressedEventArgs(uint message, Keys key)
        {
            this.Message = message;
            this.Key = key;
        }

        public uint Message { get; }

        public Keys Key { get; }
    }

    public class MouseButtonPressedEventArgs : EventArgs
    {
        public MouseButtonPressedEventArgs(MouseButtons button, bool pressed)
        {
            this.Button = button;
            this.Pressed = pressed;
        }

        public MouseButtons Button { get; }

        public bool Pressed { get; }
    }

    public class ServerStoppingEventArgs : EventArgs
    {
        public ServerStoppingEventArgs(bool bySetup)
        {
            this.BySetup = bySetup;
        }

        public bool BySetup { get; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading, bool canGoBack, bool canGoForward)
        {
            this.IsLoading = isLoading;
            this.CanGoBack = canGoBack;
            this.CanGoForward = canGoForward;
        }

        public bool IsLoading { get; }

        public bool CanGoBack { get; }

        public bool CanGoForward { get; }
    }

    public class SetDragRectsEventArgs : EventArgs
    {
    }

    public class TopWindowChangedEventArgs : EventArgs
    {
        public TopWindowChangedEventArgs(IntPtr topWindow)
        {
            this.TopWindow = topWindow;
        }

        public IntPtr TopWindow { get; }
    }

    public class OIMStateChangedEventArgs : EventArgs
    {
        public OIMStateChangedEventArgs(bool enabled, IntPtr topWindow)
        {
            this.Enabled = enabled;
            this.TopWindow = topWindow;
        }

        public bool Enabled { get; }

        public IntPtr TopWindow { get; }
    }

    public class PopupRequestedEventArgs : HandledEventArgs
    {
        public PopupRequestedEventArgs(string url)
        {
            this.Url = url;
        }

        public string Url { get; }
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public AddressChangedEventArgs(string address)
        {
            this.Address = address;
        }

        public string Address { get; }
    }

    public class StatusMessageEventArgs : EventArgs
    {
        public StatusMessageEventArgs(string message)
        {
            this.Message = message;
        }

        public string Message { get; }
    }

    public class TitleChangedEventArgs : EventArgs
    {
        public TitleChangedEventArgs(string title)
        {
            this.Title = title;
        }

        public string Title { get; }
    }

    public class LoadedEventArgs : EventArgs
    {
        public LoadedEventArgs(int httpStatusCode)
        {
            this.HttpStatusCode = httpStatusCode;
        }

        public int HttpStatusCode { get; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public LoadErrorEventArgs(int errorCode, string errorText, string failedUrl)
        {
            this.ErrorCode = errorCode;
            this.ErrorText = errorText;
            this.FailedUrl = failedUrl;
        }

        public int ErrorCode { get; }

        public string ErrorText { get; }

        public string FailedUrl { get; }
    }

    public class LoadStartedEventArgs : EventArgs
    {
    }

    public class NotifyFpsEventArgs : EventArgs
    {
        public NotifyFpsEventArgs(uint fps)
        {
            this.Fps = fps;
        }

        public uint Fps { get; }
    }

    public class PositionChangedEventArgs : EventArgs
    {
        public PositionChangedEventArgs(Point position)
        {
            this.Position = position;
        }

        public Point Position { get; }
    }

    public class BeforeBrowseEventArgs : CancelEventArgs
    {
        public BeforeBrowseEventArgs(string url, bool isRedirect)
        {
            this.Url = url;
            this.IsRedirect = isRedirect;
        }

        public string Url { get; }

        public bool IsRedirect { get; }
    }
}
