using PhoneNumbers;

namespace SoldeRio;

internal static class CallerLocation
{
    private static readonly PhoneNumberUtil Util = PhoneNumberUtil.GetInstance();
    private static readonly Locale German = new("de", "DE");

    /// <summary>
    /// The place of a number in German from libphonenumber's offline geocoder, numbers without a
    /// country code read as German: "Berlin" for 030…, the country for a foreign number, e.g.
    /// "Frankreich" for +33…. Null when nothing is known or the number does not parse.
    /// </summary>
    public static string? Describe(string number)
    {
        try
        {
            // With the user region DE a foreign number gives its country, a German one its area.
            string description = PhoneNumberOfflineGeocoder.GetInstance()
                .GetDescriptionForNumber(Util.Parse(number, "DE"), German, "DE");
            return string.IsNullOrWhiteSpace(description) ? null : description;
        }
        catch (NumberParseException)
        {
            return null;
        }
    }
}
