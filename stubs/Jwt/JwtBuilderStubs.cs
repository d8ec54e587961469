// Stand-in: JWT 9.0.3, the only version of the JWT package served here, lacks SystemTextSerializer,
// JwtBuilder.WithJsonSerializer and JwtBuilder.Encode(payload), which JwtTokenHandler calls.
// This small replacement is compiled into the library and hands each of them on to JWT 9.0.3.
using System.Text.Json;

namespace JWT.Serializers
{
    public class SystemTextSerializer : IJsonSerializer
    {
        public string Serialize(object obj) => JsonSerializer.Serialize(obj);

        public object Deserialize(Type type, string json) => JsonSerializer.Deserialize(json, type)!;
    }
}

namespace JWT.Builder
{
    public static class JwtBuilderStubExtensions
    {
        public static JwtBuilder WithJsonSerializer(this JwtBuilder builder, IJsonSerializer serializer) => builder.WithSerializer(serializer);

        public static string Encode<T>(this JwtBuilder builder, T payload)
        {
            foreach (var property in typeof(T).GetProperties())
            {
                builder.AddClaim(property.Name, property.GetValue(payload));
            }
            return builder.Encode();
        }
    }
}
