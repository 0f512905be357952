// STAND-IN. The string table these calls read is not in the source tree. Each StringAtNN() returns its own
// name (e.g. "StringAt31"), not the text it stood for; no text is written here for any entry.

namespace Resources;

internal static class StringTable
{
    internal static string StringAt24() => "StringAt24";
    internal static string StringAt31() => "StringAt31";
    internal static string StringAt87() => "StringAt87";
    internal static string StringAt88() => "StringAt88";
    internal static string StringAt89() => "StringAt89";
    internal static string StringAt90() => "StringAt90";
    internal static string StringAt91() => "StringAt91";
    internal static string StringAt92() => "StringAt92";
    internal static string StringAt93() => "StringAt93";
}
