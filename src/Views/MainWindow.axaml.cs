/*
 * Builds the main player window entirely in code: a menu, a toolbar of transport buttons with an
 * FFT image and a volume slider, a seek slider with two time labels, and a scrolling tree of
 * albums and tracks. Commands, font sizes and Light/Dark style classes bind to the window's
 * DataContext, whose boolean Classes value picks the theme. Named controls go into a NameScope
 * that is attached to the window only after the whole tree is built. Drops, tree selection and
 * seek gestures go to MainWindowViewModel, while the volume slider calls Bass directly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.Properties;
using JalnoVan.Linux.ViewModels;
using MetaBrainz.MusicBrainz;
using Newtonsoft.Json.Linq;
using TagLib;
using File = System.IO.File;
using Image = Avalonia.Controls.Image;
using Track = JalnoVan.Linux.Models.Track;
using Avalonia;

namespace JalnoVan.Linux.Views;

public partial class MainWindow : MyWindow
{
    private StackPanel outter;
    private Image playButton;
    private Image fft;
    private Slider volumeSlider;
    private Slider playSlider;
    private TextBlock elapsedTime;
    private StackPanel StackPanel3;
    private TextBlock leftTime;
    private ScrollViewer albumPanel;
    private Border DragMe;
    private TreeView albums;
    /// <summary>
    /// Points at the most recently constructed window, set first thing in the constructor.
    /// </summary>
    public static MainWindow current;
    /// <summary>
    /// Set by Quit: without it, closing the window only hides it, and the tray's Show brings it
    /// back.
    /// </summary>
    public bool isExit = false;

    public MainWindow()
    {
        current = this;
        InitializeComponent();
        // Albums become expandable nodes whose children come from GetAllTracks, and tracks use the
        // leaf template below.
        albums.DataTemplates.Add(new FuncTreeDataTemplate<AlbumItem>((item, scope) => BuildAlbumTreeItem(), item => item.GetAllTracks));
        albums.DataTemplates.Add(new FuncDataTemplate<Track>((track, scope) => BuildTrackItem(scope)));
        Closing += (sender, e) =>
        {
            if (!isExit)
            {
                // Cancelling keeps the window object alive, so the same instance can be shown
                // again.
                e.Cancel = true;
                Hide();
            }
        };

        // The handler sits on the window, so a drop on DragMe, the only control marked AllowDrop,
        // bubbles up to it.
        AddHandler(DragDrop.DropEvent, DragMe_Drop);
    }

    /// <summary>
    /// Name registration must precede SetNameScope and Complete at the end, or the named controls
    /// cannot be found by name.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://JalnoVan.Linux/Assets/Icon_180.png")));
        Title = Properties.Resources.JalnoVan;
        BindTheme(this, "Light", "Dark");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        PropertyChanged += AvaloniaObject_OnPropertyChanged;

        outter = new StackPanel
        {
            Name = "outter",
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        nameScope.Register("outter", outter);
        BindTheme(outter, "Light", "Dark");
        Content = outter;

        // Menu
        var menu = new Menu { Height = 30 };
        DockPanel.SetDock(menu, Dock.Top);

        var fileMenu = CreateMenuItem(Properties.Resources.File);
        fileMenu.Items.Add(CreateMenuItem(Properties.Resources.OpenAudioFiles, "OpenCommand", "menu item", CreateThemedIcon("/Assets/note.png")));
        fileMenu.Items.Add(CreateMenuItem(Properties.Resources.AddAudioFiles, "AddCommand", "menu item", CreateThemedIcon("/Assets/plus-toolbar_w.png")));
        fileMenu.Items.Add(CreateMenuItem(Properties.Resources.LoadAlbumList, "LoadListCommand2", "utf8", CreateIcon("/Assets/list_w.png")));
        fileMenu.Items.Add(CreateMenuItem(Properties.Resources.SaveAlbumList, "SaveListCommand2", "utf8", CreateIcon("/Assets/disk_w.png")));
        fileMenu.Items.Add(CreateMenuItem(Properties.Resources.ClearAlbumList, "ClearListCommand", "menu item", CreateIcon("/Assets/trash_w.png")));
        fileMenu.Items.Add(new Separator());
        fileMenu.Items.Add(CreateMenuItem(Properties.Resources.Preferences, "PreferenceCommand", "menu item", CreateIcon("/Assets/gear_w.png")));
        fileMenu.Items.Add(new Separator());

        var quitItem = new MenuItem { Header = Properties.Resources.Quit };
        quitItem.Bind(MenuItem.CommandProperty, new Binding("QuitCommand"));
        quitItem.Bind(MenuItem.CommandParameterProperty, new Binding("."));
        BindTheme(quitItem, "Light_MN", "DARK_MN");
        quitItem.Bind(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, new Binding("albumFontSize"));
        fileMenu.Items.Add(quitItem);
        menu.Items.Add(fileMenu);

        var utilitiesMenu = CreateMenuItem(Properties.Resources.Utilities);
        utilitiesMenu.Items.Add(CreateMenuItem(Properties.Resources.EditAudioFileMetaData, "Utils_EditMetaInfoCommand"));
        utilitiesMenu.Items.Add(CreateMenuItem(Properties.Resources.FormatConverter, "ConverterCommand"));
        utilitiesMenu.Items.Add(CreateMenuItem(Properties.Resources.CDRipper, "CDRipperCommand"));
        utilitiesMenu.Items.Add(CreateMenuItem(Properties.Resources.InternetRadio, "NetRadioCommand"));
        menu.Items.Add(utilitiesMenu);

        var helpMenu = CreateMenuItem(Properties.Resources.Help);
        helpMenu.Items.Add(CreateMenuItem(Properties.Resources.UserGuide, "DocumentCommand"));
        helpMenu.Items.Add(CreateMenuItem(Properties.Resources.About, "AboutCommand"));
        menu.Items.Add(helpMenu);

        outter.Children.Add(menu);

        // Player controls
        var playerBorder = new Border
        {
            BorderBrush = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFF808080),
            BorderThickness = new Thickness(0, 0, 0, 0),
            Margin = new Thickness(2, 0, 2, 0),
            CornerRadius = new CornerRadius(5, 5, 5, 5)
        };
        var playerPanel = new StackPanel { Orientation = Orientation.Vertical };
        playerBorder.Child = playerPanel;

        var toolBar = new StackPanel
        {
            Height = 50,
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindTheme(toolBar, "Light", "Dark");
        toolBar.VerticalAlignment = VerticalAlignment.Bottom;
        toolBar.Spacing = 0;

        toolBar.Children.Add(CreateToolBorder(Properties.Resources.FB, PlacementMode.Bottom,
            CreateToolButton("OnFBClickCommand", 50, CreateToolImage("/Assets/fb.png"))));

        playButton = CreateToolImage("/Assets/play.png");
        playButton.Name = "playButton";
        nameScope.Register("playButton", playButton);
        toolBar.Children.Add(CreateToolBorder(Properties.Resources.PlayPause, PlacementMode.Bottom,
            CreateToolButton("OnPlayClickCommand", 50, playButton)));

        toolBar.Children.Add(CreateToolBorder(Properties.Resources.Stop, PlacementMode.Bottom,
            CreateToolButton("OnStopClickCommand", 48, CreateToolImage("/Assets/stop.png"))));

        toolBar.Children.Add(CreateToolBorder(Properties.Resources.FF, PlacementMode.Bottom,
            CreateToolButton("OnFFClickCommand", 50, CreateToolImage("/Assets/ff.png"))));

        fft = new Image { Name = "fft", Width = 180 };
        nameScope.Register("fft", fft);
        BindTheme(fft, "LightBackGround_B", "DarkBackGround_B");
        fft.Height = 40;
        fft.Source = LoadAsset("/Assets/icon_64x64.png");
        fft.HorizontalAlignment = HorizontalAlignment.Right;
        toolBar.Children.Add(CreateToolBorder(Properties.Resources.FFT, PlacementMode.Pointer, fft));

        var volumePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(30, 0, 30, 0)
        };
        volumePanel.Children.Add(new Image
        {
            Width = 20,
            Height = 20,
            Margin = new Thickness(0, 0, 10, 0),
            Source = LoadAsset("/Assets/sound_white.png")
        });
        volumeSlider = new Slider
        {
            Name = "volumeSlider",
            Width = 400,
            Minimum = 0,
            Maximum = 100,
            Value = 30
        };
        nameScope.Register("volumeSlider", volumeSlider);
        volumeSlider.Tapped += VolumeSlider_OnTapped;
        volumeSlider.ValueChanged += VolumeSlider_OnValueChanged;
        volumeSlider.VerticalAlignment = VerticalAlignment.Top;
        volumeSlider.HorizontalAlignment = HorizontalAlignment.Stretch;
        volumePanel.Children.Add(volumeSlider);
        toolBar.Children.Add(CreateToolBorder(Properties.Resources.Volume, PlacementMode.Pointer, volumePanel));

        playerPanel.Children.Add(toolBar);

        var progressPanel = new StackPanel { Orientation = Orientation.Vertical, Height = 80 };

        playSlider = new Slider
        {
            Name = "playSlider",
            Margin = new Thickness(30, 0, 30, 0),
            Minimum = 0,
            Maximum = 100,
            Value = 0
        };
        nameScope.Register("playSlider", playSlider);
        // Slider and its thumb handle the release themselves, so the handler asks for handled ones too.
        playSlider.AddHandler(PointerReleasedEvent, PlaySlider_OnPointerReleased, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        playSlider.Tapped += InputElement_OnTapped;
        playSlider.HorizontalAlignment = HorizontalAlignment.Stretch;
        playSlider.VerticalAlignment = VerticalAlignment.Top;
        progressPanel.Children.Add(playSlider);

        var timeGrid = new Grid();
        BindTheme(timeGrid, "Light", "Dark");
        timeGrid.ShowGridLines = false;
        timeGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        timeGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        timeGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var elapsedPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetRow(elapsedPanel, 0);
        elapsedTime = CreateTimeText("elapsedTime", HorizontalAlignment.Left);
        nameScope.Register("elapsedTime", elapsedTime);
        elapsedPanel.Children.Add(elapsedTime);
        timeGrid.Children.Add(elapsedPanel);

        StackPanel3 = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Name = "StackPanel3",
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(StackPanel3, 2);
        Grid.SetRow(StackPanel3, 0);
        nameScope.Register("StackPanel3", StackPanel3);
        leftTime = CreateTimeText("leftTime", HorizontalAlignment.Right);
        nameScope.Register("leftTime", leftTime);
        StackPanel3.Children.Add(leftTime);
        timeGrid.Children.Add(StackPanel3);

        progressPanel.Children.Add(timeGrid);
        playerPanel.Children.Add(progressPanel);

        outter.Children.Add(playerBorder);

        // Album list
        albumPanel = new ScrollViewer
        {
            Name = "albumPanel",
            Height = 1200,
            Margin = new Thickness(0, 10, 0, 0),
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        nameScope.Register("albumPanel", albumPanel);
        BindTheme(albumPanel, "Light", "Dark");

        DragMe = new Border { Name = "DragMe" };
        nameScope.Register("DragMe", DragMe);
        DragDrop.SetAllowDrop(DragMe, true);

        albums = new TreeView { Margin = new Thickness(0, 0, 0, 0) };
        albums.Bind(ItemsControl.ItemsSourceProperty, new Binding("allItems") { Mode = BindingMode.OneWay });
        albums.Name = "albums";
        nameScope.Register("albums", albums);
        albums.SelectionChanged += Albums_OnSelectionChanged2;
        BindTheme(albums, "Light", "Dark");

        DragMe.Child = albums;
        albumPanel.Content = DragMe;
        outter.Children.Add(albumPanel);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static void BindTheme(StyledElement element, string lightClass, string darkClass)
    {
        // Exactly one of the two classes is active: the light one while Classes is true, the dark
        // one while it is false.
        element.BindClass(lightClass, new Binding("Classes"), null);
        element.BindClass(darkClass, new Binding("!Classes"), null);
    }

    private static Avalonia.Media.Imaging.Bitmap LoadAsset(string path)
    {
        // The path is appended as is, so it must start with a slash, as in "/Assets/play.png".
        return new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(new Uri("avares://JalnoVan.Linux" + path)));
    }

    private static Image CreateIcon(string path)
    {
        return new Image { Source = LoadAsset(path) };
    }

    private static Image CreateThemedIcon(string path)
    {
        var image = CreateIcon(path);
        BindTheme(image, "Light_MN", "DARK_MN");
        return image;
    }

    private static Image CreateToolImage(string path)
    {
        // With Stretch set to None, the bitmap is drawn at its own pixel size instead of filling
        // the button.
        return new Image { Stretch = Avalonia.Media.Stretch.None, Source = LoadAsset(path) };
    }

    /// <summary>
    /// The command is a binding path on the DataContext, while the parameter is a fixed value, such
    /// as "utf8" for the list load and save items.
    /// </summary>
    private static MenuItem CreateMenuItem(string header, string command = null, object parameter = null, Image icon = null)
    {
        var item = new MenuItem { Header = header };
        if (command != null)
        {
            item.Bind(MenuItem.CommandProperty, new Binding(command));
        }
        if (parameter != null)
        {
            item.CommandParameter = parameter;
        }
        BindTheme(item, "Light_MN", "DARK_MN");
        item.Bind(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, new Binding("albumFontSize"));
        if (icon != null)
        {
            item.Icon = icon;
        }
        return item;
    }

    private static Border CreateToolBorder(string tip, PlacementMode placement, Control child)
    {
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 0),
            Padding = new Thickness(0, 0, 0, 0)
        };
        // The background follows the ThemeAccentBrush resource dynamically, so it changes when the
        // resource changes.
        border.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ThemeAccentBrush"));
        ToolTip.SetPlacement(border, placement);
        ToolTip.SetTip(border, new StackPanel
        {
            Children = { new TextBlock { Classes = { "h2" }, Text = tip } }
        });
        border.Child = child;
        return border;
    }

    private static Button CreateToolButton(string command, double width, Image image)
    {
        var button = new Button { Width = width };
        BindTheme(button, "LightBackGround_B", "DarkBackGround_B");
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.Bind(Button.CommandProperty, new Binding(command));
        button.Content = image;
        return button;
    }

    private static TextBlock CreateTimeText(string name, HorizontalAlignment alignment)
    {
        var text = new TextBlock { Margin = new Thickness(30, 0, 30, 0) };
        BindTheme(text, "LightForeGround_T", "DarkForeGround_T");
        // Being TwoWay, any change to this label's font size is written back to trackFontSize.
        text.Bind(TextBlock.FontSizeProperty, new Binding("trackFontSize") { Mode = BindingMode.TwoWay });
        text.HorizontalAlignment = alignment;
        text.VerticalAlignment = VerticalAlignment.Top;
        text.Name = name;
        text.Text = "00:00:00";
        return text;
    }

    /// <summary>
    /// Dropped files, and the audio files directly inside dropped folders, are appended as albums.
    /// </summary>
    private void DragMe_Drop(object sender, DragEventArgs e)
    {
        var files = new List<string>();
        // A drop with no file names yields an empty list rather than an exception.
        foreach (var path in e.Data.GetFileNames() ?? new string[0])
        {
            // Subfolders are not entered, and the folder's files are sorted by full path so they
            // keep file-name order.
            if (Directory.Exists(path)) files.AddRange(Directory.GetFiles(path).OrderBy(f => f));
            else files.Add(path);
        }
        (DataContext as MainWindowViewModel).AddAudioFiles(files, true);
    }

    /// <summary>
    /// Fits the album list to the window's height below the menu and player, so it scrolls inside
    /// the window.
    /// </summary>
    private void AvaloniaObject_OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == HeightProperty && !double.IsNaN(Height) && albumPanel != null)
        {
            // 170 pixels are left for the menu and the player, so a window 800 high gives the list
            // 630, and a short window gives 0 rather than a negative height.
            albumPanel.Height = Math.Max(Height - 170, 0);
        }
    }

    /// <summary>
    /// The selection may be an album or a track, and the view model gets whichever it is.
    /// </summary>
    private void Albums_OnSelectionChanged2(object sender, SelectionChangedEventArgs e)
    {
        (DataContext as MainWindowViewModel).selectedItem = albums.SelectedItem;
    }

    private void PlaySlider_OnPointerReleased(object sender, PointerReleasedEventArgs e)
    {
        // X is measured from the slider's left edge, so 150 on a slider 600 wide seeks to 25
        // percent.
        SeekToPointer(e.GetPosition(playSlider).X);
    }

    private void InputElement_OnTapped(object sender, TappedEventArgs e)
    {
        SeekToPointer(e.GetPosition(playSlider).X);
    }

    /// <summary>
    /// Seeks to the point under the pointer rather than to the slider's Value, which the playing
    /// timer keeps moving.
    /// </summary>
    private void SeekToPointer(double x)
    {
        (DataContext as MainWindowViewModel).SeekTo(Math.Clamp(100 * x / playSlider.Bounds.Width, 0, 100));
    }

    private void VolumeSlider_OnValueChanged(object sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // The slider's 0 to 100 range maps onto 0 to 1, so the starting value 30 sets a volume of
        // 0.3.
        Bass.BASS_SetVolume((float)(volumeSlider.Value / 100));
    }

    private void VolumeSlider_OnTapped(object sender, TappedEventArgs e)
    {
        // A tap makes the same volume call again from the slider's current value.
        Bass.BASS_SetVolume((float)(volumeSlider.Value / 100));
    }
}
