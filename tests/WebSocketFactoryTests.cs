/*
 * Checks that the factory builds a socket whose url prints back exactly as the address passed in.
 */
using NativeWebSocket;
using Xunit;

public class WebSocketFactoryTests
{
    [Fact]
    public void CreateInstanceGivesAWebSocketForTheUrl()
    {
        WebSocket socket = WebSocketFactory.CreateInstance("ws://localhost:3310/room");

        Assert.Equal("ws://localhost:3310/room", socket.url.ToString());
    }
}
