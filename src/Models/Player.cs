/*
 * Plays one audio file at a time through the BASS library and reports when it finishes.
 * PlayAudioFile initialises the output device, frees any earlier stream, picks a format-specific
 * stream creator from the file extension, seeks, registers an end sync and starts playback; the
 * other methods then act on the shared stream handle and state. The end sync reaches the static
 * SongPlayEnd with a GCHandle to this Player, which raises SongEnded. PlayPause, SeekToTime and
 * the getters work on the current stream, so PlayAudioFile must have created one first.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices;

namespace JalnoVan.Linux.Models
{
    public class Player
    {
        public delegate void SongEndedEventHandler();//Create a delegate/link to event
        public event SongEndedEventHandler SongEnded;//Create event

        /// <summary>
        /// Set by every constructor call, so it refers to the most recently created Player.
        /// </summary>
        public static Player current;
        private State _state;
        public int deviceID = -1;
        /// <summary>
        /// Zero means no stream exists yet; GetCurrentPlayingTime returns 0 in that case.
        /// </summary>
        public uint stream = 0;
        /// <summary>
        /// Whole seconds, truncated from the byte length; refreshed by PlayAudioFile and GetLength.
        /// </summary>
        public uint length = 0;
        public bool isDoP = false;
        public float volume;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable while the sync can
        /// still fire.
        /// </summary>
        public BASSFileProc _mySync;
        /// <summary>
        /// Allocated on the first successful stream creation and reused for every later stream.
        /// </summary>
        private GCHandle _handle;
        /// <summary>
        /// Methods in this class often write _state directly; the property adds no logic, so both
        /// paths have the same effect.
        /// </summary>
        public State state
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
            }
        }

        public Player()
        {
            Player.current = this;
            _mySync = SongPlayEnd;
            // Unknown tells PlayAudioFile there is no earlier stream to stop and free.
            state = State.Unknown;
            length = 0;
            stream = 0;
        }

        static void SongPlayEnd(uint handle, uint channel, uint data, IntPtr user)
        {
            // The user pointer is the GCHandle made in PlayAudioFile, whose Target is the Player
            // that owns the stream.
            GCHandle h = (GCHandle)user;
            var pl = h.Target as Player;
            pl.SongEnded();
        }

        /// <summary>
        /// Runs the actual work on a worker thread and waits for it, so the result is its outcome. An
        /// empty path only seeks the current stream to startTime.
        /// </summary>
        public bool PlayAudioFile(string audioFilePath, int startTime)
        {
            var result = true;

            // Wait blocks the caller until the worker finishes, so result and stream are final
            // before the volume is read.
            Task.Run(() =>
            {

                deviceID = (deviceID == 1) ? -1 : deviceID;
                // Runs on every call, including seeks with an empty path; its return value is not
                // checked.
                Bass.BASS_Init(deviceID, 44100u, 2u, 0u, IntPtr.Zero);

                if (audioFilePath != "")
                {
                    //Stop and free the current stream before creating a new one
                    if (state != State.Unknown)
                    {
                        Bass.BASS_ChannelStop(stream);
                        Bass.BASS_StreamFree(stream);
                        _state = State.Stopped;
                    }

                    // True after the block above, and also after Stop; BASS_Start resumes device
                    // output that Stop halted.
                    if (_state == State.Stopped)
                    {
                        Bass.BASS_Start();
                    }
                    
                    //Get the file extension for stream creation below
                    var fileExtension = audioFilePath.Split('\\').Last().Split('.').Last().ToUpper();

                    if (fileExtension == "APE")
                    {
                        stream = BassApe.BASS_APE_StreamCreateFile(audioFilePath, 0u, 0u, 2u);
                    }
                    else if(fileExtension == "DFF" || fileExtension == "DSF")
                    {
                        if(isDoP)
                        {
                            // A first DSD stream is opened only to read its sample rate; the
                            // device is then freed and re-initialised at that rate before the
                            // stream is opened again for playback.
                            stream = BassDsd.BASS_DSD_StreamCreateFile(audioFilePath, 0u, 0u, 1280u, 0u);
                            var info = Bass.BASS_ChannelGetInfo(stream);
                            Bass.BASS_Free();

                            if (Bass.BASS_Init(deviceID, info.freq, 16386u, 0u, IntPtr.Zero) == 0)
                            {
                                int err = Bass.BASS_ErrorGetCode();
                                Console.WriteLine("Error returned from DoP BASS_INIT. code={0}", err);
                            }

                            stream = BassDsd.BASS_DSD_StreamCreateFile(audioFilePath, 0u, 0u, 1280u, 0u);
                        }
                        else
                        {
                            stream = BassDsd.BASS_DSD_StreamCreateFile(audioFilePath, 0u, 0u, 2u, 0u);
                        }

                    }
                    else if (fileExtension == "WAV")
                    {
                        stream = Bass.BASS_StreamCreateFile(audioFilePath, 0u, 0u, 2u);
                    }
                    else if (fileExtension == "AAC" || fileExtension == "M4A")
                    {
                        stream = BassAac.BASS_AAC_StreamCreateFile(audioFilePath, 0u, 0u, 2u);
                    }
                    else if (fileExtension == "OPUS")
                    {
                        stream = BassOpus.BASS_OPUS_StreamCreateFile(audioFilePath, 0u, 0u, 2u);
                    }
                    else if (fileExtension == "MPC")
                    {
                        stream = BassMpc.BASS_MPC_StreamCreateFile(audioFilePath, 0u, 0u, 2u);
                    }
                    else if (fileExtension == "TTA")
                    {
                        stream = BassTta.BASS_TTA_StreamCreateFile(audioFilePath, 0u, 0u, 2u);
                    }
                    else if (fileExtension == "WV")
                    {
                        stream = BassWv.BASS_WV_StreamCreateFile(audioFilePath, 0u, 0u, 2u);
                    }
                    else if (fileExtension == "FLAC")
                    {
                        stream = BassFlac.BASS_FLAC_StreamCreateFile(audioFilePath, 0u, 0u, 2u);
                    }
                    else
                    {
                        stream = Bass.BASS_StreamCreateFile(audioFilePath, 0u, 0u, 2u);
                    }

                    if (stream != 0)
                    {
                        Console.WriteLine("stream create OK");
                        // Zero skips the seek; any other value in seconds is converted to a byte
                        // offset for this stream's format.
                        if (startTime != 0)
                        {
                            //Set start time
                            var startTimeBytes = Bass.BASS_ChannelSeconds2Bytes(stream, startTime);
                            // Overwritten by BASS_ChannelPlay below, so a failed seek alone does
                            // not make the method return false.
                            result = Bass.BASS_ChannelSetPosition(stream, startTimeBytes, 0u);
                        }

                        Bass.BASS_ChannelGetLength(stream, 0u); // length in Bytes
                        Convert.ToInt64(1);

                        ulong length_in_bytes = Bass.BASS_ChannelGetLength(stream, 0u); // length in Bytes

                        var s =  Bass.BASS_ChannelBytes2Seconds(stream, length_in_bytes); // the length in seconds                    
                        // For a 215.7-second file the byte length converts to 215.7 and the cast
                        // stores 215.
                        length = (uint)s;

                        try
                        {
                            // The handle lets the static SongPlayEnd callback find this Player
                            // again; one handle serves all of its streams.
                            if (!_handle.IsAllocated) _handle = GCHandle.Alloc(this);
                            // Registers SongPlayEnd on the new stream; an exception here is caught
                            // and only the BASS error code is read, and playback still goes ahead.
                            Bass.BASS_ChannelSetSync(stream, 1610612738u, 0u, _mySync, GCHandle.ToIntPtr(_handle));
                        }
                        catch
                        {
                            Bass.BASS_ErrorGetCode();
                        }

                        // Sets the return value whenever the stream was created; only success
                        // moves the state to Playing.
                        result = Bass.BASS_ChannelPlay(stream, false);
                        if (result == false)
                        {
                            int error = Bass.BASS_ErrorGetCode();
                        }
                        else
                        {
                            _state = State.Playing;
                        }

                        Bass.BASS_ChannelGetInfo(stream);

                    }
                    else
                    {
                        var error = Bass.BASS_ErrorGetCode();
                        Console.WriteLine("stream create error=" + error.ToString());
                        // Here stream is 0 and the method returns false.
                        result = false;
                    }
                }
                else
                {
                    var startTimeBytes = Bass.BASS_ChannelSeconds2Bytes(stream, startTime);
                    result = Bass.BASS_ChannelSetPosition(stream, startTimeBytes, 0u);
                }
            }).Wait();

            // Read after the worker finishes; -1 is only logged and leaves result as it was.
            volume = Bass.BASS_GetVolume();

            if(volume == -1)
            {
                int errCode = Bass.BASS_ErrorGetCode();
                Console.WriteLine("BASS_GetVolume error=" + errCode.ToString());
            }

            return result;
        }



        /// <summary>
        /// As async void it returns to the caller before the position is set, and the caller cannot
        /// observe failures, which are caught after reading the error code.
        /// </summary>
        public async void SeekToTime(int time)
        {
            ulong position = 0;
            // The byte offset is computed on the calling thread; only the set-position call runs
            // on the worker.
            position = Bass.BASS_ChannelSeconds2Bytes(stream, time);     
            await Task.Run(() =>
            {
                try
                {
                    Bass.BASS_ChannelSetPosition(stream, position, 0u);
                }
                catch
                {
                    Bass.BASS_ErrorGetCode();
                }
            });   
        }

        public int GetChannelBitrate()
        {
            // Returns 1 whatever the stream holds.
            return 1;
        }

        public uint GetLength()
        {
            // Recomputes from the current stream and also updates the cached length field.
            ulong byteLength = Bass.BASS_ChannelGetLength(stream, 0u);
            length = (uint)Bass.BASS_ChannelBytes2Seconds(stream, byteLength);
            return length;
        }

        public int GetCurrentPlayingTime()
        {
            if(stream == 0)
            {
                return 0;
            }
            ulong pos = Bass.BASS_ChannelGetPosition(stream, 0u);
            // Truncates to whole seconds, so 61.9 s of playback reports 61.
            int time = (int)Bass.BASS_ChannelBytes2Seconds(stream, pos);

            return time;
        }

        public void PlayPause()
        {
            // Only toggles between Playing and Paused; in Stopped or Unknown it does nothing.
            if (state == State.Playing)
            {
                Bass.BASS_ChannelPause(stream);
                _state = State.Paused;
            }
            else if(state == State.Paused)
            {
                Bass.BASS_ChannelPlay(stream, false);
                _state = State.Playing;
            }
        }

        public uint GetSamplerate()
        {
            return Bass.BASS_ChannelGetInfo(stream).freq;
        }
        
        public void Stop()
        {
            //Stop playback
            Bass.BASS_Stop();
            state = State.Stopped;
        }

    }
}
