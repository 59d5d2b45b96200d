/*
 * Backs the preference dialog. The constructor fills the fields from the main window view model's
 * Preference, creating one with defaults when it is missing. OnSaveClickCommand validates the font
 * sizes, copies the fields back, writes the Preference as JSON and refreshes the main window.
 * Audio devices come from the Bass device names, and the default album list comes from a picker
 * limited to *.mf files.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.Views;
using ReactiveUI;
using System.Collections.ObjectModel;

namespace JalnoVan.Linux.ViewModels;

public class PreferenceViewModel : ViewModelBase
{
    private bool _dop;
    private string _albumFontSize;
    private string _trackFontSize;
    private string _defaultAlbumList;
    private List<AudioDevice> _audioDevices;
    private bool _classes;
    /// <summary>
    /// This is the owner of the message boxes and the window that OnOKClickCommand closes; nothing
    /// in this class assigns it.
    /// </summary>
    public static PreferenceDialog current;
    private ObservableCollection<Bookmark> _Bookmarks;
    private bool _isArtworkShown = true;
    private bool _IsBookmarkTabShown = true;

    public bool dop
    {
        get => _dop;
        set => this.RaiseAndSetIfChanged(ref _dop, value);
    }

    public string albumFontSize
    {
        get => _albumFontSize;
        set => this.RaiseAndSetIfChanged(ref _albumFontSize, value);
    }

    public string trackFontSize
    {
        get => _trackFontSize;
        set => this.RaiseAndSetIfChanged(ref _trackFontSize, value);
    }

    public string defaultAlbumList
    {
        get => _defaultAlbumList;
        set => this.RaiseAndSetIfChanged(ref _defaultAlbumList, value);
    }

    public List<AudioDevice> audioDevices
    {
        get => _audioDevices;
        set => this.RaiseAndSetIfChanged(ref _audioDevices, value);
    }

    public bool classes
    {
        get => _classes;
        set => this.RaiseAndSetIfChanged(ref _classes, value);
    }

    public ObservableCollection<Bookmark> Bookmarks
    {
        get => _Bookmarks;
        set => this.RaiseAndSetIfChanged(ref _Bookmarks, value);
    }

    public bool isArtworkShown
    {
        get => _isArtworkShown;
        set => this.RaiseAndSetIfChanged(ref _isArtworkShown, value);
    }

    public bool IsBookmarkTabShown
    {
        get => _IsBookmarkTabShown;
        set => this.RaiseAndSetIfChanged(ref _IsBookmarkTabShown, value);
    }


    /// <summary>
    /// Defaults are set first and then replaced from the shared Preference. When there is none, a
    /// new Preference with defaults is stored on the main view model, so later saves update that
    /// same object. IsBookmarkTabShown is not read from it and stays false.
    /// </summary>
    public PreferenceViewModel()
    {
        dop = false;
        albumFontSize = "25";
        trackFontSize = "20";
        defaultAlbumList = "";
        IsBookmarkTabShown = false;
        var pref = (MainWindow.current.DataContext as MainWindowViewModel).pref;

        if (pref == null)
        {
            (MainWindow.current.DataContext as MainWindowViewModel).pref = new Preference();
            pref = (MainWindow.current.DataContext as MainWindowViewModel).pref;
            pref.albumFontSize = "25";
            pref.trackFontSize = "20";
            pref.isArtworkShown = true;
            pref.classes = true;
            pref.dop = false;
            pref.defaultAlbumList = "";
        }

        albumFontSize = pref.albumFontSize;
        trackFontSize = pref.trackFontSize;
        dop = pref.dop;
        classes = pref.classes;
        isArtworkShown = pref.isArtworkShown;
        defaultAlbumList = pref.defaultAlbumList;
    }

    public async void OnSaveClickCommand()
    {
        var pref = (MainWindow.current.DataContext as MainWindowViewModel).pref;
        if (pref == null)
        {
            (MainWindow.current.DataContext as MainWindowViewModel).pref = new Preference();
            pref = (MainWindow.current.DataContext as MainWindowViewModel).pref;
        }

        // Null or empty sizes are refused first, which also keeps char.IsDigit(s, 0) from throwing
        // on an empty string.
        if (albumFontSize == null || trackFontSize == null || albumFontSize.Length == 0 || trackFontSize.Length == 0)
        {
            await MessageBox.Show(current, JalnoVan.Linux.Properties.Resources.InvalidFont, JalnoVan.Linux.Properties.Resources.Info,
                MessageBox.MessageBoxButtons.Ok, 500, 500);
            return;
        }

        // Both sizes must start with a digit and be whole numbers, so input like "2a" is refused.
        // The album size has only a maximum of 50 and the track size only a minimum of 5.
        if (!char.IsDigit(albumFontSize, 0) || !char.IsDigit(trackFontSize, 0) || !int.TryParse(albumFontSize, out int albumSize) ||
            !int.TryParse(trackFontSize, out int trackSize) || albumSize > 50 || trackSize < 5)
        {
            // Example: an album size of "60" parses but is over 50, and a track size of "-3" fails
            // the digit test, so both end here.
            await MessageBox.Show(current, JalnoVan.Linux.Properties.Resources.InvalidFont, JalnoVan.Linux.Properties.Resources.Info,
                MessageBox.MessageBoxButtons.Ok, 500, 500);
            return;
        }


        // The path is kept only if the file exists when saving, so a path to a missing file is
        // stored as empty.
        if (File.Exists(defaultAlbumList))
        {
            pref.defaultAlbumList = defaultAlbumList;
        }
        else
        {
            pref.defaultAlbumList = "";
        }

        pref.dop = dop;
        pref.classes = classes;
        pref.isArtworkShown = isArtworkShown;
        pref.albumFontSize = albumFontSize;
        pref.trackFontSize = trackFontSize;

        // The preference is written as indented JSON to .jalnovan.json in the home folder, and
        // the main window's font sizes are updated before the saved message is shown.
        string confile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".jalnovan.json");
        
        var serializeOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            MaxDepth = 300
        };
        string jsonString = JsonSerializer.Serialize(pref, serializeOptions);
        File.WriteAllText(confile, jsonString);
        // The font sizes are pushed to the main view model directly; the other settings reach the
        // window through RefreshMainWindow.
        MainWindowViewModel main = (MainWindow.current.DataContext as MainWindowViewModel);
        main.albumFontSize = albumFontSize;
        main.trackFontSize = trackFontSize;
        
        await MessageBox.Show(current,  JalnoVan.Linux.Properties.Resources.Prefsaved, JalnoVan.Linux.Properties.Resources.Result,
            MessageBox.MessageBoxButtons.Ok, 500, 500);
        // This runs only after the awaited message box task completes.
        main.RefreshMainWindow(pref);
    }

    /// <summary>
    /// Closes the dialog without saving.
    /// </summary>
    public async void OnOKClickCommand()
    {
        current.Close();
    }

    /// <summary>
    /// Builds one AudioDevice per Bass device name, in the same order, and assigns a new list so
    /// the change is raised.
    /// </summary>
    public void GetAudioDevices()
    {
        List<string> devicenames = Bass.GetDeviceNames();
        var temp  = new List<AudioDevice>();
        for (int i = 0; i < devicenames.Count; ++i)
        {
            temp.Add(new AudioDevice(devicenames[i]));
        }

        audioDevices = temp;
    }

    bool _style;

    /// <summary>
    /// The getter returns the main window's Classes flag, not _style.
    /// </summary>
    public bool style
    {
        get => (MainWindow.current.DataContext as MainWindowViewModel).Classes;
        set => this.RaiseAndSetIfChanged(ref _style, value);
    }

    /// <summary>
    /// Lets the user pick one *.mf file. If no file comes back, defaultAlbumList is left unchanged;
    /// otherwise it takes the local path of the first file. The choice reaches the Preference only
    /// on save.
    /// </summary>
    public async void GetDefaultAlbumFile()
    {
        var options = new FilePickerOpenOptions
        {
            Title = JalnoVan.Linux.Properties.Resources.ChooseAFile,
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("*.mf") { Patterns = new[] { "*.mf" } }
            }
        };

        var files = await MainWindow.current.StorageProvider.OpenFilePickerAsync(options);
        if (files.Count == 0) return;
        var filesnames = files.Select(file => file.Path.LocalPath).ToList();
        defaultAlbumList = filesnames[0];

    }

    /// <summary>
    /// Resets only the dialog's fields, and the Preference and file change only on save;
    /// isArtworkShown and IsBookmarkTabShown keep their values.
    /// </summary>
    public void SetDefaultPreferene()
    {
        dop = false;
        albumFontSize = "25";
        trackFontSize = "20";
        defaultAlbumList = "";
        classes = true;
    }

    public void OnAddClickCommand()
    {
        
    }
}
