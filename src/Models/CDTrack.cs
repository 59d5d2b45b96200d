namespace JalnoVan.Linux.Models
{
    /// <summary>
    /// One ripped track: title, number, performer, length in seconds and output file.
    /// </summary>
    public class CDTrack
    {
        public CDTrack(string title, string number, string performer, string length, string fileName)
        {
            Title = title;
            Number = number;
            Performer = performer;
            Length = length;
            FileName = fileName;
        }

        public string Title { get; set; }
        public string Number { get; set; }
        public string Performer { get; set; }
        public string Length { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// The disc being ripped: each track's title, length and pregap in CD frames (1/75 s).
    /// </summary>
    public struct CDAlbum
    {
        public string[] tracks;
        public uint[] lengths;
        public uint[] gaps;
    }
}
