/*
 * Opens a 640 by 480 RigWindow at 100,100, logs its title, load and closing events to the console,
 * shows it, navigates to page.html and closes it.
 */
namespace Example
{
    using System;
    using System.Drawing;
    using Ixtelin.RIG;

    internal static class Program
    {
        private static void Main()
        {
            using (RigWindow window = new RigWindow(new Point(100, 100), new Size(640, 480), 255, true, false, false, true, false, 0))
            {
                // Subscribing before Show and Navigate puts the handlers in place for any events
                // those calls raise.
                window.TitleChanged += (sender, e) => Console.WriteLine("TitleChanged: " + e.Title);
                window.Loaded += (sender, e) => Console.WriteLine("Loaded: HTTP " + e.HttpStatusCode);
                window.Closing += (sender, e) => Console.WriteLine("Closing");
                window.Show();
                window.Navigate("page.html");
                window.Close();
            }
        }
    }
}
