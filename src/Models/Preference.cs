using System.Collections.Generic;
using System.Xml.Serialization;


namespace JalnoVan.Linux.Models
{
    /// <summary>
    /// User preferences as plain properties that XmlSerializer can read and write.
    /// </summary>
    public class Preference
    {

        private bool _dop = false;

        private bool _isArtworkShown = true;
        /// <summary>
        /// -1 matches Player's default deviceID.
        /// </summary>
        private int _deviceID = -1;
        private string _albumFontSize;
        private string _trackFontSize;
        private string _defaultAlbumList;


        /// <summary>
        /// Chooses whether DSD files are played as DoP.
        /// </summary>
        public bool dop
        {
            get;
            set;
        }


        public bool isArtworkShown
        {
            get { return _isArtworkShown; }
            set { _isArtworkShown = value; }
        }

        //Audio device
        public int deviceID
        {
            get { return _deviceID; }
            set { _deviceID = value; }
        }

        //Album Font Size
        public string albumFontSize
        {
            get;
            set;
        }

        //Track Font Size
        public string trackFontSize
        {
            get;
            set;
        }

        //Default Album List
        public string defaultAlbumList
        {
            get;
            set;
        }

        //Classes
        public bool classes
        {
            get;
            set;
        }

    }
}
