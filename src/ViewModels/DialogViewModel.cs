/*
 * Declares a view model with no state and a constructor that does nothing.
 */
using System.Reactive;
using ReactiveUI;
using Avalonia.Media.Imaging;

namespace JalnoVan.Linux.ViewModels
{
  public class DialogViewModel
    {
      public DialogViewModel( )
      { }
      

    }
}
