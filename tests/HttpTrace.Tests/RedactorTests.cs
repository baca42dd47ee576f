using Calravex.BranchAuth.Diagnostics;

namespace HttpTrace.Tests;

/// <summary>Job 6: the redactor's rules for tokens, names, URLs and bodies.</summary>
public sealed class RedactorTests
{
    [Fact]
    public void Authorization_DescribesBearerTokens_CutsOtherSchemes_AndLeavesMarkers()
    {
        Assert.Matches(@"^Bearer \[token #[0-9a-f]{8} iss=idp sub=alice exp=2023-11-14T22:13:20Z\]$",
            HttpTraceRedactor.RedactAuthorization("Bearer " + Samples.Jwt));
        Assert.Equal("Basic [redacted]", HttpTraceRedactor.RedactAuthorization("Basic dXNlcjpwYXNz"));
        Assert.Equal("Authorization: Bearer [token #0123abcd]",
            HttpTraceRedactor.RedactHeaders([new("Authorization", ["Bearer [token #0123abcd]"])]));
        Assert.False(HttpTraceRedactor.IsRedactedMarker("[token #0123abcd sub=" + Samples.Opaque + "]"));

        // A fractional exp cannot be read as seconds, so only the fingerprint is kept.
        Assert.Matches(@"^\[token #[0-9a-f]{8}\]$",
            HttpTraceRedactor.DescribeToken("eyJhbGciOiJub25lIn0.eyJzdWIiOiJib2IiLCJleHAiOjEuNX0.c2lnbmF0dXJl"));
        Assert.Equal("[token: empty]", HttpTraceRedactor.DescribeToken(""));
        // A payload that is JSON but not an object is fingerprinted too, not thrown on.
        Assert.Matches(@"^Bearer \[token #[0-9a-f]{8}\]$", HttpTraceRedactor.RedactAuthorization("Bearer abcde.WzFd.xyz"));
    }

    [Fact]
    public void NamesHeadersAndUrls_RedactSecretsAndDescribeTokens()
    {
        Assert.True(HttpTraceRedactor.IsSecretName("Client-Secret"));
        Assert.True(HttpTraceRedactor.IsSecretName("code"));
        Assert.False(HttpTraceRedactor.IsSecretName("user"));
        Assert.True(HttpTraceRedactor.IsTokenName("id_token"));
        Assert.False(HttpTraceRedactor.IsTokenName("token_type"));

        Assert.Equal("Cookie: [redacted]; X-Note: key [redacted]; Accept: " + Samples.Opaque,
            HttpTraceRedactor.RedactHeaders([
                new("Cookie", ["session=abc"]),
                new("X-Note", ["key " + Samples.Opaque]),
                new("Accept", [Samples.Opaque]),
            ]));
        Assert.Matches(@"^https://host/p\?access_token=\[token #[0-9a-f]{8}\]&q=1$",
            HttpTraceRedactor.RedactUrl(new Uri("https://u:pw@host/p?access_token=abc&q=1")));
        Assert.Equal("/p?client%5Fsecret=[redacted]", HttpTraceRedactor.RedactQuery("/p?client%5Fsecret=s3"));
    }

    [Fact]
    public void Bodies_AreRedactedByTheirShape()
    {
        Assert.Equal("{\"passwords\":[\"[redacted]\",\"[redacted]\"],\"pin\":{\"secret\":\"[redacted]\"},\"note\":\"[redacted]\"}",
            HttpTraceRedactor.RedactBody("application/json",
                "{\"passwords\":[\"a\",\"b\"],\"pin\":{\"secret\":5},\"note\":\"" + Samples.Opaque + "\"}", 1000));
        Assert.Equal("<html>key [redacted]</html>",
            HttpTraceRedactor.RedactBody("application/json", "<html>key " + Samples.Opaque + "</html>", 1000));
        Assert.Equal("grant_type=password&password=[redacted]&refresh_token=[redacted]",
            HttpTraceRedactor.RedactBody("application/x-www-form-urlencoded", "grant_type=password&password=pw&refresh_token=rt", 1000));

        const string kept = "3f2504e0-4f89-11d3-9a0c-0305e82c3301 service.internal.example.cluster.local /api/v1/branches/12345/accounts";
        Assert.Equal(kept + " [redacted]", HttpTraceRedactor.RedactText(kept + " " + Samples.Opaque));
        // Standard base64 holds '/' too, so a key with short slash-cut parts is still a secret.
        Assert.Equal("key [redacted]", HttpTraceRedactor.RedactText("key k3J9/aB+q7/xZ1mN0pQ/rS8tU2vW/yZ4bC6dE8fG1h="));

        Assert.True(HttpTraceRedactor.IsBinary("image/png"));
        Assert.False(HttpTraceRedactor.IsBinary("application/problem+json"));
        Assert.False(HttpTraceRedactor.IsBinary(null));
    }
}
