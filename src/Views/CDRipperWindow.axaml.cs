/*
 * Hosts the CD-ripping view model: the window loads its XAML, sizes and centres itself, and copies
 * the two combo boxes' selected indices into the model. Closing is refused while the model reports
 * busy.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using JalnoVan.Linux.ViewModels;

namespace JalnoVan.Linux.Views
{
    public class CDRipperWindow : Window
    {
        internal ComboBox formatComboBox;
        internal ComboBox albumComboBox;
        internal Button ripButton;

        public CDRipperWindow()
        {
            InitializeComponent();

            Width = 800;
            Height = 800;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DataContext = new CDRipperViewModel(this);
            // Setting Cancel keeps the window open, so it cannot be closed until the model's busy
            // flag clears.
            Closing += (sender, args) =>
            {
                if ((DataContext as CDRipperViewModel).busy)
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
            if (DataContext is CDRipperViewModel model) model.formatIndex = index; 
        }

        private void AlbumComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var index = (sender as ComboBox).SelectedIndex;
            // SelectedIndex is -1 with no selection, which the unchecked cast to uint turns into
            // 4294967295.
            if (DataContext is CDRipperViewModel model) model.albumIndex = (uint) index;
        }

        /// <summary>
        /// Each named field stays null when no name scope exists or the name is not found.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }


            formatComboBox = this.FindNameScope()?.Find<global::Avalonia.Controls.ComboBox>("formatComboBox");
            albumComboBox = this.FindNameScope()?.Find<global::Avalonia.Controls.ComboBox>("albumComboBox");
            ripButton = this.FindNameScope()?.Find<global::Avalonia.Controls.Button>("ripButton");
        }
    }
}
