/*
 * Holds a radio station's display name and stream address; the parameterless constructor sets both
 * to empty strings rather than leaving them null.
 */
namespace JalnoVan.Linux.Models
{
    public class Radio
    {
        public string Name
        {
            get;
            set;
        }
        public string Url
        {
            get;
            set;
        }

        public Radio()
        {
            Name = "";
            Url = "";
        }

        public Radio(string n,string u)
        {
            Name = n;
            Url = u;
        }
    }
}
