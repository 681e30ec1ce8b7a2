/*
 * Where the settings live: the folder under the application data folder and the file in it.
 */
namespace WindowsPdf.Core;

internal static class WordPack
{
    public const string AppFolder = "WindowsPdf";
    public const string SettingsFile = "settings.json";
}
