/*
 * Lets the user edit an album's metadata in an Avalonia window. The constructor keeps the album
 * and a helper, sets the window size and binds a view model built from this window and the album.
 * Selecting a node in the "albums" tree is turned into a track index, which loads that track's
 * fields into the view model; selecting the album node also flips the view model's text expand
 * flag. getImageFile opens a single-file image picker through the main window and returns the
 * chosen local path, or null.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using JalnoVan.Linux.ViewModels;
using JalnoVan.Linux.Models;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Layout;

namespace JalnoVan.Linux.Views;

public partial class EditAlbumMetaInfoWindow : Window
{
    AlbumItem _item;
    /// <summary>
    /// Index of the track whose fields are shown; it is -1 until the first selection and is never
    /// -1 afterwards.
    /// </summary>
    int _selectedTrackIndex;
    Helper _helper;
    public EditAlbumMetaInfoWindow(AlbumItem item, Helper helper)
    {
        InitializeComponent();
        _item = item;
        _helper = helper;
        _selectedTrackIndex = -1;
        this.Height = 650;
        this.Width = 1500;
        this.DataContext = new EditAlbumMetaInfoViewModel(this, _item);
    }

    /// <summary>
    /// Loads no XAML and sets no DataContext, so the window has no view model and the album and
    /// helper stay null.
    /// </summary>
    public EditAlbumMetaInfoWindow()
    {
        _item = null;
        _helper = null;
        _selectedTrackIndex = -1;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void Albums_OnSelectionChanged2(object sender, SelectionChangedEventArgs e)
    {
        var viewModel = (this.DataContext as EditAlbumMetaInfoViewModel);
        var treeView = (this as Window).Get<TreeView>("albums");

        int trackIndex = getSelectedAlbumTrackIndex(sender, e);
        // The album node yields -1, which is mapped to 0 so that the first track's fields are
        // shown; the album node still toggles isExpanded below.
        _selectedTrackIndex = trackIndex == -1 ? 0 : trackIndex;
        viewModel.SetAlbumTrackInfo(_item, _selectedTrackIndex);

        viewModel.selectedIndex = _selectedTrackIndex;

        if (trackIndex == -1)
        {
            // isExpanded holds text rather than a bool, so any value other than "True" becomes
            // "True".
            if (viewModel.isExpanded == "True")
                viewModel.isExpanded = "False";
            else
                viewModel.isExpanded = "True";
        }
    }

    /// <summary>
    /// Returns -1 for the album node, the track's position from the view model's FindIndexOf for a
    /// track, and 0 when nothing is selected. When SelectedItems is not empty, its first entry
    /// overrides the result taken from SelectedItem.
    /// </summary>
    private int getSelectedAlbumTrackIndex(object sender, SelectionChangedEventArgs e)
    {
        var treeView2 = (((RoutedEventArgs)(e))).Source as TreeView;
        var viewModel = (this.DataContext as EditAlbumMetaInfoViewModel);
        object selectedItem = treeView2.SelectedItem;
        int trackIndex = 0;

        if (selectedItem != null)
        {
            if (selectedItem is AlbumItem)
            {
                trackIndex = -1;
            }
            else
            {
                var track2 = selectedItem as Track;
                trackIndex = viewModel.FindIndexOf(track2);
                var trackTitle = track2.Title;
            }
        }

        var selectedItemsCount = treeView2.SelectedItems;
        if (selectedItemsCount != null && selectedItemsCount.Count > 0)
        {
            if (selectedItemsCount[0] is AlbumItem)
            {
                trackIndex = -1;
            }
            else
            {
                var track2 = selectedItemsCount[0] as Track;
                trackIndex = viewModel.FindIndexOf(track2);
                var trackTitle = track2.Title;
            }
        }
        return trackIndex;
    }

    public async Task<string> getImageFile()
    {
        FilePickerOpenOptions openOptions = new FilePickerOpenOptions
        {
            Title = Properties.Resources.ChooseAFile,
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new FilePickerFileType("Choose an audio file to add")
                {
                    // Only JPEG and PNG files are offered.
                    Patterns = new[] { "*.jpg", "*.jpeg", "*.png" }
                }
            }
        };

        var files = await MainWindow.current.StorageProvider.OpenFilePickerAsync(openOptions);

        // Closing the picker without a choice gives an empty list, so null is returned.
        if (files.Count == 0)
        {
            return null;
        }
        // AllowMultiple is false, so at most one path is collected, and the first one is returned.
        var selFiles = files.Select(file => file.Path.LocalPath).ToList();

        if (files != null && files.Count > 0)
        {
            return selFiles[0];
        }
        return null;
    }
}
