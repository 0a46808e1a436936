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
                window.LoadStarted += (sender, e) => Console.WriteLine("LoadStarted");
                window.AddressChanged += (sender, e) => Console.WriteLine("AddressChanged: " + e.Address);
                window.TitleChanged += (sender, e) => Console.WriteLine("TitleChanged: " + e.Title);
                window.Loaded += (sender, e) => Console.WriteLine("Loaded: HTTP " + e.HttpStatusCode);
                window.LoadError += (sender, e) => Console.WriteLine("LoadError: " + e.ErrorText);
                window.Closing += (sender, e) => Console.WriteLine("Closing");
                window.Show();
                window.Navigate("page.html");
                Console.WriteLine("Open at {0}, {1}: {2}", window.Position, window.Size, window.DocumentTitle);
                window.Close();
            }
        }
    }
}
