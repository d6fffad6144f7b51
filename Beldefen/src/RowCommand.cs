using System.Windows.Input;

namespace Beldefen;

// WinUI 3 has no implementation of ICommand, so back a button's command with this.
internal sealed class RowCommand : ICommand
{
    private readonly Action run;
    public RowCommand(Action run) => this.run = run;
    /// <summary>
    /// CanExecute is always true, so the event never fires and handlers are dropped.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => run();
}
