/*
 * Keeps the user's preferences in plain properties backed by fields, and the field initializers
 * are the defaults, so a key missing from the JSON keeps its default. Load reads the file, falls
 * back to defaults when it is missing, unreadable or malformed, records the path and normalizes.
 * Save normalizes again and writes back to that same path. Normalize is the one place values are
 * forced into range, so every instance Load returns and every file Save writes has passed through
 * it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WindowsPdf.Core;

/// <summary>The user's preferences, read from and written to a JSON file in the application data folder.</summary>
public sealed class AppSettings
{
    private string author = Environment.UserName;

    private string font = AnnotationLifting.DefaultFont;
    private float fontSize = 14f;

    private string zoom = ZoomChoices[0];

    private string ocrLanguage = TextRecognition.DefaultLanguage;

    private string ocrDevice = MarkClassifier.Auto;

    private string graphics = MarkClassifier.Auto;

    private string language = MarkClassifier.Auto;

    private bool autoCheckUpdates = true;
    private bool autoInstallUpdates = true;

    /// <summary>
    /// Left out of the JSON; it stays empty until Load sets it, and Save checks for that.
    /// </summary>
    [JsonIgnore] public string FilePath { get; private set; } = "";

    /// <summary>
    /// The settings in `directory` (the application data folder by default), or defaults — a file that is missing or unreadable is quietly replaced by them rather than
    /// reported.
    /// </summary>
    public static AppSettings Load(string? directory = null)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), WordPack.AppFolder);
        var file = Path.Combine(directory, WordPack.SettingsFile);
        AppSettings? loaded = null;
        try
        {
            // A file holding just a JSON null deserializes to null and also ends in defaults
            // below. Exceptions other than the three caught propagate.
            if (File.Exists(file)) loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file));
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            loaded = null;
        }
        loaded ??= new AppSettings();
        // The path is set even when defaults were used, so the first Save creates the file where
        // Load looked.
        loaded.FilePath = file;
        loaded.Normalize();
        return loaded;
    }

    /// <summary>Puts a value a hand-edited or a defaults file left bare back within what the settings dialog could have chosen.</summary>
    public void Normalize()
    {
        // The null guard matters because a JSON null overrides the non-null default.
        Author = (Author ?? "").Trim();
        if (Author.Length > 80) Author = Author[..80];
        if (string.IsNullOrWhiteSpace(DefaultFont)) DefaultFont = AnnotationLifting.DefaultFont;
        // The pattern also rejects NaN, since NaN fails both comparisons; values such as 3.9 or
        // 250 become 14.
        if (DefaultFontSize is not (>= 4 and <= 200)) DefaultFontSize = 14f;
        // The zoom must match a choice exactly, including case, because array Contains uses
        // default string equality.
        if (!ZoomChoices.Contains(DefaultZoom)) DefaultZoom = ZoomChoices[0];
        if (string.IsNullOrWhiteSpace(OcrLanguage)) OcrLanguage = TextRecognition.DefaultLanguage;
        // OcrDevice accepts Neural but not GPU, and Graphics the reverse; anything else, null
        // included, becomes Auto.
        if (OcrDevice is not (MarkClassifier.Auto or MarkClassifier.CPU or MarkClassifier.Neural)) OcrDevice = MarkClassifier.Auto;
        if (Graphics is not (MarkClassifier.Auto or MarkClassifier.CPU or MarkClassifier.GPU)) Graphics = MarkClassifier.Auto;
        // A Language longer than 12 characters is reset to Auto.
        if (string.IsNullOrWhiteSpace(Language) || Language.Length > 12) Language = MarkClassifier.Auto;
    }

    public string Author { get => author; set => author = value; }
    public string DefaultFont { get => font; set => font = value; }
    public float DefaultFontSize { get => fontSize; set => fontSize = value; }

    /// <summary>The zooms a document can open at: fit to width, fit to page, or a percentage.</summary>
    public static readonly string[] ZoomChoices = [Loc.FitWidth, Loc.FitPage, "50%", "75%", global::WindowsPdf.Core.ZoomFactor.FormatPercent(1), "125%", "150%", "200%"];

    /// <summary>The font sizes offered for the default font size.</summary>
    public static readonly string[] FontSizes =
    [
        Messages.Messages.FontSizeChoice1(), Messages.Messages.FontSizeChoice2(), Messages.Messages.FontSizeChoice3(), Messages.Messages.FontSizeChoice4(),
        Messages.Messages.FontSizeChoice5(), Messages.Messages.FontSizeChoice6(), Messages.Messages.FontSizeChoice7(), Messages.Messages.FontSizeChoice8(),
        Messages.Messages.FontSizeChoice9(), Messages.Messages.FontSizeChoice10(), Messages.Messages.FontSizeChoice11(), Messages.Messages.FontSizeChoice12(),
        Messages.Messages.FontSizeChoice13(), Messages.Messages.FontSizeChoice14()
    ];

    public string DefaultZoom { get => zoom; set => zoom = value; }
    public string OcrLanguage { get => ocrLanguage; set => ocrLanguage = value; }
    public string OcrDevice { get => ocrDevice; set => ocrDevice = value; }
    public string Graphics { get => graphics; set => graphics = value; }
    public string Language { get => language; set => language = value; }
    public bool AutoCheckUpdates { get => autoCheckUpdates; set => autoCheckUpdates = value; }
    public bool AutoInstallUpdates { get => autoInstallUpdates; set => autoInstallUpdates = value; }

    /// <summary>The zoom a document opens at, as a factor — null when the settings hold one of the two fit modes, which only the viewport can compute.</summary>
    public double? ZoomFactor => DefaultZoom.EndsWith('%') && double.TryParse(DefaultZoom.TrimEnd('%'), out var percent) ? percent / 100 : null;

    /// <summary>
    /// Writes the settings where Load found them, returning whether they were written; a failure to write is not reported here.
    /// </summary>
    public bool Save()
    {
        // Normalizing first means the file never holds an out-of-range value, even one set
        // directly through a property.
        Normalize();
        // An instance made with new rather than through Load has no path and is never written.
        if (FilePath.Length == 0) return false;
        // Only I/O and access failures turn into false; any other exception reaches the caller.
        try
        {
            // Creates the folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }
}
