/*
 * Exposes a message box style flag whose getter returns the main window view model's Classes value
 * rather than its own field.
 */
using System.Reactive;
using ReactiveUI;
using JalnoVan.Linux.Views;
using Avalonia.Controls;

namespace JalnoVan.Linux.ViewModels;

public class MessageBoxViewModel : ViewModelBase
{
    private  bool _style;
    public bool style
    {
        get => (MainWindow.current.DataContext as MainWindowViewModel).Classes;
        set => this.RaiseAndSetIfChanged(ref _style, value);
    }

    public MessageBoxViewModel()
    {

    }
}
