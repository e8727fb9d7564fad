/*
 * Plain data classes that System.Text.Json fills from a JSON Web Key set, mapping each short JSON
 * field name onto a property.
 */
namespace Sellerix.Purchases.Common.Models.Apple;

using System.Text.Json.Serialization;

public class JwkModel
{
    [JsonPropertyName("kty")]
    public string Kty { get; set; }

    [JsonPropertyName("kid")]
    public string Kid { get; set; }

    [JsonPropertyName("use")]
    public string Use { get; set; }

    [JsonPropertyName("alg")]
    public string Alg { get; set; }

    [JsonPropertyName("n")]
    public string N { get; set; }

    [JsonPropertyName("e")]
    public string E { get; set; }
}

public class AppleJwkSet
{
    /// <summary>
    /// The default! only silences nullability warnings, so Keys stays null when the JSON lacks a
    /// keys field.
    /// </summary>
    [JsonPropertyName("keys")]
    public JwkModel[] Keys { get; set; } = default!;
}
