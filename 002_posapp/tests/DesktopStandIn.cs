// The program's services read App.CurrentUser, and App derives from WPF's Application, so running
// them loads PresentationFramework and WindowsBase, which Linux does not have. When the real ones
// cannot be found, the stand-ins built from WpfStandIn/ (copied beside the tests) are loaded instead,
// in a context of their own because the base runtime already holds a WindowsBase facade by that name.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace pos_app.Tests;

internal sealed class DesktopStandIn : AssemblyLoadContext
{
    private readonly string _dir = Path.Combine(AppContext.BaseDirectory, "wpf-standin");

    private DesktopStandIn() : base("wpf-standin") { }

    protected override Assembly Load(AssemblyName name)
    {
        var file = Path.Combine(_dir, name.Name + ".dll");
        return File.Exists(file) ? LoadFromAssemblyPath(file) : null;
    }

    [ModuleInitializer]
    internal static void Attach()
    {
        var standIn = new DesktopStandIn();
        Default.Resolving += (_, name) => standIn.Load(name);
    }
}
