namespace HttpTrace.Tests;

/// <summary>Secret-shaped values the tests send through the library.</summary>
internal static class Samples
{
    /// <summary>An unsigned JWT with iss=idp, sub=alice and exp=1700000000.</summary>
    public const string Jwt = "eyJhbGciOiJub25lIn0.eyJpc3MiOiJpZHAiLCJzdWIiOiJhbGljZSIsImV4cCI6MTcwMDAwMDAwMH0.c2lnbmF0dXJl";

    /// <summary>A 40-character API key, which text redaction must catch.</summary>
    public const string Opaque = "sk_live_4eC39HqLyjWDarjtT1zdp7dcAbCdEfGh";
}
