namespace JalnoVan.Linux.Models
{
    /// <summary>
    /// An output device as the preference dialog lists it, in BASS's device order.
    /// </summary>
    public class AudioDevice
    {
        public AudioDevice(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// An entry of the preference dialog's Bookmarks tab, which this platform keeps hidden.
    /// </summary>
    public class Bookmark
    {
    }
}
