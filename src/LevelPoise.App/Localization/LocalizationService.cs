using System.Globalization;
using System.Windows;

namespace LevelPoise.App.Localization;

/// <summary>
/// The texts of the current language, from the <c>Localization/Strings.{culture}.xaml</c>
/// dictionary merged into the application's resources, where <c>{DynamicResource key}</c> finds
/// them too.
/// </summary>
public static class LocalizationService
{
    private static ResourceDictionary? _strings;

    /// <summary><c>ja-JP</c> or <c>en-US</c>; empty until a language is loaded.</summary>
    public static string CurrentCulture { get; private set; } = string.Empty;

    public static event EventHandler? CultureChanged;

    /// <summary>
    /// The text of <paramref name="key"/> formatted with <paramref name="args"/>; a key with no
    /// text shows as itself in brackets. The first call before any <see cref="SetCulture"/> loads
    /// the system's language, so start-up failures can still be told.
    /// </summary>
    public static string L(string key, params object[] args)
    {
        if (_strings is null)
        {
            SetCulture(PreferredCultureForSystem());
        }
        return _strings![key] is string text
            ? string.Format(CultureInfo.InvariantCulture, text, args)
            : string.Format(CultureInfo.InvariantCulture, AppConstants.Language.MissingKeyFormat, key);
    }

    /// <summary>
    /// Puts the language's dictionary in place of the previous one, so every bound text switches
    /// at once.
    /// </summary>
    public static void SetCulture(string culture)
    {
        var strings = new ResourceDictionary
        {
            Source = new Uri(string.Format(CultureInfo.InvariantCulture, AppConstants.Language.StringsPathFormat,
                typeof(LocalizationService).Assembly.GetName().Name, culture), UriKind.Relative),
        };
        var merged = Application.Current.Resources.MergedDictionaries;
        var previous = merged.FirstOrDefault(dictionary =>
            dictionary.Source?.OriginalString.Contains(AppConstants.Language.StringsPathMarker, StringComparison.Ordinal) == true);
        if (previous is not null)
        {
            merged.Remove(previous);
        }
        merged.Add(strings);
        _strings = strings;

        CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
        CultureChanged?.Invoke(null, EventArgs.Empty);
    }

    public static bool IsSupported(string? culture) =>
        culture is AppConstants.Language.Japanese or AppConstants.Language.English;

    /// <summary>Japanese when the system's UI language is Japanese, otherwise English.</summary>
    public static string PreferredCultureForSystem() =>
        CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == AppConstants.Language.JapaneseLanguageCode
            ? AppConstants.Language.Japanese
            : AppConstants.Language.English;
}
