/*
 * Plays internet radio stations with BASS. The station list is loaded from a JSON file in the home
 * folder, or built from a fixed URL list when that file is missing. ButtonCommand frees and
 * reinitialises BASS, opens the selected station as a stream, registers the sync callbacks and
 * starts playback. The callbacks report status and stream titles through the bindable result text,
 * posting to the Avalonia UI thread when they run elsewhere. Add and Remove stop playback and
 * replace allRadios with a new list, and SaveRadioCommand writes the list back to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using Avalonia.Layout;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.Views;
using ReactiveUI;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
namespace JalnoVan.Linux.ViewModels;

public class NetRadioViewModel : ViewModelBase
{
    /// <summary>
    /// The four callback delegates are created once in the constructor and kept in fields, so the
    /// objects passed to BASS stay referenced after the registering calls return.
    /// </summary>
    public DOWNLOADProc dlDelegate;

    public BASSFileProc metaSync;

    public BASSFileProc stallSync;

    public BASSFileProc freeSync;

    private List<Radio> _allRadios;

    /// <summary>
    /// Every constructor call sets this field, and all instances share it; AddCommand and
    /// RemoveCommand find the window's controls through it.
    /// </summary>
    private static NetRadioWindow current;

    /// <summary>
    /// These built-in stations are used only when no saved station file exists, and each URL
    /// becomes both the name and the address of a Radio.
    /// </summary>
    private string[] urls = new string[10]
    {
        "http://stream-dc1.radioparadise.com/rp_192m.ogg",
        "http://www.radioparadise.com/m3u/mp3-32.m3u",
        "http://somafm.com/secretagent.pls", "http://somafm.com/secretagent32.pls",
        "http://somafm.com/suburbsofgoa.pls", "http://somafm.com/suburbsofgoa32.pls",
        "http://bassdrive.com/bassdrive.m3u", "http://bassdrive.com/bassdrive3.m3u",
        "http://sc6.radiocaroline.net:8040/listen.pls", "http://sc2.radiocaroline.net:8010/listen.pls"
    };

    private string _result;
    private bool _style;
    private bool _style2;
    public uint stream;
    /// <summary>
    /// Indexes allRadios for the station to play or remove; as a plain field it raises no change
    /// notification.
    /// </summary>
    public int SelectedIndex;


    public List<Radio> allRadios
    {
        get => _allRadios;
        set => this.RaiseAndSetIfChanged(ref _allRadios, value);
    }

    public string result
    {
        get => _result;
        set => this.RaiseAndSetIfChanged(ref _result, value);
    }

    /// <summary>
    /// The setter raises a change, which makes bindings re-read the getter, and the getter always
    /// returns the main window's current Classes flag.
    /// </summary>
    public bool style
    {
        get { return (MainWindow.current.DataContext as MainWindowViewModel).Classes; }
        set { this.RaiseAndSetIfChanged(ref _style, value); }
    }

    public bool style2
    {
        get { return (MainWindow.current.DataContext as MainWindowViewModel).Classes2; }
        set { this.RaiseAndSetIfChanged(ref _style2, value); }
    }


    /// <summary>
    /// MainWindow.current must already have a MainWindowViewModel as its DataContext, because style
    /// is read from it here.
    /// </summary>
    public NetRadioViewModel(NetRadioWindow w)
    {
        current = w;
        allRadios = GetALlRadios();
        dlDelegate = DownloadCallBack;
        metaSync = MetaCallBack;
        stallSync = StallCallBack;
        freeSync = FreeCallBack;
        style = (MainWindow.current.DataContext as MainWindowViewModel).Classes;
        SelectedIndex = 0;
    }

    public void ButtonCommand()
    {
        // Freeing BASS first drops any earlier stream and device, so each press starts from a
        // fresh BASS_Init.
        Bass.BASS_Free();
        // Clearing the text first removes any old title or error before the new connection reports
        // anything.
        result = "";
	    Bass.BASS_Init(-1, 44100, 2, 0, IntPtr.Zero);
        stream = Bass.BASS_StreamCreateURL(allRadios[SelectedIndex].Url, 0, 0x940000, dlDelegate, default);
        MainWindowViewModel main = (MainWindowViewModel)MainWindow.current.DataContext;
        // When creation fails, only the error text is set, and no syncs are registered and
        // playback does not start.
        if (stream == 0)
        {
            Console.WriteLine("stream create error");
            result=Properties.Resources.StreamCreateError;
            return;
        }

        // Three sync types go to MetaCallBack, one goes to StallCallBack and one goes to
        // FreeCallBack, and all are registered before playback starts.
        Bass.BASS_ChannelSetSync(stream, 4, 0, metaSync, default);
        Bass.BASS_ChannelSetSync(stream, 12, 0, metaSync, default);
        Bass.BASS_ChannelSetSync(stream, 0x10300, 0, metaSync, default);
        Bass.BASS_ChannelSetSync(stream, 6, 0, stallSync, default);
        Bass.BASS_ChannelSetSync(stream, 8, 0, freeSync, default);

        Bass.BASS_ChannelPlay(stream,false);
        result = "Connected";
    }

    /// <summary>
    /// Only a zero-length call replaces result with the text at buffer; data chunks leave result
    /// alone, so "Connected" and the stream title stay shown.
    /// </summary>
    public  void DownloadCallBack(nint buffer, uint length, nint user)
    {
        if (length == 0)
        {
            string text = Marshal.PtrToStringAuto(buffer);
            // The server's header comes on the UI thread inside BASS_StreamCreateURL, before
            // "Connected"; the end of the download comes on the download thread, so it is posted.
            if (Dispatcher.UIThread.CheckAccess()) result = text;
            else Dispatcher.UIThread.Post(() => result = text);
        }
    
        
    }

    /// <summary>
    /// The work is posted to the UI thread, and three tag types are tried in turn, searched for
    /// StreamTitle=', then title=', then a comma. Example: "StreamTitle='Song';StreamUrl='';" gives
    /// pos 0 and the first ';' at 18, so result becomes "StreamTitle='Song'" with the prefix kept.
    /// </summary>
    public  void MetaCallBack(uint handle, uint channel, uint data, nint use)
    {
        Dispatcher.UIThread.Post(() =>
        {
            Console.WriteLine("meta info changed");
            var text = Marshal.PtrToStringAuto(Bass.BASS_ChannelGetTags(channel, 5));
            if (text != null)
            {
                var pos=text.IndexOf("StreamTitle='");
                if (pos != -1)
                {
                    var remianing = text.Substring(pos);
                    var pos2 = remianing.IndexOf(";");
                    // pos2 is counted inside remianing, which starts at pos, so it works as the
                    // substring length.
                    result = text.Substring(pos, pos2);
                }
                
            }
            else
            {
                text = Marshal.PtrToStringAuto(Bass.BASS_ChannelGetTags(channel, 2));
                if (text == null)
                {
                    text = Marshal.PtrToStringAuto(Bass.BASS_ChannelGetTags(channel, 81920));
                    if (text != null)
                    {
                        var pos=text.IndexOf(",");
                        if (pos != -1)
                        {
                            // The result keeps the text from the first comma onward, so
                            // "Artist,Title" gives ",Title".
                            result = text.Substring(pos);
                        }
                        
                    }
                    
                }
                else
                {
                    var pos=text.IndexOf("title='");
                    if (pos != -1)
                    {
                        var remianing = text.Substring(pos);
                        var pos2 = remianing.IndexOf(";");
                        result = text.Substring(pos, pos2);
                                                    
                    }
                    
                }
                    
                    
            }
        });
        
        
        
        
    }

    /// <summary>
    /// Only a data value of zero is logged.
    /// </summary>
    public void StallCallBack(uint handle, uint channel, uint data, nint user)
    {
        if (data==0)
            Console.WriteLine("stalled");
    }

    public  void FreeCallBack(uint handle, uint channel, uint data, nint user)
    {
        handle = 0;
    }

    /// <summary>
    /// Reads the same home-folder file that SaveRadioCommand writes.
    /// </summary>
    List<Radio> GetALlRadios()
    {
	    var confile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
		    ".jalnovan_radios.json");
        List<Radio> allRadios=new List<Radio>();
        if (File.Exists(confile))
	    {
		    var jsonFile = File.ReadAllText(confile);
		    allRadios = JsonSerializer.Deserialize<List<Radio>>(jsonFile);
	    }
        else
        {
            foreach (string url in urls)
            {
                allRadios.Add(new Radio(url, url));
            }
        }
        return allRadios;
    }

    /// <summary>
    /// Stops and frees BASS, so the current station ends. The station is added to a copy of the
    /// list, because assigning the same list object would raise no change and the view would not
    /// refresh.
    /// </summary>
    public void AddCommand()
    {
        Bass.BASS_Stop();
        Bass.BASS_Free();
        TextBox name = current.FindControl<TextBox>("name");
        TextBox u = current.FindControl<TextBox>("url");
        if (name.Text != "" && u.Text != "" && name.Text != null && u.Text != null)
        {
            var temp  = new List<Radio>(allRadios);
            var newRadio = new Radio(name.Text, u.Text);
            temp.Add(newRadio);
            allRadios = temp;
        }
    }

    /// <summary>
    /// Removes the selected entry from a copy, for the same reason as in AddCommand, then resets
    /// both the ListBox selection and SelectedIndex to the first entry.
    /// </summary>
    public void RemoveCommand()
    {        
        Bass.BASS_Stop();
        Bass.BASS_Free();
        var temp  = new List<Radio>(allRadios);
        temp.RemoveAt(SelectedIndex);
        allRadios = temp;
        var list = current.FindControl<ListBox>("radios");
        list.SelectedIndex = 0;
        SelectedIndex = 0;
    }

    /// <summary>
    /// Overwrites the station file with the current list as indented JSON, and the next constructor
    /// call reads it back.
    /// </summary>
    public void SaveRadioCommand()
    {
	    var confile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
		    ".jalnovan_radios.json");

	    var serializeOptions = new JsonSerializerOptions
	    {
		    WriteIndented = true,
		    MaxDepth = 300
	    };
	    var jsonString = JsonSerializer.Serialize(allRadios, serializeOptions);
	    File.WriteAllText(confile, jsonString);
	    result = Properties.Resources.RadioSaved;
    }
}
