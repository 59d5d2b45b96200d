using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.ViewModels;

namespace JalnoVan.Linux.Views
{
    public class PreferenceDialog : Window
    {
        public PreferenceDialog()
        {
            InitializeComponent();

            Width = 800;
            Height = 700;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            PreferenceViewModel.current = this;
            DataContext = new PreferenceViewModel();
            Opened += (sender, args) =>
            {
                (DataContext as PreferenceViewModel).GetAudioDevices();
                // The list position is the BASS device number, so the saved deviceID is selected
                // directly. The default -1 leaves nothing selected.
                var list = this.FindControl<ComboBox>("audioDevices");
                int deviceID = MainPreference().deviceID;
                if (deviceID >= 0 && deviceID < list.ItemCount)
                {
                    list.SelectedIndex = deviceID;
                }
            };
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// The main view model's preference, created first when it is missing.
        /// </summary>
        private static Preference MainPreference()
        {
            var main = MainWindow.current.DataContext as MainWindowViewModel;
            if (main.pref == null)
            {
                main.pref = new Preference();
            }
            return main.pref;
        }

        private void AudioDevices_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var index = (sender as ComboBox).SelectedIndex;
            // -1 comes only from the list being emptied or refilled, not from a user choice, so
            // it leaves the stored device alone.
            if (index >= 0) MainPreference().deviceID = index;
        }
    }
}
