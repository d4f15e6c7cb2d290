/*
 * Checks the config reader's private GetProperties through reflection: every Key=Value line is
 * read, and a key given twice keeps its later value.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CFWebSocketProxy;
using Xunit;

public class ConfigParserTests
{
    [Fact]
    public void ReadsEveryKeyValueLineAndTheLastOfARepeatedKey()
    {
        string path = Path.GetTempFileName();
        // The text mixes CRLF and LF line ends and holds a blank line and a bracketed header; only
        // the Host and Port values are asserted.
        File.WriteAllText(path, "Host=127.0.0.1\r\n\r\n[proxy]\nPort=8611\nPort=8612\n");
        MethodInfo getProperties = typeof(ConfigParser).GetMethod("GetProperties", BindingFlags.NonPublic | BindingFlags.Static);
        Dictionary<string, string> properties = (Dictionary<string, string>)getProperties.Invoke(null, new object[] { path });
        File.Delete(path);

        Assert.Equal("127.0.0.1", properties["Host"]);
        // Port appears as 8611 and then 8612, so the later line is expected to win.
        Assert.Equal("8612", properties["Port"]);
    }
}
