using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Caldevel.Settings;

public static partial class SettingsStore
{
    /// <summary>
    /// Writes the header values (the uploader's token) encrypted for the current Windows user
    /// with DPAPI, so they never stand in the settings file as plain text; reading decrypts them.
    /// </summary>
    public sealed class ProtectedHeadersConverter : JsonConverter<Dictionary<string, string>>
    {
        public override Dictionary<string, string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(ref reader, options) ?? new();
            return stored.ToDictionary(
                header => header.Key,
                header => Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(header.Value), null, DataProtectionScope.CurrentUser)),
                StringComparer.OrdinalIgnoreCase);
        }

        public override void Write(Utf8JsonWriter writer, Dictionary<string, string> value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            foreach (var (name, text) in value)
            {
                writer.WriteString(name, Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser)));
            }
            writer.WriteEndObject();
        }
    }
}
