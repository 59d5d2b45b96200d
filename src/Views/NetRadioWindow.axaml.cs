/*
 * Loads its layout from XAML, picks up the named text boxes and list box, and gives itself a 600
 * by 600 view model bound window centred on its owner. Changes in the list selection are copied
 * into the view model's SelectedIndex. On closing, the BASS channel held in the view model's
 * stream is stopped and the handle is set to zero.
 */
using Avalonia.Controls;
namespace JalnoVan.Linux.Views {
    public class NetRadioWindow : Avalonia.Controls.Window {
        internal Avalonia.Controls.TextBox name;
        internal Avalonia.Controls.TextBox url;
        internal Avalonia.Controls.ListBox radios;
        public NetRadioWindow() {
            InitializeComponent(true);
            base.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;
            // The view model gets this window, so it is created after the controls are found.
            base.DataContext = new JalnoVan.Linux.ViewModels.NetRadioViewModel(this);
            base.Width = 600d;
            base.Height = 600d;
            base.Closing += new System.EventHandler<Avalonia.Controls.WindowClosingEventArgs>((object sender, Avalonia.Controls.WindowClosingEventArgs args) => {
                JalnoVan.Linux.ViewModels.NetRadioViewModel viewModel = (JalnoVan.Linux.ViewModels.NetRadioViewModel)base.DataContext;
                JalnoVan.Linux.Models.Bass.BASS_ChannelStop(viewModel.stream);
                // Zeroing marks that no channel is playing once the window has closed.
                viewModel.stream = 0u;
            } );
        }
        private void InitializeComponent() {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        private void Radios_OnSelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e) {
            Avalonia.Controls.ListBox listBox = sender as Avalonia.Controls.ListBox;
            JalnoVan.Linux.ViewModels.NetRadioViewModel viewModel = base.DataContext as JalnoVan.Linux.ViewModels.NetRadioViewModel;
            if (viewModel != null) {
                // An empty selection passes -1.
                viewModel.SelectedIndex = listBox.SelectedIndex;
            }
        }
        public void InitializeComponent(bool loadXaml = true) {
            if (loadXaml) {
                Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            name = Avalonia.Controls.NameScopeExtensions.FindNameScope(this)?.Find<Avalonia.Controls.TextBox>("name");
            url = Avalonia.Controls.NameScopeExtensions.FindNameScope(this)?.Find<Avalonia.Controls.TextBox>("url");
            radios = Avalonia.Controls.NameScopeExtensions.FindNameScope(this)?.Find<Avalonia.Controls.ListBox>("radios");
        }
    }
}
