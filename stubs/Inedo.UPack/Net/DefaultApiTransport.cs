// Stand-in for Inedo.UPack, which is not served here.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Inedo.UPack.Net
{
    public sealed class DefaultApiTransport
    {
        public string UserAgent { get; set; }

        internal async Task<Stream> GetStreamAsync(Uri uri, bool useDefaultCredentials)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.UserAgent = this.UserAgent;
            request.UseDefaultCredentials = useDefaultCredentials;
            var response = await request.GetResponseAsync();
            return response.GetResponseStream();
        }
    }
}
