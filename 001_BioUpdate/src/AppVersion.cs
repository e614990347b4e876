static class AppVersion
{
    internal const string Version = "2.50.0.4";

    static internal string MayorMinor { get { return ExtractMayorMinorVersion(AppVersion.Version); } }

    static internal string ExtractMayorMinorVersion(string strFrom)
    {
        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(strFrom, @"^\d{1,}\.\d{1,}");
        if (match.Success)
        {
            return match.Value;
        }

        // An input not starting with digits, a dot and digits, such as "v2.5", gives an empty
        // string.
        return "";
    }
}
