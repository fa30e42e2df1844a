// Stand-in for Inedo.UPack, which is not served here.
using System;

namespace Inedo.UPack.Net
{
    public sealed class UniversalFeedEndpoint
    {
        public UniversalFeedEndpoint(string url, bool useDefaultCredentials)
        {
            this.Uri = new Uri(url, UriKind.Absolute);
            this.UseDefaultCredentials = useDefaultCredentials;
        }

        internal Uri Uri { get; }
        internal bool UseDefaultCredentials { get; }
    }
}
