/*
 * Shared base giving the view models ReactiveUI change notification.
 */
using ReactiveUI;

namespace JalnoVan.Linux.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
