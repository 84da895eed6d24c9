// Stand-in for the Flurl.Http.Newtonsoft package (not served): UseNewtonsoft() makes every Flurl
// client serialize JSON with Newtonsoft.Json instead of System.Text.Json.
using Flurl.Http;
using Flurl.Http.Configuration;
using Newtonsoft.Json;

namespace Flurl.Http.Newtonsoft;

public class NewtonsoftJsonSerializer : ISerializer
{
    private readonly JsonSerializerSettings? _settings;

    public NewtonsoftJsonSerializer(JsonSerializerSettings? settings = null) => _settings = settings;

    public string Serialize(object obj) => JsonConvert.SerializeObject(obj, _settings);

    public T Deserialize<T>(string s) => JsonConvert.DeserializeObject<T>(s, _settings)!;

    public T Deserialize<T>(Stream stream)
    {
        using var reader = new StreamReader(stream);
        return Deserialize<T>(reader.ReadToEnd());
    }
}

public static class FlurlNewtonsoftExtensions
{
    /// <summary>Sets Newtonsoft.Json as the JSON serializer of all clients in the cache.</summary>
    public static IFlurlClientCache UseNewtonsoft(this IFlurlClientCache cache, JsonSerializerSettings? settings = null) =>
        cache.WithDefaults(builder => builder.Settings.JsonSerializer = new NewtonsoftJsonSerializer(settings));
}
