/*
 * Builds a WebSocket for the given url and returns it unchanged.
 */
namespace NativeWebSocket
{
    public static class WebSocketFactory
    {
        public static WebSocket CreateInstance(string url)
        {
            return new WebSocket(url);
        }
    }
}
