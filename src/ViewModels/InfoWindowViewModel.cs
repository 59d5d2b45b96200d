/*
 * Supplies the album info window with bindable text and a cover bitmap for one AlbumItem.
 * SetItemValues fills the four text properties from the item it is given, putting placeholder text
 * in place of missing values. LoadCover reads the item field instead, so that field must be set
 * before LoadCover is called.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.Views;
using ReactiveUI;
using System;
using System.IO;
using System.Text.Json;

namespace JalnoVan.Linux.ViewModels
{
    public class InfoWindowViewModel : ViewModelBase
    {
        public AlbumItem item;
        public Helper helper;

        private Bitmap _cover;
        public Bitmap Cover
        {
            get
            {
                return _cover;
            }
            private set
            {
                this.RaiseAndSetIfChanged(ref _cover, value);
            }
        }

        private string _albumTitle;
        public string albumTitle
        {
            get
            {
                return _albumTitle;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _albumTitle, value);
            }
        }

        private string _performer;
        public string performer
        {
            get
            {
                return _performer;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _performer, value);
            }
        }
        private string _artist;
        public string artist
        {
            get
            {
                return _artist;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _artist, value);
            }
        }
        private string _rate;
        public string rate
        {
            get
            {
                return _rate;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _rate, value);
            }
        }
        bool _style = false;
        /// <summary>
        /// Reads the main window's Classes flag; the stored _style is not what the getter returns.
        /// </summary>
        public bool style
        {
            get
            {
                return ((MainWindow.current.DataContext) as MainWindowViewModel).Classes;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _style, value);
            }
        }

        /// <summary>
        /// Decodes the item's embedded image bytes into the cover, or shows the bundled app icon
        /// when there are none.
        /// </summary>
        public void LoadCover()
        {
            if (item.ImageBytes == null)
            {
                Cover = new Bitmap(AssetLoader.Open(new Uri("avares://JalnoVan.Linux/Assets/Icon-167.png")));
                return;
            }
            using (MemoryStream ms = new MemoryStream(item.ImageBytes))
            {
                Cover = new Bitmap(ms);
            }
        }

        public InfoWindowViewModel()
        {

        }
        /// <summary>
        /// Null and empty strings both get the placeholder; the parameter shadows the item field,
        /// which stays unchanged.
        /// </summary>
        public void SetItemValues(AlbumItem item)
        {
            performer = item.Performer == null || item.Performer == "" ? "No Performer Info" : item.Performer;
            artist = item.Artist == null || item.Artist == "" ? "No Artist Info" : item.Artist;
            // A rate of 0 counts as missing and shows the placeholder; any other value shows as
            // its ToString text.
            rate = item.Rate == 0 ? "No Rate Info":item.Rate.ToString();
            albumTitle = item.AlbumTitle == null || item.AlbumTitle == "" ? "No Album Title Info" : item.AlbumTitle;

        }
    }
}
