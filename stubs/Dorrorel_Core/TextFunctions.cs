// Stand-in for the Dorrorel_Core framework's text helpers: only the one AldaNix logs with.
using System.Text;

namespace Dorrorel_Core.Functions;

public static class TextFunctions
{
    /// <summary>
    /// Printable ASCII bytes stay as they are; every other byte becomes a hex escape such as \x0D.
    /// </summary>
    public static string ByteArrayToMixAscii(byte[] bytes)
    {
        var text = new StringBuilder();
        foreach (var b in bytes)
        {
            if (b >= 0x20 && b < 0x7F)
                text.Append((char)b);
            else
                text.Append($"\\x{b:X2}");
        }
        return text.ToString();
    }
}
