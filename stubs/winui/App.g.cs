// Stand-in for what WinUI's XAML compiler generates from App.xaml (it runs only on Windows): the
// Linux compile check compiles this instead.
namespace Beldefen;

public partial class App
{
    private void InitializeComponent() { }

    [global::System.STAThread]
    static void Main(string[] args)
    {
        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start(_ => new App());
    }
}
