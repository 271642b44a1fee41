/*
 * Reads the email claim from a token's payload, returning an empty string when decoding fails or
 * no email is present.
 */
using JWTDecoder;

namespace QuaviRa.Launcher;

public class JwtUtils
{
    private class TokenFormat
    {
        public string email;
    }

    public static string EmailFromToken(string token)
    {
        try
        {
            var tf = Decoder.DecodePayload<TokenFormat>(token);
            return tf.email ?? "";
        }
        catch
        {
            return "";
        }
    }
}
