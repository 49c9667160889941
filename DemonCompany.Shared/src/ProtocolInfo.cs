namespace DemonCompany.Shared;

/// <summary>Current version of the JSON coordinator wire protocol.</summary>
public static class ProtocolInfo
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// Only an exact version match is accepted, so newer versions are rejected too.
    /// </summary>
    public static bool IsSupported(int version) => version == CurrentVersion;
}
