/*
 * Computes a hex MD5 fingerprint of a file and reversibly scrambles strings, and builds a password
 * pair on top of the string pair. EncodeString XORs each character with the key's low bytes and
 * Base64-encodes the UTF-8 result, and DecodeString undoes this. EncodePassword appends a tag
 * derived from the username to the password and scrambles the result with a key derived from that
 * same tag. DecodePassword rebuilds the key and tag, unscrambles, and strips the tag.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace QuaviRa.Launcher;

public class SecurityUtils
{
    private const string Key1 = "KEY1_PLACEHOLDER";
    private const string Key2 = "KEY2_PLACEHOLDER";
    private const string Key3 = "KEY3_PLACEHOLDER";
    private const string Key4 = "KEY4_PLACEHOLDER";

    public static string CalculateMD5(string filename, MD5? md5 = null)
    {

        // In LAN mode every file yields the fixed marker "---" and the file is never opened.
        if (Configuration.IsLan)
        {
            // LAN mode: skip integrity check.
            return "---";
        }

        var fileInfo = new FileInfo(filename);
        md5 ??= MD5.Create();
        using var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 512);
        // Files up to 1 MiB are hashed whole. Larger files hash only their first and last 512 KiB
        // joined into a 1 MiB buffer; for example, a 3 MiB file hashes bytes 0–524287 and then
        // bytes 2621440–3145727, so bytes between those ranges do not affect the result.
        if (fileInfo.Length <= 1024 * 1024)
        {
            byte[] buffer = md5.ComputeHash(fs);
            // The output is lowercase hex with no separators, so the 16 hash bytes become 32
            // characters.
            return BitConverter.ToString(buffer).Replace("-", string.Empty).ToLowerInvariant();
        }
        var buffer0 = new byte[1024 * 512];
        fs.Read(buffer0, 0, 1024 * 512);
        byte[] array = new byte[1024 * 512];
        fs.Seek(-1024 * 512, SeekOrigin.End);
        fs.Read(array, 0, 1024 * 512);
        byte[] array2 = new byte[1024 * 1024];
        Array.Copy(buffer0, 0, array2, 0, 1024 * 512);
        Array.Copy(array, 0, array2, 1024 * 512, 1024 * 512);
        byte[] buffer2 = md5.ComputeHash(array2);
        return BitConverter.ToString(buffer2).Replace("-", string.Empty).ToLowerInvariant();
    }

    public static string EncodeString(string str, string key)
    {
        if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(key))
            return "";

        string texts = "";
        for (int i = 0; i < str.Length; i++)
        {
            char code = str[i];
            for (int j = 0; j < key.Length; j++)
                code = (char)((byte)code ^ (byte)key[j]);
            texts += code;
        }

        // Characters 128–255 become two UTF-8 bytes each, so DecodeString must read the bytes back
        // as UTF-8 to recover them.
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(texts));
    }

    public static string DecodeString(string str, string key)
    {
        if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(key))
            return string.Empty;

        // Encoding.Default is UTF-8 on .NET Core and later, which matches the encoding used by
        // EncodeString.
        str = System.Text.Encoding.Default.GetString(Convert.FromBase64String(str));
        string texts = "";
        // This applies the same low-byte XOR as EncodeString, written as a fold seeded with the
        // character. Because XOR is its own inverse, DecodeString(EncodeString(s, k), k) returns s
        // for characters below 256.
        for (int i = 0; i < str.Length; i++)
            texts += (char)key.Aggregate((int)str[i], (current, keyChar) => (ushort)((byte)current ^ (byte)keyChar));

        return texts;
    }

    /// <summary>
    /// The parameters are (username, password), the reverse of EncodePassword's (password,
    /// username). The tag comes from the username alone, so both sides derive the same tag and the
    /// same key.
    /// </summary>
    public static string DecodePassword(string username, string password)
    {
        string texts = SecurityUtils.EncodeString(username, Key1);
        // An empty username makes the tag empty, and string.Replace throws ArgumentException on an
        // empty old value. Replace removes every occurrence of the tag, not only the one
        // EncodePassword appended.
        return SecurityUtils.DecodeString(password, SecurityUtils.EncodeString(Key2, Key3 + texts + Key4)).Replace(texts, "");
    }
    public static string EncodePassword(string password, string username)
    {
        return SecurityUtils.EncodeString(password + SecurityUtils.EncodeString(username, Key1), SecurityUtils.EncodeString(Key2, Key3 + SecurityUtils.EncodeString(username, Key1) + Key4));
    }

}
