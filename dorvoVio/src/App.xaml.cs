/*
 * Custom entry point that shows a splash screen and then runs the WPF application. On startup, the
 * first command-line argument, if any, is kept in a static field for other code to read.
 */
using System;
using System.Windows;

namespace dorvoVio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string FileNameArg = null;
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Only the first argument is kept; with no arguments FileNameArg stays null.
            if (e.Args.Length > 0)
                FileNameArg = e.Args[0];
        }

        [STAThread]
        public static void Main()
        {
            SplashScreen splashScreen = new SplashScreen("splash.png");
            // Passing true lets the splash close itself once the application has loaded.
            splashScreen.Show(true);

            App application = new App();
            application.InitializeComponent();
            application.Run();
        }
    }
}
