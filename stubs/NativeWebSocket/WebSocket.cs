// Stand-in for the NativeWebSocket library (no registry serves it): only the constructor that
// WebSocketFactory calls, keeping the url.
using System;

namespace NativeWebSocket
{
    public class WebSocket
    {
        public Uri url;

        public WebSocket(string url)
        {
            this.url = new Uri(url);
        }
    }
}
