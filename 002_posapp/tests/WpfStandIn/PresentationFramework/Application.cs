// Test stand-in for WPF's Application (see PresentationFramework.csproj): no application runs in a
// test, so Current stays null and the program's code takes its no-UI paths.
using System.Windows.Threading;

namespace System.Windows
{
    public class StartupEventArgs : EventArgs { }

    public class ExitEventArgs : EventArgs { }

    public class Application : DispatcherObject
    {
        public static Application Current => null;
        public Window MainWindow { get; set; }
        protected virtual void OnStartup(StartupEventArgs e) { }
        protected virtual void OnExit(ExitEventArgs e) { }
    }

    public class Window : DispatcherObject { }
}
