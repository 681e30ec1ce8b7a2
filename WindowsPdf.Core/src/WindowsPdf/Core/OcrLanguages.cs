/*
 * Maps OCR language codes to readable labels and back, so a picker can show "Name (code)" while
 * the engine gets only the code. Display and Code undo each other for every listed code, because
 * Code reads whatever sits inside the final parentheses. IsComplexScript scans recognised text for
 * characters in fixed ranges: one such character makes it true, and empty text gives false.
 */
using System.Collections.Generic;
using System.Linq;

namespace WindowsPdf.Core;

/// <summary>Friendly names/display/parsing for OCR language codes.</summary>
public static class OcrLanguages
{
    /// <summary>
    /// The default comparer is case-sensitive, so "SWE" is not found and Display returns it
    /// unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> s_names = new()
    {
        [""] = "Auto-detect", ["ara"] = "Arabic", ["chi_sim"] = "Chinese (Simplified)", ["chi_tra"] = "Chinese (Traditional)", ["swe"] = "Swedish", ["heb"] = "Hebrew",
        ["spa"] = "Spanish", ["fra"] = "French (OCR model)", ["deu"] = "German (OCR model)", ["ita"] = "Italian", ["por"] = "Portuguese",
        ["nld"] = "Dutch", ["rus"] = "Russian", ["jpn"] = "Japanese", ["kor"] = "Korean", ["pol"] = "Polish", ["tur"] = "Turkish",
        ["hin"] = "Hindi", ["ben"] = "Bengali", ["tam"] = "Tamil", ["tel"] = "Telugu", ["mar"] = "Marathi", ["guj"] = "Gujarati",
        ["kan"] = "Kannada", ["mal"] = "Malayalam", ["ori"] = "Odia", ["pan"] = "Punjabi", ["tha"] = "Thai", ["vie"] = "Vietnamese",
        ["ind"] = "Indonesian", ["msa"] = "Malay", ["ukr"] = "Ukrainian", ["ces"] = "Czech", ["ell"] = "Greek", ["hun"] = "Hungarian",
        ["ron"] = "Romanian", ["bul"] = "Bulgarian", ["srp"] = "Serbian (Cyrillic)", ["hrv"] = "Croatian", ["ekk"] = "Estonian",
        ["lav"] = "Latvian", ["lit"] = "Lithuanian", ["slv"] = "Slovenian", ["slk"] = "Slovak", ["nor"] = "Norwegian",
        ["dan"] = "Danish", ["fin"] = "Finnish", ["isl"] = "Icelandic",
    };

    /// <summary>The code of the system's own language, such as "deu" under German.</summary>
    public static string SystemTag => System.Globalization.CultureInfo.CurrentUICulture.ThreeLetterISOLanguageName;

    /// <summary>
    /// An unlisted code comes back bare, with no parentheses, so Code later returns it trimmed.
    /// </summary>
    public static string Display(string code) => s_names.TryGetValue(code, out var n) ? $"{n} ({code})" : code;
    /// <summary>
    /// Takes the last pair of parentheses because some names carry their own: "French (OCR model)
    /// (fra)" yields "fra", not "OCR model".
    /// </summary>
    public static string Code(string display) { var l = display.LastIndexOf('('); var r = display.LastIndexOf(')'); return l < 0 || r <= l ? display.Trim() : display[(l + 1)..r]; }
    /// <summary>True if the text is in a script (Arabic/Hebrew/Thai/Devanagari …) whose correct spelling depends on
    /// joining forms, diacritics and contextual shaping that an overlaid prose-OCR line cannot reproduce.</summary>
    public static bool IsComplexScript(string text) => text.Any(c => (c >= 0x0590 && c <= 0x08FF) || (c >= 0x0900 && c <= 0x0DFF)
                                                                  || (c >= 0x0E00 && c <= 0x109F) || (c >= 0x1780 && c <= 0x17FF) || (c >= 0xFB1D && c <= 0xFEFC));
}
