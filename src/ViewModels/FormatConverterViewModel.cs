/*
 * Converts audio files for a converter window using the BASS library, and reports errors, progress
 * and completion through the bindable result text. The constructor initialises BASS, sets the
 * default output folder and finds the convert button. Each conversion disables that button, sets
 * busy, decodes on a worker thread and posts the button's re-enabling back to the UI thread.
 * AudioConvertCommand writes a WAV beside the source from one whole-file decode, while
 * AudioConvertCommand2 hands its picked path to AudioConvertFiles, which encodes into the chosen
 * folder in the format picked by formatIndex and then copies tags and a cover. Both paths share
 * the stream, info and busy fields.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalnoVan.Linux.Models;
using JalnoVan.Linux.Views;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace JalnoVan.Linux.ViewModels
{
    public class FormatConverterViewModel : ViewModelBase
    {
        /// <summary>
        /// Creation flag passed for each source stream below; those streams are then read by
        /// pulling data with GetChannelData.
        /// </summary>
        private const uint BASS_STREAM_DECODE = 0x200000;
        /// <summary>
        /// Tested against the channel flags to choose 8 or 16 bits per sample for the WAV header.
        /// </summary>
        private const uint BASS_SAMPLE_8BITS = 1;
        private const uint BASS_ENCODE_FP_AUTO = 14;
        private const uint BASS_ENCODE_PCM = 64;

        /// <summary>
        /// Channel info of the last stream opened; its channels, frequency and flags feed the WAV
        /// header.
        /// </summary>
        public BASS_CHANNELINFO info;
        public WAVEFORMATEX wf;
        /// <summary>
        /// Handle of the stream being converted, shared by both conversion paths; a failed create
        /// leaves it zero.
        /// </summary>
        public uint stream;
        /// <summary>
        /// Set when a conversion starts and cleared when the worker posts its end back to the UI
        /// thread.
        /// </summary>
        public bool busy = false;
        public Button convertButton;
        private string _result;
        /// <summary>
        /// Status text for the window: errors, progress percentages and completion messages,
        /// written from the worker thread.
        /// </summary>
        public string result
        {
            get
            {
                return _result;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _result, value);
            }
        }
        public string _directory;
        /// <summary>
        /// Output folder for AudioConvertFiles; it starts as HOME or the current directory and is
        /// changed by DirectoryCommand.
        /// </summary>
        public string directory
        {
            get
            {
                return _directory;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _directory, value);
            }
        }

        /// <summary>
        /// Chooses the output format in AudioConvertFiles: 0 WAV, 1 FLAC, 2 MP3, 3 Ogg, any other
        /// value Opus; the default of 1 gives FLAC.
        /// </summary>
        public int formatIndex = 1;

        /// <summary>
        /// Set by the window constructor and used as dialog owner and for finding the convert
        /// button; the parameterless constructor clears it.
        /// </summary>
        public static FormatConverterWindow current = null;

        public FormatConverterViewModel()
        {
            current = null;
        }

        bool _style = false;
        public bool style
        {
            get
            {
                // The getter reads Classes from the main window's view model, so the value the
                // setter stores is not what is returned.
                return ((MainWindow.current.DataContext) as MainWindowViewModel).Classes;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _style, value);
            }
        }
        /// <summary>
        /// Needs the window already built, since FindControl looks up the convert button by name
        /// right away.
        /// </summary>
        public FormatConverterViewModel(FormatConverterWindow w)
        {
            current = w;
            info = new BASS_CHANNELINFO();
            // Opens the default output device at 44100 Hz; a failure is only written to the
            // console and construction goes on.
            uint code = Bass.BASS_Init(-1, 44100, 0, 0, IntPtr.Zero);
            if (code == 0)
            {
                int error = Bass.BASS_ErrorGetCode();
                Console.WriteLine("Error returned from BASS_INIT. code={0}", error);
            }
            directory = Machine.GetEnv("HOME");
            // An unset or empty HOME falls back to the process's current directory.
            if (directory == null || directory == "")
            {
                directory = System.IO.Directory.GetCurrentDirectory();
            }
            convertButton = current.FindControl<Button>("convertButton");
        }

        /// <summary>
        /// Lets the user pick one file and writes it as an 8- or 16-bit PCM WAV next to the source,
        /// holding one decode of the whole file in memory.
        /// </summary>
        public async void AudioConvertCommand()
        {
            OpenFileDialog dialog = new OpenFileDialog()
            {
                AllowMultiple = false,
            };
            dialog.Filters = new List<FileDialogFilter>()
            {
                new FileDialogFilter()
                {
                    Extensions = new List<string>() {"mp3","aac","dsf","dff","ape","flac","m4a","ogg","wma","aiff","wv","tta","aif","AIFF" }
                }
            };
            // A cancelled dialog leaves myfiles null; the button is still disabled, and the worker
            // then skips the conversion and re-enables it.
            var myfiles = await dialog.ShowAsync(current);
        
            convertButton.IsEnabled = false;
            busy = true;
            Task.Run(new Action(async () =>
            {
                if (myfiles != null && myfiles.Length > 0)
                {
                    // The extension is what follows the last dot of the last path part, so
                    // "/music/a.b.Flac" gives "Flac", upper-cased to FLAC; a name without a dot
                    // yields the whole name and falls to the default case.
                    string ext = myfiles[0].Split(System.IO.Path.DirectorySeparatorChar).Last().Split('.').Last();
                    switch (ext.ToUpper())
                    {
                        case "TTA":
                            stream = BassTta.BASS_TTA_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                            break;
                        case "WV":
                            stream = BassWv.BASS_WV_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                            break;
                        case "FLAC":
                            stream = BassFlac.BASS_FLAC_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                            break;
                        case "APE":
                            stream = BassApe.BASS_APE_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                            break;
                        case "AAC":
                            stream = BassAac.BASS_AAC_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                            break;
                        case "OPUS":
                            stream = BassOpus.BASS_OPUS_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                            break;
                        case "MPC":
                            stream = BassMpc.BASS_MPC_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                            break;
                        // Every extension not named above, such as MP3 or OGG, opens through the
                        // core BASS call.
                        default:
                            stream = Bass.BASS_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                            break;
                    }
                    // A zero handle means creation failed. Only the BASS error code is reported,
                    // and the button is re-enabled.
                    if (stream == 0)
                    {
                        int err = Bass.BASS_ErrorGetCode();
                        result = "Stream create error: " + err;
                        Dispatcher.UIThread.Post(() =>
                        {
                            convertButton.IsEnabled = true;
                            busy = false;
                        });
                        return;
                    }
                    // The WAV goes next to the source with only its extension swapped, so
                    // "/music/a.flac" becomes "/music/a.wav".
                    string fname = System.IO.Path.ChangeExtension(myfiles[0], "wav");
                    // A read-only folder or an error length from BASS throws here. The message
                    // is shown and the button is still re-enabled below.
                    try
                    {
                        // Mode 0 asks for the decoded length in bytes, and all of it is read into
                        // one buffer; a 3-minute 44100 Hz stereo 16-bit track needs 44100 × 2 × 2
                        // × 180 = 31,752,000 bytes.
                        ulong len = Bass.BASS_ChannelGetLength(stream, 0);
                        info = Bass.BASS_ChannelGetInfo(stream);
                        byte[] buffer = new byte[len];
                        int nReadLength = Bass.GetChannelData((int)stream, buffer, len);
                        using (BinaryWriter bw = new BinaryWriter(File.Open(fname, FileMode.Create)))
                        {
                            // The header takes channels and frequency from the stream, and 8 bits
                            // if the 8-bit flag is set, else 16.
                            WavePCMFormat pcmFormat = new WavePCMFormat((ushort)info.chans, info.freq, (ushort)((info.flags & BASS_SAMPLE_8BITS) == BASS_SAMPLE_8BITS ? 8 : 16));
                            bw.Write(pcmFormat.ToBytesArray(), 0, pcmFormat.GetHeaderSize());
                            // A data chunk id and its byte count follow the format header, then
                            // the samples; the count written is the bytes actually read, not len.
                            bw.Write("data".ToArray());
                            bw.Write(nReadLength);
                            bw.Write(buffer, 0, nReadLength);
                            bw.Close();
                        }
                        // This is set once the file is written.
                        result = "Conversion Successfully Completed";
                    }
                    catch (Exception ep)
                    {
                        result = JalnoVan.Linux.Properties.Resources.OperationError + ep.Message;
                    }
                    // Reached after both success and a caught exception, so the stream is freed
                    // either way.
                    Bass.BASS_StreamFree(stream);
                }
                // Also reached when no file was chosen, so the button comes back in that case too.
                Dispatcher.UIThread.Post(() =>
                {
                    convertButton.IsEnabled = true;
                    busy = false;
                });

            }));
        }
        /// <summary>
        /// Uses the main window's storage provider to pick one audio file and passes its local path
        /// to AudioConvertFiles; cancelling returns before anything is disabled.
        /// </summary>
        public async void AudioConvertCommand2()
        {
            var topLevel = MainWindow.current;
            // Start async operation to open the dialog.
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Properties.Resources.ChooseAFile,
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new FilePickerFileType("*.flac*.ape, *.tta, *.aac,*.mp3,*.wv,*.aiff,*.m4a,*.wav,*.ogg,*.opus")
                {
                    Patterns = new[] { "*.flac", "*.ape", "*.tta", "*.aac", "*.mp3","*.wv","*.aiff","*.m4a","*.wav","*.ogg","*.opus" }
                    } }
            });

            if (files.Count == 0) return;
            // Picked items are turned into local file system paths, which the BASS and TagLib
            // calls take.
            var myfiles = files.Select(file => file.Path.LocalPath).ToList();
            AudioConvertFiles(myfiles);
        }

        /// <summary>
        /// Converts the first of the chosen files on a worker thread, as AudioConvertCommand2 does
        /// after its file picker.
        /// </summary>
        public void AudioConvertFiles(List<string> myfiles)
        {
            // Expects at least one path, since only myfiles[0] is read.
            convertButton.IsEnabled = false;
            busy = true;
            Task.Run(new Action(async () =>
            {
                string ext = null;
                ext = myfiles[0].Split(System.IO.Path.DirectorySeparatorChar).Last().Split('.').Last();
                switch (ext.ToUpper())
                {
                    case "TTA":
                        stream = BassTta.BASS_TTA_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                        break;
                    case "WV":
                        stream = BassWv.BASS_WV_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                        break;
                    case "FLAC":
                        stream = BassFlac.BASS_FLAC_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                        break;
                    case "APE":
                        stream = BassApe.BASS_APE_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                        break;
                    case "AAC":
                        stream = BassAac.BASS_AAC_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                        break;
                    case "OPUS":
                        stream = BassOpus.BASS_OPUS_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                        break;
                    case "MPC":
                        stream = BassMpc.BASS_MPC_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                        break;
                    default:
                        stream = Bass.BASS_StreamCreateFile(myfiles[0], 0, 0, BASS_STREAM_DECODE);
                        break;
                }
                if (stream == 0)
                {
                    int err = Bass.BASS_ErrorGetCode();
                    result = JalnoVan.Linux.Properties.Resources.StreamCreateError+ ": " + err;
                    Dispatcher.UIThread.Post(() =>
                    {
                        convertButton.IsEnabled = true;
                        busy = false;
                    });
                    return;
                }
                string fname = myfiles[0].Replace(ext, "wav");
                ulong len = Bass.BASS_ChannelGetLength(stream, 0);
                info = Bass.BASS_ChannelGetInfo(stream);
                string outfilename = "";
                Info? tag_info = default(Info);
                byte[] imageBytes = null;
                // Metadata and cover bytes are read through the main view model's helper on the UI
                // thread, and the worker waits for both before encoding.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var mwvm = ((MainWindow.current.DataContext) as MainWindowViewModel);
                    tag_info = mwvm.helper.GetMetaInfoFromFileAsync(myfiles[0]);
                    imageBytes = mwvm.helper.GetImageBytesFromAudioFile(myfiles[0]);
                });
                uint code = 0;
                // The output goes to the chosen folder, the new extension appended to the source's
                // whole file name. For example, "song.flac" becomes "<directory>/song.flac.mp3".
                string outname = System.IO.Path.Combine(directory, System.IO.Path.GetFileName(myfiles[0]));
                // Each StartFile call attaches an encoder to the stream that writes to outname
                // plus the extension chosen here.
                if (formatIndex == 1)
                {
                    outfilename = ".flac";
                    code = BassFlac_enc.BASS_Encode_FLAC_StartFile(stream, "-0 --bps=768",
                    BASS_ENCODE_FP_AUTO, outname + outfilename);
                }
                else if (formatIndex == 2)
                {
                    outfilename = ".mp3";
                    code = BassMp3_enc.BASS_Encode_MP3_StartFile(stream, "-b 720"
                    , BASS_ENCODE_FP_AUTO, outname + outfilename);
                }else if (formatIndex == 0)
                {
                    outfilename = ".wav";
                    code = Bass_enc.BASS_Encode_Start(stream, outname + outfilename, BASS_ENCODE_PCM
                    , null, IntPtr.Zero);
                }
                else if (formatIndex == 3)
                {
                    outfilename = ".ogg";
                    code = BassOgg_enc.BASS_Encode_OGG_StartFile(stream, null, BASS_ENCODE_FP_AUTO, outname + outfilename);
                }
                else
                {
                    outfilename = ".opus";
                    code = BassOpus_enc.BASS_Encode_OPUS_StartFile(stream, null, BASS_ENCODE_FP_AUTO, outname + outfilename);
                }
                // A zero handle means no encoder was attached; the message is set but the read
                // loop below still runs.
                if (code == 0)
                {
                    int error = Bass.BASS_ErrorGetCode();
                    Console.WriteLine("BASS_Encode_XXX_StartFile error: {0}", error);
                    result = Properties.Resources.BASS_Encode_XXX_StartFileError;
                }
                else
                {
                    result = result + "BASS_Encode_FLAC_StartFile";
                }
                ulong readLength = 10240000; //10M
                byte[] buffer = new byte[readLength];
                result = "Converting ....";
                // Pulling the decode stream through in readLength-byte pieces is what feeds the
                // attached encoder; the loop ends when GetChannelData returns -1.
                while (Bass.GetChannelData((int)stream, buffer, readLength) != -1)
                {
                    // Position over length gives the share done, so 2,500,000 of 10,000,000 bytes
                    // gives 25 and shows "25% completed."
                    float f = 100 * (Bass.BASS_ChannelGetPosition(stream) / (float)Bass.BASS_ChannelGetLength(stream));
                    result = String.Format("{0:F0}% completed.", f);
                }
                result = Properties.Resources.ConversionCompleted;
                // Stopping the encoder finishes the output file; a failure replaces the completion
                // message with the BASS error code.
                if (!Bass_enc.BASS_Encode_Stop(stream))
                {
                    result = "Conversion Error: " + Bass.BASS_ErrorGetCode();

                }
                // Tagging comes after the encoder stop and stream free, so TagLib opens a finished
                // file.
                Bass.BASS_StreamFree(stream);
                try
                {

                    // Only album and title are copied, and only when the source had tags; Track is
                    // set to 0.
                    TagLib.File tagFile = TagLib.File.Create(outname+outfilename);
                    if (tag_info.Value.tags != null)
                    {
                        tagFile.Tag.Album = tag_info.Value.tags.Album;
                        tagFile.Tag.Track = 0;
                        tagFile.Tag.Title = tag_info.Value.tags.Title;

                        TagLib.IPicture pic = new TagLib.Picture();
                        pic.Type = TagLib.PictureType.FrontCover;
                        pic.Description = "Cover";
                        pic.MimeType = System.Net.Mime.MediaTypeNames.Image.Jpeg;
                        if (imageBytes != null)
                        {
                            // This replaces pic, so the front-cover type, description and MIME
                            // type set above apply only to the fallback icon.
                            pic = new TagLib.Picture(new TagLib.ByteVector(imageBytes));
                            tagFile.Tag.Pictures = new TagLib.IPicture[] { pic };
                        }
                        else
                        {
                            try
                            {
                                // Without source cover bytes the bundled app icon is embedded; any
                                // error loading it is ignored so the other tags are still saved.
                                System.Drawing.Image image = System.Drawing.Image.FromStream(AssetLoader.Open(new Uri("avares://JalnoVan.Linux/Assets/Icon-167.png")));
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    image.Save(ms, image.RawFormat);
                                    pic.Data = ms.ToArray();
                                }
                                tagFile.Tag.Pictures = new TagLib.IPicture[] { pic };
                            }
                            catch (Exception)
                            {
                            }
                        }
                        tagFile.Save();
                    }
                }catch(Exception ep)
                {
                    // A tagging failure leaves the converted file in place and only changes the
                    // message.
                    result = JalnoVan.Linux.Properties.Resources.OperationError + ep.Message;
                }
                // Posted after the catch, so the button comes back even when tagging fails.
                Dispatcher.UIThread.Post(() =>
                {
                    convertButton.IsEnabled = true;
                    busy = false;
                });
            }));
        }

        /// <summary>
        /// Lets the user pick the output folder starting at HOME; a cancelled dialog returns null
        /// and keeps the old folder.
        /// </summary>
        public async void DirectoryCommand()
        {
            OpenFolderDialog dlg = new OpenFolderDialog();
            dlg.Directory = Machine.GetEnv("HOME");
            var files = await dlg.ShowAsync(MainWindow.current);
            if (files != null)
            {
                directory = files;
            }
        }

    }
}
