/*
 * Holds one track row: a title, an optional subtitle, the linked Track and the audio file path,
 * with a fresh Guid per instance. GetToolTip returns the path, or null when the path is empty.
 */
using System;
using System.Reactive;
using ReactiveUI;

namespace JalnoVan.Linux.Models
{
    public class TrackItem
    {
        /// <summary>
        /// Each instance gets a new Guid, so two items with the same title and file still differ by
        /// Id.
        /// </summary>
        public Guid Id { get; private set; } = Guid.NewGuid();

        public string TrackTitle
        {
            get; set;
        }

        public string? SubTitle
        {
            get; set;
        }

        public Track track = null;

        public string trackAudioFile;


        public TrackItem(string trackTitle, string subTitle, Track tr, string _trackAudioFile)
        {
            this.TrackTitle = trackTitle;
            this.SubTitle = subTitle;
            this.track = tr;
            this.trackAudioFile = _trackAudioFile;
        }

        public TrackItem()
        {
            // Leaves track null and the path empty, so GetToolTip returns null for such an item.
            this.TrackTitle = "";
            this.SubTitle = "";
            this.trackAudioFile = "";
        }

        public string GetToolTip()
        {
            if (this.trackAudioFile == "")
            {
                return null;
            }
            else
            {
                return this.trackAudioFile;
            }
        }
    }
}
