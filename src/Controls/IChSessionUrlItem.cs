using ValvoVia.Sockets;

namespace Drabedex.Controls
{
    /// <summary>
    /// One entry of the recent-session list that the remote URL box offers: a session URL ("ssh://user@host",
    /// "ab://folder/entry", ...). The box shows the scheme in its address-type list and the rest as its text.
    /// </summary>
    public class IChSessionUrlItem
    {
        public string Url { get; }
        public string UrlScheme => IChUrlScheme.GetScheme(Url);
        public string Address
        {
            get
            {
                int iSchemeEnd = Url.IndexOf("://");
                return (iSchemeEnd < 0) ? Url : Url.Substring(iSchemeEnd + 3);
            }
        }

        public IChSessionUrlItem(string strUrl)
        {
            Url = strUrl ?? string.Empty;
        }

        public override string ToString()
        {
            return Address;
        }
    }
}
