using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace JalnoVan.Linux.Views
{
    /// <summary>
    /// Shows one album's cover and details. The opener sets an InfoWindowViewModel as DataContext.
    /// </summary>
    public class InfoWindow : Window
    {
        public InfoWindow()
        {
            InitializeComponent();

            Width = 600;
            Height = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
