/*
 * Edits the tags of a list of audio items loaded from files the user picks. OnLoadClickCommand
 * grows allItems and allFiles together, and SetAlbumTrackInfo shows one item at a time in the
 * bound fields. Each field setter first calls OnPropertyChanged, which flags the item selected in
 * the window's albums ListBox as modified unless isItemChangeModified shows a load is in progress.
 * OnSaveClickCommand then saves the audio file of each item with TagLib. The selected item's
 * values come from the fields, and the other modified items' values come from the items
 * themselves. The window is held in a static field and must be set before any field setter runs.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Linq;
using ReactiveUI;
using System.ComponentModel;
using System.IO;
using JalnoVan.Linux.Models;
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using JalnoVan.Linux.Views;

namespace JalnoVan.Linux.ViewModels
{
    public class EditAlbumMetaInfoViewModel2: ViewModelBase
    {
      /// <summary>
      /// Turns picked file paths into album items for OnLoadClickCommand.
      /// </summary>
      private Helper helper;
      /// <summary>
      /// Static, so all instances share the window last passed to a constructor; OnPropertyChanged
      /// and OnSaveClickCommand look up its albums ListBox.
      /// </summary>
      static Views.EditAlbumMetaInfoWindow2? current;

      private bool _Classes;

      /// <summary>
      /// Copied once from the main window's view model by each constructor.
      /// </summary>
      public bool Classes
      { 
        get => _Classes;
        set => this.RaiseAndSetIfChanged(ref _Classes, value);
            
      }

      private bool _Classes2;

      public bool Classes2
      { 
        get => _Classes2;
        set => this.RaiseAndSetIfChanged(ref _Classes2, value);
            
      }
      
      private ObservableCollection<Models.AlbumItem> _allItems;

      public ObservableCollection<Models.AlbumItem> allItems
      {
        get => _allItems;
        set => this.RaiseAndSetIfChanged(ref _allItems, value);
      }

      /// <summary>
      /// Paths of the loaded audio files, appended in step with allItems.
      /// </summary>
      private ObservableCollection<string> _allFiles;

      public ObservableCollection<string> allFiles
      {
        get => _allFiles;
        set => this.RaiseAndSetIfChanged(ref _allFiles, value);
      }

      private string _isExpanded = "True";
      private string _result;
      private string _albumTitle;
      private string _trackTitle;
      private string _performer;
      private string _artist;
      private string _trackNo = "0";
      private Bitmap _cover;
      private bool _style;
      private string _coverMimeType="JPG";
      /// <summary>
      /// Starts at -1 and is reset by OnClearClickCommand; saving reads the ListBox selection
      /// rather than this field.
      /// </summary>
      public int selectedIndex=-1;
      public string result
      {
        get => _result;
        set => this.RaiseAndSetIfChanged(ref _result, value);
      }

      public string isExpanded
      {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
      }

      public string albumTitle
      {
        get => _albumTitle;
        set
        {
          // OnPropertyChanged runs before the value is compared, so setting the same value still
          // marks the selected item modified.
          OnPropertyChanged("albumTitle");
          this.RaiseAndSetIfChanged(ref _albumTitle, value);
        }
      }

      public string trackTitle
      {
        get => _trackTitle;
        set
        {
          OnPropertyChanged("trackTitle");
          this.RaiseAndSetIfChanged(ref _trackTitle, value);
        }
      }

      public string trackNo
      {
        get => _trackNo;
        set
        {
          OnPropertyChanged("trackNo");
          this.RaiseAndSetIfChanged(ref _trackNo, value);
        }
      }

      public string performer
      {
        get => _performer;
        set
        {
          OnPropertyChanged("performer");
          this.RaiseAndSetIfChanged(ref _performer, value);
        }
      }

      public string artist
      {
        get => _artist;
        set
        {
          OnPropertyChanged("artist");
          this.RaiseAndSetIfChanged(ref _artist, value);
        }
      }

      public Bitmap Cover
      {
        get => _cover;
        set
        {
          OnPropertyChanged("Cover");
          this.RaiseAndSetIfChanged(ref _cover, value);
        }
      }

      private string _SelectedItem = "";
        public string SelectedItem
        {
            get => _SelectedItem;
            private set => this.RaiseAndSetIfChanged(ref _SelectedItem, value);
        }


 
      /// <summary>
      /// The getter reads Classes from the main window's view model, which must be a
      /// MainWindowViewModel.
      /// </summary>
      public bool style
      {
            get => (Views.MainWindow.current.DataContext as MainWindowViewModel).Classes;
            set => this.RaiseAndSetIfChanged(ref _style, value);
      }

      /// <summary>
      /// Starts with no items; the user adds them through OnLoadClickCommand.
      /// </summary>
      public EditAlbumMetaInfoViewModel2(Views.EditAlbumMetaInfoWindow2 w)
      {
        this.allItems = new ObservableCollection<Models.AlbumItem>();
        this.allFiles = new ObservableCollection<string>();
        helper = new Helper();
        current = w;
        // A DataContext of another type throws at this cast; only null is handled below.
        MainWindowViewModel? mainViewModel=(MainWindowViewModel?)Views.MainWindow.current.DataContext;
        if(mainViewModel != null)
        {
            Classes=mainViewModel.Classes;
            Classes2=mainViewModel.Classes2;
        Console.WriteLine("2 classes=" + Classes.ToString()+"classes2="+Classes2.ToString());
        }
        else
        {
        Console.WriteLine("2 mainViewModel is null");
        }
      }

      public EditAlbumMetaInfoViewModel2(Views.EditAlbumMetaInfoWindow2 w,
      Models.AlbumItem item)
      {
        // The window is stored before SetAlbumTrackInfo because the setters it calls run
        // OnPropertyChanged, which searches the window's ListBox.
        current = w;
        this.allItems = new ObservableCollection<Models.AlbumItem>();
        this.allItems.Add(item);
        // The file list starts with the item's audio path, so allFiles and allItems line up index
        // by index.
        this.allFiles = new ObservableCollection<string> { item.CueObj.AudioFileFullName };
        isExpanded = "True";
        helper = new Helper();
          SetAlbumTrackInfo(0);
        MainWindowViewModel? mainViewModel=(MainWindowViewModel?)Views.MainWindow.current.DataContext;
        if(mainViewModel != null)
        {
            Classes=mainViewModel.Classes;
            Classes2=mainViewModel.Classes2;
        Console.WriteLine("classes=" + Classes.ToString());
        }
        else
        {
        Console.WriteLine("mainViewModel is null");
        }
      }
      
     /// <summary>
     /// Marks whichever row is selected in the albums ListBox, whatever property changed. This
     /// assumes the ListBox index equals the position in allItems. A negative index, as when
     /// nothing is selected, does nothing.
     /// </summary>
     public void OnPropertyChanged(string PropertyName)
    {

        ListBox albumList = (ListBox)current.FindControl<ListBox>("albums");

        int currentSelectedIndex;

        // Get the index of the selected item
        currentSelectedIndex = albumList.SelectedIndex;
        if (currentSelectedIndex >= 0)
        {
          // Get the selected AlbumItem
          var modifiesItem= allItems[currentSelectedIndex];
          if(!modifiesItem.isItemChangeModified)
          {
            // isModified makes OnSaveClickCommand write this item; editMark loads circle.png from
            // the Assets folder beside the application's base directory.
            modifiesItem.isModified = true;
            string currentPath=System.AppDomain.CurrentDomain.BaseDirectory;
            modifiesItem.editMark=new Bitmap(Path.Combine(currentPath,"Assets/circle.png"));
          } 
        }
    }


      /// <summary>
      /// Fills the fields from the item at index. Performer, artist and album come from the item,
      /// title and number from its first track, and the cover from ImageBytes.
      /// </summary>
      public void SetAlbumTrackInfo(int index)
      {
        var item=this.allItems[index];
      
         // Set while loading so the setter calls below do not flag the item as edited; it is
         // cleared at the end.
         item.isItemChangeModified=true;

         performer = item.Performer == null ||  item.Performer == "" ? "" : item.Performer;
         artist =  item.Artist == null ||  item.Artist == "" ? "" : item.Artist;

            trackTitle = item.CueObj.Tracks[0].Title == null || item.CueObj.Tracks[0].Title == "" ? "" : item.CueObj.Tracks[ 0].Title;

         albumTitle = item.AlbumTitle == null ||  item.AlbumTitle == "" ? "" : item.AlbumTitle;
         trackNo = item.CueObj.Tracks[0].TrackNumber.ToString();
         using (MemoryStream ms = new MemoryStream(item.ImageBytes ?? new byte[0])) 
         {
              // Image data that is missing or cannot be decoded leaves the cover empty instead of
              // throwing.
              try
              {
                   Cover = new Bitmap(ms);
              }
              catch
            {
               Cover = null;
            }
         }
         item.isItemChangeModified=false;
      }
      
      /// <summary>
      /// Always reads allItems[0], and uses the bundled icon when its ImageBytes is null.
      /// </summary>
      public void LoadCover()
      {
         if(this.allItems[0].ImageBytes == null)
         {
            Cover = new Bitmap(AssetLoader.Open(new Uri("avares://JalnoVan.Linux/Assets/Icon-167.png")));
            return;
         }
         using (MemoryStream ms = new MemoryStream(this.allItems[0].ImageBytes)) 
         {
          Cover = new Bitmap(ms);
         }
      }

      /// <summary>
      /// Setting Cover from the picked file passes through OnPropertyChanged, so the selected item
      /// becomes modified.
      /// </summary>
      public async void CoverCommand()
      {
        var file=await current.getImageFile();
        if(file != null)
        {

          // Extension after the last dot, upper-cased: cover.jpeg gives JPEG, which maps to JPG.
          // Extensions other than JPG, JPEG and PNG keep the last value.
          string result=file.Split(Path.DirectorySeparatorChar).Last().Split('.').Last().ToUpper();

          if(result=="JPG" || result=="JPEG")
          {
              _coverMimeType="JPG";
          }
          else if(result=="PNG")
          {
              _coverMimeType="PNG";
          }
          try
          {
            Cover=new Bitmap(file);
          }
          catch (Exception ex)
          {
            this.result = Properties.Resources.OperationError + ex.Message;
          }
        }
        Console.WriteLine();
      }

      /// <summary>
      /// Returns the position of the first track of allItems[0] whose title equals t.Title, or -1
      /// if none does.
      /// </summary>
      public int FindIndexOf(Models.Track t)
      {
        for(int i=0;i< _allItems[0].CueObj.Tracks.Length;i++)
        {
         if(_allItems[0].CueObj.Tracks[i].Title == t.Title)
         {  
            return i;
         }
        }
        return -1;
      }    
      /// <summary>
      /// Opens and saves the file of each item in allItems order. Only modified items get new tag
      /// values, and the selected modified item takes them from the edit fields.
      /// </summary>
      public void OnSaveClickCommand()
      {
         ListBox albumList = (ListBox)current.FindControl<ListBox>("albums");

int currentSelectedIndex;
bool resultOK=true;

        // Get the index of the selected item
        currentSelectedIndex = albumList.SelectedIndex;
        for(int i=0;i<allItems.Count;i++)
        {
         var _top=_allItems[i].CueObj;
         TagLib.File f = TagLib.File.Create(_top.AudioFileFullName);
         // Upper-cased extension that chooses the tag type requested from TagLib; track.wv gives
         // WV, which shares the APE branch.
         string result=_top.AudioFileFullName.Split(Path.DirectorySeparatorChar).Last().Split('.').Last().ToUpper();

        if(result=="APE" || result=="WV")
        {
         TagLib.Ape.Tag apeTag=(TagLib.Ape.Tag)f.GetTag( TagLib.TagTypes.Ape);
         TagLib.Ogg.XiphComment xiphComment=(TagLib.Ogg.XiphComment)f.GetTag( TagLib.TagTypes.Xiph);
        }
        else if(result=="FLAC" || result=="OGG")
        {
         TagLib.Flac.Metadata flacMetadata=(TagLib.Flac.Metadata)f.GetTag( TagLib.TagTypes.FlacMetadata);
         TagLib.Ogg.XiphComment xiphComment=(TagLib.Ogg.XiphComment)f.GetTag( TagLib.TagTypes.Xiph);
        }
        else if(result=="M4A" || result=="MP4")
        {
         TagLib.Mpeg4.AppleTag appleTag=(TagLib.Mpeg4.AppleTag)f.GetTag( TagLib.TagTypes.Apple);
        }
        else if (result=="ASF" || result=="WMA")
        {
         TagLib.Asf.Tag asfTag=(TagLib.Asf.Tag)f.GetTag( TagLib.TagTypes.Asf);
        }
        else
        {
         TagLib.Id3v2.Tag id3v2Tag=(TagLib.Id3v2.Tag)f.GetTag( TagLib.TagTypes.Id3v2);
        }

        // The selected row's values come from the bound fields, which hold edits not yet copied
        // onto the item.
        if(currentSelectedIndex == i && allItems[i].isModified)
        {
         f.Tag.Album = albumTitle;
         f.Tag.AlbumArtists = new string[] { artist };
         f.Tag.Performers = new string[] { performer};
         f.Tag.Title = trackTitle;
         // An empty or non-numeric track number is saved as 0.
         f.Tag.Track=uint.TryParse(trackNo, out uint trackNoValue) ? trackNoValue : 0;
        TagLib.Picture pic = new TagLib.Picture();
        pic.Type = TagLib.PictureType.FrontCover;
        pic.Description = "Cover";
        // Cover.Save below always encodes PNG, whatever format was chosen.
        pic.MimeType = "image/png";
        try
        { 
          using (var stream = new MemoryStream())
          {
            Cover.Save(stream);
            pic.Data = stream.ToArray();
          }
          // The file keeps its pictures when the cover is empty or cannot be encoded.
          f.Tag.Pictures = new TagLib.IPicture[] { pic };
        }
        catch (Exception ex)
        {
          resultOK=false;
          MessageBox.Show(current, "Error Saving artwork data: " + ex.Message, "Result", MessageBox.MessageBoxButtons.Ok, 500, 500);
        }
         }
         else if(allItems[i].isModified)
        {
         // Other modified items write the values stored on the item, with title and number taken
         // from its first track.
         f.Tag.Album = allItems[i].AlbumTitle;
         f.Tag.AlbumArtists = new string[] { allItems[i].Artist };
         f.Tag.Performers = new string[] { allItems[i].Performer};
         f.Tag.Title = allItems[i].CueObj.Tracks[0].Title;
         f.Tag.Track=(uint)allItems[i].CueObj.Tracks[0].TrackNumber;
         TagLib.Picture pic = new TagLib.Picture();
         pic.Type = TagLib.PictureType.FrontCover;
         pic.Description = "Cover";
         // ImageBytes was stored by the window as PNG.
         pic.MimeType = "image/png";
            try
            {
                  pic.Data = allItems[i].ImageBytes;
            }
        catch (Exception ex)
        {
              resultOK=false;
  MessageBox.Show(current, "Get album ImageBytes Error:"+ex.Message, "Result", MessageBox.MessageBoxButtons.Ok, 500, 500);
        
        }
        
            f.Tag.Pictures = new TagLib.IPicture[] { pic };
        }

        // A successful save clears that item's modified flag and edit mark, so a later save does
        // not rewrite its values. After the loop, result holds the outcome of the last file.
        try
        {
                f.Save();
                this.result =  Properties.Resources.OperationOK;
                allItems[i].isModified=false;
                allItems[i].editMark = null;
        }
        catch (Exception ex)
        {
                this.result = Properties.Resources.OperationError + ex.Message;
                resultOK=false;
                MessageBox.Show(current, this.result, "Result",MessageBox.MessageBoxButtons.Ok, 500,500);
        }
        }
        // The success message shows only when every file and picture step succeeded.
        if(resultOK)
        {
              MessageBox.Show(current, Properties.Resources.Metainfosaved, Properties.Resources.Result, MessageBox.MessageBoxButtons.Ok, 500,500);
        }
      }

      /// <summary>
      /// Lets the user pick several audio files and appends one item for each file the helper turns
      /// into a non-null item; cancelling returns with nothing added.
      /// </summary>
      public async void OnLoadClickCommand()
      {
         result="";
         {
          // Start async operation to open the dialog.
          var dialog = new FilePickerOpenOptions
          {
            Title = Properties.Resources.ChooseAFile,
            AllowMultiple = true,
            FileTypeFilter=new List<FilePickerFileType>
                    {
                        new FilePickerFileType("*.flac, *.ape, *.tta, *.aac,*.mp3,*.wv,*.aiff,*.dsf,*.dff,*.m4a,*.wav,*.ogg")
                        {
                            Patterns=new []
                            {
                                "*.flac",
                                "*.ape",
                                "*.tta",
                                "*.aac",
                                "*.mp3",
                                "*.wv",
                                "*.aiff",
                                "*.dsf",
                                "*.dff",
                                "*.m4a",
                                "*.wav",
                                "*.ogg",
                            }
                        }
                    }
          };

          // The picker comes from the main window's StorageProvider, not from this view model's
          // window.
          var files = await JalnoVan.Linux.Views.MainWindow.current.StorageProvider.OpenFilePickerAsync(dialog);
          if (files.Count == 0)
          {
            return;
          }
           for(int i=0;i<files.Count;i++)
           {
              var file=files[i].Path.LocalPath;
              var item=helper.ProcessSingleAudioFileAsync(file);
              if(item != null)
              {
                // Items and paths are added together, so both collections keep the same indexes.
                this.allItems.Add(item);
                allFiles.Add(file);
              }

           }
  
    
        }
      }

        /// <summary>
        /// Empties the list and every field and resets the window's selected track and item.
        /// allFiles gets a new collection, so its change is raised.
        /// </summary>
        public void OnClearClickCommand()
        {
          result="";
          current.selectedTrackIndex=-1;
          current.item=null;
          selectedIndex=-1;
          this.allItems.Clear();
          this.allFiles=new ObservableCollection<string>();
          artist = "";
          performer = "";
          trackTitle = "";
          trackNo = "";
          Cover = null;
          albumTitle = "";
        }
/// <summary>
   /// Save Cover Art to a chosen file
   /// </summary>
  public async void ContextMenuCommand_SaveCoverArt()
     {
          // Suggests cover.jpg and offers only the *.jpg pattern.
          var dialog = new FilePickerSaveOptions
          {
            Title = Properties.Resources.ChooseAFile,
            SuggestedFileName="cover.jpg",
            FileTypeChoices= new List<FilePickerFileType>
                       {
                            new FilePickerFileType("*.jpg")
                            {
                            Patterns=new []
                            {
                                "*.jpg"
                            }
                            }
                          }
          };
          var file=await JalnoVan.Linux.Views.MainWindow.current.StorageProvider.SaveFilePickerAsync(dialog);
        if (file == null)
        {
            return;
        }
        // A null Cover or a failed write lands in the catch and shows as an error in result.
        try
        {
          string destURI=file.Path.LocalPath;

          Cover.Save(destURI);
           result=Properties.Resources.OperationOK;
        }
     catch (Exception ex)
     {
      result=Properties.Resources.OperationError+ ex.Message;
     }
 }
  }

}
