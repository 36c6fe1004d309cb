using System.Windows;

namespace PhoenixUltra3.Windows
{
    public partial class App : Application
    {
        /// <summary>
        /// The main window opens through StartupUri in App.xaml, not here.
        /// </summary>
        public App()
        {
        }
    }
}
