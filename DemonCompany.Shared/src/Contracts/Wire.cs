using Newtonsoft.Json;

namespace DemonCompany.Shared.Contracts;

/// <summary>
/// The one JSON form of every message, journal and persisted state. The text is deterministic, since
/// receipt fingerprints and the roster hash hash it.
/// </summary>
public static class Wire
{
    // Replace keeps default lists from being doubled by a decode (MatchOptions' Moons, Selection, Products).
    private static readonly JsonSerializerSettings Settings = new()
    {
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        DateParseHandling = DateParseHandling.DateTimeOffset,
        Formatting = Formatting.None,
    };

    public static string Encode<T>(T value) => JsonConvert.SerializeObject(value, Settings);

    public static T Decode<T>(string text) =>
        JsonConvert.DeserializeObject<T>(text, Settings) ?? throw new JsonSerializationException("Empty message.");

    public static T Clone<T>(T value) => Decode<T>(Encode(value));
}
