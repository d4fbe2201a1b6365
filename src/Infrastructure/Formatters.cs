/*
 * Turns byte counts, rates, durations and file names into display strings. Sizes divide by 1024 up
 * to TB and show one decimal. RoundForDisplay repeats the same unit search, so a stored number
 * equals the text shown for it. Durations use localized unit labels.
 */
using System.Globalization;
using System.IO;
using HuggingFaceDownloader.Localization;

namespace HuggingFaceDownloader.Infrastructure;

public static class Formatters
{
    private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB" };
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string FormatSize(long bytes)
    {
        if (bytes == 0)
            return "0 B";

        double size = bytes;
        int unitIndex = 0;

        // The loop stops at TB, so 5 PB shows as 5120.0 TB; 1536 bytes gives 1.5 KB.
        while (size >= 1024 && unitIndex < SizeUnits.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        // Values under 1024, negatives included, print as whole bytes with no decimal.
        return unitIndex == 0
            ? $"{bytes} B"
            : $"{size.ToString("F1", Inv)} {SizeUnits[unitIndex]}";
    }

    /// <summary>
    /// The cast to long drops fractions of a byte per second before formatting.
    /// </summary>
    public static string FormatSpeed(double bytesPerSecond)
        => bytesPerSecond <= 0 ? "—" : FormatSize((long)bytesPerSecond) + "/s";

    /// <summary>Rounds a byte count to one decimal of its display unit, so
    /// the value matches what <see cref="FormatSize"/> shows.</summary>
    public static long RoundForDisplay(long bytes)
        => bytes > 0 ? (long)RoundForDisplay((double)bytes) : 0;

    /// <summary>Fractional form, used for transfer rates.</summary>
    public static double RoundForDisplay(double bytes)
    {
        if (bytes <= 0)
            return 0;

        double size = bytes;
        int unitIndex = 0;
        while (size >= 1024 && unitIndex < SizeUnits.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        if (unitIndex == 0)
            return bytes;

        // This is one tenth of the unit in bytes. For example, 1,600,000 bytes lands in MB, so pow
        // is 104857.6. The quotient 15.26 rounds to 15, giving 1,572,864 bytes, which FormatSize
        // shows as 1.5 MB.
        double pow = (1L << (10 * unitIndex)) / 10.0;
        return Math.Round(bytes / pow) * pow;
    }

    public static string FormatEta(TimeSpan remaining)
    {
        // Negative spans show a dash instead of a duration.
        if (remaining.TotalSeconds < 0)
            return "—";
        return FormatDuration(remaining);
    }

    public static string FormatDuration(TimeSpan t)
    {
        var h = LocalizationService.Instance["Unit.H"];
        var m = LocalizationService.Instance["Unit.Min"];
        var s = LocalizationService.Instance["Unit.Sec"];
        // Hours are not wrapped into days, so 26 hours prints as 26 hours, 00 minutes, 00 seconds;
        // spans under a second print as 0 seconds.
        if (t.TotalHours >= 1)
            return $"{(int)t.TotalHours} {h} {t.Minutes:D2} {m} {t.Seconds:D2} {s}";
        if (t.TotalMinutes >= 1)
            return $"{(int)t.TotalMinutes} {m} {t.Seconds:D2} {s}";
        return $"{(int)t.TotalSeconds} {s}";
    }

    public static string GetFileType(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Unlisted extensions fall back to their uppercased text, so .pt becomes PT, and a name
        // with no extension shows a dash.
        return ext switch
        {
            ".gguf" => "GGUF",
            ".safetensors" => "SafeTensors",
            ".bin" => "BIN",
            ".json" => "JSON",
            ".md" => "MD",
            ".txt" => "TXT",
            ".tokenizer" or ".tokenizer.json" or ".tokenizer_config.json" => "Tokenizer",
            ".model" => "Model",
            ".onnx" => "ONNX",
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" => "Image",
            ".py" => "Python",
            ".yaml" or ".yml" => "YAML",
            "" => "—",
            _ => ext.TrimStart('.').ToUpperInvariant()
        };
    }
}
