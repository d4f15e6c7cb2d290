/*
 * Checks the proxy's framing, LEN;TYPE;clientId[;body]: how a message is written, and how parsing
 * splits a read into whole messages plus a leftover kept for the next read.
 */
using System.Collections;
using System.Linq;
using CFWebSocketProxy;
using Xunit;

public class ProxyMessageTests
{
    private static string[] Messages(object[] parsed)
    {
        return ((ArrayList)parsed[1]).Cast<ProxyMessage>().Select(m => m.getClientId() + ":" + m.getMessage()).ToArray();
    }

    [Fact]
    public void FramesCarryTheirLengthAndAreParsedWholeOrKeptForTheNextRead()
    {
        // LEN counts the characters after its own semicolon: "1;abc" is 5, and "2;abc;{x:1}" is
        // 2+4+5 = 11.
        Assert.Equal("5;1;abc", new ProxyMessage(ProxyMessage.ONCONNECT, "abc").ToString());
        Assert.Equal("11;2;abc;{x:1}", new ProxyMessage(ProxyMessage.ONMESSAGE, "abc", "{x:1}").ToString());

        object[] two = ProxyMessage.parseProxyMessages("7;3;a;{b}7;3;c;{d}");
        // Slot 0 holds the unparsed rest, which is null when the input ends exactly on a frame
        // boundary.
        Assert.Null(two[0]);
        Assert.Equal(new[] { "a:{b}", "c:{d}" }, Messages(two));

        object[] cut = ProxyMessage.parseProxyMessages("7;3;a;{b}7;3;c;");
        // After "7;" only "3;c;" (4 of 7) is present, so the whole remainder, length prefix
        // included, comes back to be put before the next read.
        Assert.Equal("7;3;c;", cut[0]);
        Assert.Equal(new[] { "a:{b}" }, Messages(cut));
        Assert.Equal(new[] { "c:{d}" }, Messages(ProxyMessage.parseProxyMessages(cut[0] + "{d}")));

        // "3;4;a" is a close with no body and gives an empty message, and "9;3;c;{d;e}" keeps the
        // semicolon inside its 9-character body; written back, each message is expected to show
        // only type and id.
        object[] parsed = ProxyMessage.parseProxyMessages("3;4;a9;3;c;{d;e}");
        Assert.Equal(new[] { "a:", "c:{d;e}" }, Messages(parsed));
        Assert.Equal(new[] { "3;4;a", "9;3;c" }, ((ArrayList)parsed[1]).Cast<ProxyMessage>().Select(m => m.ToString()).ToArray());
    }
}
