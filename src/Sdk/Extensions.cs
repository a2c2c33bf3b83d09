/*
 * Small helpers: JSON text via Newtonsoft, the SHA-256 of UTF-8 text as uppercase hex, and an int
 * read as milliseconds.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

#nullable enable
namespace Plugin.Sdk.Extensions;

public static class Extensions
{
    public static string ToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);

    /// <summary>The SHA-256 hash of the UTF-8 text, in hex.</summary>
    public static string ToSha256Hash(this string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// For example, 250.Milliseconds() is a quarter of a second.
    /// </summary>
    public static TimeSpan Milliseconds(this int value) => TimeSpan.FromMilliseconds(value);
}
