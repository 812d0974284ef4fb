/*
 * Holds whether source IDs are written and the prefix placed before the number; Validate rejects a
 * null prefix, one longer than 16 characters, or one containing CR, LF or tab.
 */
using System.Globalization;

namespace Velrivia.WallsExchange;

public sealed class SourceIdOptions
{
    public bool Enabled { get; set; } = true;
    public string Prefix { get; set; } = "Zallelor:";

    public void Validate()
    {
        if (Prefix is null || Prefix.Length > 16 ||
            Prefix.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0)
        {
            throw new InvalidOperationException(
                "Source ID marker must be plain text up to 16 characters long.");
        }
    }

    public string Value(long id)
    {
        Validate();
        return Prefix + id.ToString(CultureInfo.InvariantCulture);
    }
}
