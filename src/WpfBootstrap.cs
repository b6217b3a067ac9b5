/*
 * Ensures one WPF Application object exists before an add-in window is built; every add-in window
 * calls PrepareRumWindow first.
 */
using System.Windows;

namespace BeldeVel
{
    // Centralizes WPF application bootstrap for every RUM window.
    public static class WpfBootstrap
    {
        private static readonly object Gate = new object();

        public static void EnsureApplication()
        {
            lock (Gate)
            {
                if (Application.Current != null)
                {
                    return;
                }

                Application app = new Application();
                // Explicit shutdown keeps this Application alive after its windows close, so later
                // windows reuse it.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }
        }

        public static void PrepareRumWindow(Window window)
        {
            EnsureApplication();
        }
    }
}
