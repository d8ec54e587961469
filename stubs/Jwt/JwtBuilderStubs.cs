// Stand-in: JWT 9.0.3, the only version of the JWT package served here, lacks SystemTextSerializer,
// JwtBuilder.WithJsonSerializer and JwtBuilder.Encode(payload), which JwtTokenHandler calls.
// This small replacement is compiled into the library and hands each of them on to JWT 9.0.3.
using System.Text.Json;

namespace JWT.Serializers
{
    public class SystemTextSerializer : IJsonSerializer
    {
        public string Serialize(object obj) => JsonSerializer.Serialize(obj);

        // Claims read into a dictionary keep numbers as numbers, so that the validator can read "exp" and "nbf"
        public object Deserialize(Type type, string json) => type == typeof(Dictionary<string, object>)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!.ToDictionary(p => p.Key, p => p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetDouble() : (object)p.Value)
            : JsonSerializer.Deserialize(json, type)!;
    }
}

namespace JWT.Builder
{
    public static class JwtBuilderStubExtensions
    {
        public static JwtBuilder WithJsonSerializer(this JwtBuilder builder, IJsonSerializer serializer) => builder.WithSerializer(serializer);

        public static string Encode<T>(this JwtBuilder builder, T payload)
        {
            // A property without a value adds no claim: an "exp" of null would make the token unreadable
            foreach (var property in typeof(T).GetProperties())
            {
                if (property.GetValue(payload) is object value)
                    builder.AddClaim(property.Name, value);
            }
            return builder.Encode();
        }
    }
}
