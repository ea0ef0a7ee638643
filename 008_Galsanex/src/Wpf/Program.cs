/*
 * Entry point that shows the splash image with automatic closing, then starts the application
 * through App.Launch.
 */
using System.Windows;

namespace Galsanex.Wpf;

internal class Program
{
    [STAThread]
    public static void Main()
    {
        var splashScreen = new SplashScreen("Resources/Galsanex_Splash.jpg");
        splashScreen.Show(true);

        try
        {
            App.Launch();
        }
        catch (Exception)
        {
            throw;
        }
    }
}
