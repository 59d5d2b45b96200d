/*
 * Edits the tags of a single audio item. The constructor places one album item in allItems and
 * fills the bound fields from its first track. SetAlbumTrackInfo refills the fields for a chosen
 * track. CoverCommand replaces the cover bitmap with an image file picked through the window.
 * OnSaveClickCommand writes the fields and cover into the audio file with TagLib, then copies them
 * back onto the item. Every method works on allItems[0], and status or error text goes to result.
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

namespace JalnoVan.Linux.ViewModels
{
    public class EditAlbumMetaInfoViewModel: ViewModelBase
    {
     /// <summary>
     /// Track position that OnSaveClickCommand writes the edited title back to; it starts at 0 and
     /// nothing in this class changes it.
     /// </summary>
     public int selectedIndex;
      /// <summary>
      /// Static, so every instance uses the window last passed to a constructor when it opens the
      /// image picker.
      /// </summary>
      static Views.EditAlbumMetaInfoWindow current;
      private List<Models.AlbumItem> _allItems;
      private string _isExpanded = "True";
      private string _result;
      private string _albumTitle;
      private string _trackTitle;
      private string _performer;
      private string _artist;
      private string _trackNo = "0";
      private Bitmap _cover;
      private bool _style;
      private bool _style2;
      private string _coverMimeType = "JPG";

      public List<Models.AlbumItem> allItems
      {
        get => _allItems;
        set => this.RaiseAndSetIfChanged(ref _allItems, value);
      }

      public string isExpanded
      {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
      }

      public string result
      {
        get => _result;
        set => this.RaiseAndSetIfChanged(ref _result, value);
      }
      
      public string albumTitle
      {
        get => _albumTitle;
        set => this.RaiseAndSetIfChanged(ref _albumTitle, value);
      }

      public string trackTitle
      {
        get => _trackTitle;
        set =>this.RaiseAndSetIfChanged(ref _trackTitle, value);
      }

      public string trackNo
      {
        get => _trackNo;
        set => this.RaiseAndSetIfChanged(ref _trackNo, value);
      }

      public string performer
      {
        get => _performer;
        set => this.RaiseAndSetIfChanged(ref _performer, value);
      }

      public string artist
      {
        get => _artist;
        set => this.RaiseAndSetIfChanged(ref _artist, value);
      }

      public Bitmap Cover
      {
        get => _cover;
        private set => this.RaiseAndSetIfChanged(ref _cover, value);
      }

      /// <summary>
      /// The getter follows the Classes value of the main window's view model, so
      /// MainWindow.current must have a MainWindowViewModel as its DataContext.
      /// </summary>
      public bool style
      {
            get => (Views.MainWindow.current.DataContext as MainWindowViewModel).Classes;
            set => this.RaiseAndSetIfChanged(ref _style, value);
      }

      /// <summary>
      /// Inverse of style, read from the same main window state.
      /// </summary>
      public bool style2
      {
            get => !(Views.MainWindow.current.DataContext as MainWindowViewModel).Classes;
            set => this.RaiseAndSetIfChanged(ref _style2, value);
      }

      /// <summary>
      /// The item becomes allItems[0], which every other method reads, and its first track fills
      /// the fields, so the item needs at least one track.
      /// </summary>
      public EditAlbumMetaInfoViewModel(Views.EditAlbumMetaInfoWindow w,
      Models.AlbumItem item)
      {
        current = w;
        this.allItems = new List<Models.AlbumItem>();
        this.allItems.Add(item);
        isExpanded = "True";
        SetAlbumTrackInfo(item,0);
      }

      /// <summary>
      /// trackIndex -1 clears the track's fields instead of reading a track.
      /// </summary>
      public void SetAlbumTrackInfo(Models.AlbumItem item,int trackIndex)
      {
      
         // Null and empty both become "". trackIndex -1 is tested first, so Tracks is not indexed
         // then; any other index must lie inside item.CueObj.Tracks.
         performer = trackIndex == -1 || item.CueObj.Tracks[trackIndex].Performer == null ||  item.CueObj.Tracks[trackIndex].Performer == "" ? "" : item.CueObj.Tracks[trackIndex].Performer;
         artist =  trackIndex == -1 || item.CueObj.Tracks[trackIndex].Artist == null ||  item.CueObj.Tracks[trackIndex].Artist == "" ? "" : item.CueObj.Tracks[trackIndex].Artist;
         if(trackIndex == -1)
         {
            trackTitle = "";  
         }
         else
         { 
            // An empty title shows a blank field, so no placeholder text is saved as the title.
            trackTitle = item.CueObj.Tracks[trackIndex].Title == null ||  item.CueObj.Tracks[trackIndex].Title == "" ? "" : item.CueObj.Tracks[trackIndex].Title;
         }
         // The album title comes from the item itself, so it is filled even when trackIndex is -1.
         albumTitle = item.AlbumTitle == null ||  item.AlbumTitle == "" ? "" : item.AlbumTitle;
         // The cover always comes from the first item, whatever item is passed in; null
         // ImageBytes gives the bundled icon.
         trackNo = trackIndex == -1 ? "" : item.CueObj.Tracks[trackIndex].TrackNumber.ToString();
         LoadCover();
      }
      
      /// <summary>
      /// Decodes the first item's image bytes through a memory stream that is disposed once the
      /// Bitmap is built.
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
      /// Lets the user pick an image through the window; a null path means the picker was
      /// cancelled, and nothing changes.
      /// </summary>
      public async void CoverCommand()
      {
         {
            string? file=await current.getImageFile();
            if(file != null)
            {    
                // Takes the text after the last dot of the file name and upper-cases it:
                // art.cover.jpeg gives JPEG.
                string result=file.Split(Path.DirectorySeparatorChar).Last().Split('.').Last().ToUpper();
                {
                // JPG and JPEG both map to JPG, and PNG maps to PNG; any other extension keeps the
                // previous _coverMimeType.
                if(result=="JPG" || result=="JPEG")
                {
                    _coverMimeType="JPG";
                }
                else if(result=="PNG")
                {
                     _coverMimeType="PNG";
                }
                }
                // A file that does not decode as an image keeps the old cover and puts the error
                // in result.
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
      }

      /// <summary>
      /// Returns the position of the first track of allItems[0] whose title equals t.Title, or -1
      /// if none does; with duplicate titles the earlier track wins.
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
      /// Writes the edited fields into the first item's audio file, then copies album, artist,
      /// performer and the title at selectedIndex onto the item.
      /// </summary>
      public void OnSaveClickCommand()
      {
        var _top=_allItems[0].CueObj;
        // Any format TagLib cannot open is reported here, before any field is written.
        TagLib.File f;
        try
        {
          f = TagLib.File.Create(_top.AudioFileFullName);
        }
        catch (Exception ex)
        {
          this.result = Properties.Resources.OperationError + ex.Message;
          return;
        }
        // Upper-cased extension of the audio file, which chooses the tag type to fetch.
        string result=_top.AudioFileFullName.Split(Path.DirectorySeparatorChar).Last().Split('.').Last().ToUpper();


        if(result=="APE")
        {
         TagLib.Ape.Tag apeTag=(TagLib.Ape.Tag)f.GetTag( TagLib.TagTypes.Ape);
         TagLib.Ogg.XiphComment xiphComment=(TagLib.Ogg.XiphComment)f.GetTag( TagLib.TagTypes.Xiph);
        }
        else if(result=="FLAC")
        {
         TagLib.Flac.Metadata flacMetadata=(TagLib.Flac.Metadata)f.GetTag( TagLib.TagTypes.FlacMetadata);
         TagLib.Ogg.XiphComment xiphComment=(TagLib.Ogg.XiphComment)f.GetTag( TagLib.TagTypes.Xiph);
        }
        else if (result == "OGG")
        {
            TagLib.Ogg.XiphComment xiphComment = (TagLib.Ogg.XiphComment)f.GetTag(TagLib.TagTypes.Xiph);
        }
        else if (result=="ASF")
        {
            TagLib.Asf.Tag asfTag=(TagLib.Asf.Tag)f.GetTag(TagLib.TagTypes.Asf);
        }
        else
        {
         TagLib.Id3v2.Tag id3v2Tag=(TagLib.Id3v2.Tag)f.GetTag(TagLib.TagTypes.Id3v2);
        }


        f.Tag.Album = albumTitle;
        f.Tag.AlbumArtists = new string[] { artist };
        f.Tag.Performers = new string[] { performer};
        f.Tag.Title = trackTitle;
        // A trackNo of "07" gives 7; a value int.Parse rejects, such as "" or "7a", leaves 0.
        uint trackNoValue=0;
        try
        {
          trackNoValue=(uint)int.Parse(trackNo);
        }
        catch{}
        f.Tag.Track=trackNoValue;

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
        }
        catch (Exception ex)
        {

        }
        // Replaces every picture in the tag with this single front cover.
        f.Tag.Pictures = new TagLib.IPicture[] { pic };

        // Success or failure only sets result; the item update below runs in both cases.
        try
        {
                f.Save();
                this.result =  Properties.Resources.OperationOK;
        }
        catch (Exception ex)
        {
                this.result = Properties.Resources.OperationError + ex.Message;
         
        }

            var item = _allItems[0];
            item.AlbumTitle = albumTitle;
            item.Artist = artist;
            item.Performer = performer;
            item.CueObj.Tracks[selectedIndex].Title = trackTitle;
            // Assigning a new list gives RaiseAndSetIfChanged a different reference, so the change
            // to allItems is raised.
            allItems = new List<Models.AlbumItem> { item};
      }
       

      public void OnLoadClickCommand()
      {
      }

    }
}
