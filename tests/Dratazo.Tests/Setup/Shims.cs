// Lets Setup's Program.cs compile without WPF; the tests call only Installer.
namespace System.Windows { }
namespace Dratazo.Common
{
    class Palette { public static Palette Light(string accent) { return null; } }
    static class AppHost { public static int Run(Palette p, System.Func<object> main) { return 0; } }
}
namespace Dratazo.Setup { class SetupWindow { public SetupWindow(bool uninstall, string dir) { } } }
