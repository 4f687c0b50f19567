using System.Windows.Input;
using Ixvidor.Avalonia;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Example;

public static class Program
{
    [STAThread]
    public static int Main(string[] args) => DesktopApplication.Run<App>(args, builder =>
    {
        builder.Services.AddMainWindow<MainWindow, MainViewModel>();
        builder.Services.AddView<HomeView, HomeViewModel>("Home");
        builder.Services.AddRegionContent<MainViewModel>("Main", "Home");
    });
}

public sealed class MainViewModel;

public sealed class HomeViewModel(IDialogService dialogs)
{
    public string Greeting => "Hello from a page in the Main region.";

    public ICommand SayHelloCommand { get; } = new Command(() => dialogs.ShowMessageAsync("Hello!"));

    private sealed class Command(Func<Task> execute) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public async void Execute(object? parameter) => await execute();
    }
}
