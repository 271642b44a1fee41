// Stand-in for the JWTDecoder package (not served here): reads a JWT's payload without checking
// its signature. A malformed token throws.
using System;
using System.Text;
using Newtonsoft.Json;

namespace JWTDecoder;

public static class Decoder
{
    public static T DecodePayload<T>(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
            throw new FormatException("A JWT has three parts separated by dots.");

        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
    }
}
