namespace SoldeRio;

/// <summary>
/// A phone book entry. Key is the normalized number, which is also the name of the contact's
/// registry subkey.
/// </summary>
internal sealed record ContactEntry(string Key, string Name, string Number)
{
    /// <summary>
    /// The label for the person, "Name (Nummer)", e.g. "Anna (0301234)". An entry whose name is
    /// only its number, as for an unknown caller, shows the number once.
    /// </summary>
    public string Display =>
        string.IsNullOrWhiteSpace(Name) || Name.Trim() == Number.Trim() ? Number.Trim() : $"{Name.Trim()} ({Number.Trim()})";
}
