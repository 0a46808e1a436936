/*
 * Declares the public data types used with RigWindow: a flags enum for hotkey modifiers, a small
 * class tree for message arguments, and EventArgs subclasses for window, input, loading and
 * navigation notifications. Most classes take their values through a primary constructor and
 * expose them as get-only properties. Message arguments can nest, since a ListArgument holds
 * further MessageArgument items.
 */
namespace Ixtelin.RIG
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Values are distinct bits that combine with bitwise OR; Control | Shift is 2 + 4 = 6, and
    /// (value &amp; Shift) != 0 still holds for 6.
    /// </summary>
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

    /// <summary>
    /// Callback for a named message; arguments is an array of MessageArgument nodes such as
    /// IntArgument or ListArgument.
    /// </summary>
    public delegate bool MessageDelegate(RigWindow window, string name, MessageArgument[] arguments);

    /// <summary>
    /// Has no members, so reading a payload requires a type test or cast to a subclass.
    /// </summary>
    public abstract class MessageArgument
    {
    }

    public class IntArgument(int value) : MessageArgument
    {
        public int Value { get; } = value;
    }

    public class ListArgument(IList<MessageArgument> value) : MessageArgument
    {
        /// <summary>
        /// ReadOnlyCollection wraps the given list rather than copying it, so later changes to that
        /// list show through while Value itself rejects edits; a null list throws
        /// ArgumentNullException.
        /// </summary>
        public ReadOnlyCollection<MessageArgument> Value { get; } = new ReadOnlyCollection<MessageArgument>(value);

        /// <summary>
        /// Shortcut for Value[index]; an index outside 0 to Count - 1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public MessageArgument this[int index] => this.Value[index];
    }

    internal class CookieVisitor
    {
    }

    public class InGameStateChangedEventArgs(bool inGame, IntPtr gameWindow) : EventArgs
    {
        public bool InGame { get; } = inGame;

        public IntPtr GameWindow { get; } = gameWindow;
    }

    public class HotKeyEventArgs(int id, KeyModifier modifiers, Keys key) : EventArgs
    {
        public int Id { get; } = id;

        public KeyModifier Modifiers { get; } = modifiers;

        public Keys Key { get; } = key;
    }

    public class TouchEventArgs(uint contactId, Point position, uint events) : EventArgs
    {
        public uint ContactId { get; } = contactId;

        public Point Position { get; } = position;

        public uint Events { get; } = events;
    }

    public class KeyPressedEventArgs(uint message, Keys key) : EventArgs
    {
        public uint Message { get; } = message;

        public Keys Key { get; } = key;
    }

    public class MouseButtonPressedEventArgs(MouseButtons button, bool pressed) : EventArgs
    {
        public MouseButtons Button { get; } = button;

        public bool Pressed { get; } = pressed;
    }

    public class ServerStoppingEventArgs(bool bySetup) : EventArgs
    {
        public bool BySetup { get; } = bySetup;
    }

    public class LoadingStateChangedEventArgs(bool isLoading, bool canGoBack, bool canGoForward) : EventArgs
    {
        public bool IsLoading { get; } = isLoading;

        public bool CanGoBack { get; } = canGoBack;

        public bool CanGoForward { get; } = canGoForward;
    }

    public class SetDragRectsEventArgs : EventArgs
    {
    }

    public class TopWindowChangedEventArgs(IntPtr topWindow) : EventArgs
    {
        public IntPtr TopWindow { get; } = topWindow;
    }

    public class OIMStateChangedEventArgs(bool enabled, IntPtr topWindow) : EventArgs
    {
        public bool Enabled { get; } = enabled;

        public IntPtr TopWindow { get; } = topWindow;
    }

    /// <summary>
    /// Inherits a settable Handled flag, false by default, that a handler can set to mark the popup
    /// request as dealt with.
    /// </summary>
    public class PopupRequestedEventArgs(string url) : HandledEventArgs
    {
        public string Url { get; } = url;
    }

    public class AddressChangedEventArgs(string address) : EventArgs
    {
        public string Address { get; } = address;
    }

    public class StatusMessageEventArgs(string message) : EventArgs
    {
        public string Message { get; } = message;
    }

    public class TitleChangedEventArgs(string title) : EventArgs
    {
        public string Title { get; } = title;
    }

    public class LoadedEventArgs(int httpStatusCode) : EventArgs
    {
        public int HttpStatusCode { get; } = httpStatusCode;
    }

    public class LoadErrorEventArgs(int errorCode, string errorText, string failedUrl) : EventArgs
    {
        public int ErrorCode { get; } = errorCode;

        public string ErrorText { get; } = errorText;

        public string FailedUrl { get; } = failedUrl;
    }

    public class LoadStartedEventArgs : EventArgs
    {
    }

    public class NotifyFpsEventArgs(uint fps) : EventArgs
    {
        public uint Fps { get; } = fps;
    }

    public class PositionChangedEventArgs(Point position) : EventArgs
    {
        public Point Position { get; } = position;
    }

    /// <summary>
    /// Inherits a settable Cancel flag, false by default, that a handler can set to ask that
    /// navigation to Url be stopped.
    /// </summary>
    public class BeforeBrowseEventArgs(string url, bool isRedirect) : CancelEventArgs
    {
        public string Url { get; } = url;

        public bool IsRedirect { get; } = isRedirect;
    }
}
