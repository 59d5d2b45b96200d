using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using JalnoVan.Linux.ViewModels;

namespace JalnoVan.Linux.Views
{
    public class FormatConverterWindow : Window
    {
        public FormatConverterWindow()
        {
            InitializeComponent();

            Width = 700;
            Height = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The view model looks up convertButton, so the XAML must be loaded first.
            DataContext = new FormatConverterViewModel(this);
            Closing += (sender, args) =>
            {
                // A running conversion keeps the window open until busy is cleared.
                if ((DataContext as FormatConverterViewModel).busy)
                {
                    args.Cancel = true;
                }
            };
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void FormatComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var index = (sender as ComboBox).SelectedIndex;
            // Loading the XAML fires this before DataContext is set, hence the type check. The
            // index follows the item order WAV, FLAC, MP3, OGG, OPUS.
            if (DataContext is FormatConverterViewModel model) model.formatIndex = index;
        }
    }
}
