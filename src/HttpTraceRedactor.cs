using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calravex.BranchAuth.Diagnostics;

/// <summary>
/// The single place secret material is redacted in HTTP diagnostics.
/// <para>
/// Every function here is a pure string transform.
/// Anything unrecognised is left alone rather than guessed at — a false "redacted"
/// marker in a genuine application log would destroy more information than it protects.
/// </para>
/// </summary>
public static partial class HttpTraceRedactor
{
    /// <summary>Replacement for credential material such as passwords and client secrets.</summary>
    public const string Redacted = "[redacted]";

    private static readonly string[] SecretWords =
    [
        "secret", "password", "passwd", "pwd", "apikey", "privatekey", "clientassertion",
        "masterkey", "connectionstring", "credential", "codeverifier",
        "authorization", "cookie", "signature", "salt",
    ];

    private static readonly HashSet<string> SecretHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cookie", "Set-Cookie", "Proxy-Authorization", "X-Vault-Token",
        "X-Api-Key", "Api-Key", "X-Auth-Token",
    };

    // Claims worth keeping from a bearer token when reporting failures. We do not parse
    // arbitrary custom claims; these are the ones with operational meaning.
    private static readonly string[] TokenClaims =
        ["iss", "aud", "client_id", "sub", "scope", "companyId", "branchId", "exp"];

    // Headers with no confidentiality. Everything else is length-bounded and scanned.
    private static readonly HashSet<string> PlainHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content-Type", "Content-Length", "Accept", "Accept-Encoding", "Accept-Language",
        "Host", "User-Agent", "Date", "Server", "Transfer-Encoding", "Connection",
        "Cache-Control", "Pragma", "Vary", "Expires", "traceparent", "tracestate",
        "Request-Id", "Retry-After", "X-Forwarded-For", "X-Forwarded-Proto",
        "X-Forwarded-Host", "Content-Encoding",
    };

    /// <summary>True for header and field names that carry credential material.</summary>
    public static bool IsSecretName(string name)
    {
        // Normalizing makes "Client-Secret", "client_secret" and "clientSecret" all compare as
        // "clientsecret".
        var n = Normalize(name);
        // "code" is the OAuth2 authorization code and "refresh_token" likewise.
        if (n == "code" || n == "refreshtoken")
        {
            return true;
        }
        // Substring match, so any name containing a secret word counts, for example "dbpassword"
        // or "xsignaturev2".
        return SecretWords.Any(w => n.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>True for names that deterministically identify a credential artifact.</summary>
    public static bool IsTokenName(string name)
    {
        var n = Normalize(name);
        // "tokentype" is excluded because token_type values such as "Bearer" are not credentials.
        return n.EndsWith("token", StringComparison.Ordinal) && n != "tokentype";
    }

    /// <summary>
    /// Replace a bearer/JWT string with a stable, non-secret token identifier.
    /// Unlike an opaque redaction placeholder this lets users correlate retries which
    /// silently switched identity, while exposing only public claims and a SHA-256
    /// prefix of the token bytes.
    /// </summary>
    public static string DescribeToken(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return "[token: empty]";
        }
        if (IsRedactedMarker(token))
        {
            return token;
        }

        // Fingerprint is the first 8 hex digits of SHA-256 over the UTF-8 token, lowercased so it
        // fits MarkerPattern. The same token always gives the same id, so retries can be
        // correlated.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..8].ToLowerInvariant();
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return $"[token #{digest}]";
        }

        try
        {
            using var document = JsonDocument.Parse(Base64UrlDecode(parts[1]));
            var sb = new StringBuilder("[token #").Append(digest);
            foreach (var claim in TokenClaims)
            {
                if (document.RootElement.TryGetProperty(claim, out var value))
                {
                    sb.Append(' ').Append(claim).Append('=');
                    // A numeric exp is rendered as UTC ISO time, and a non-numeric exp falls
                    // through to Flatten. GetInt64 on a fractional exp throws FormatException,
                    // which the catch below turns into the bare fingerprint.
                    sb.Append(claim == "exp" && value.ValueKind == JsonValueKind.Number
                        ? DateTimeOffset.FromUnixTimeSeconds(value.GetInt64()).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                        : Flatten(value));
                }
            }
            return sb.Append(']').ToString();
        }
        // A payload that is JSON but not an object throws InvalidOperationException from
        // TryGetProperty, and is likewise described by its fingerprint alone.
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or InvalidOperationException)
        {
            return $"[token #{digest}]";
        }
    }

    // ---- inspected HTTP headers ---------------------------------------------

    /// <summary>Redact an Authorization header while retaining scheme and token identity.</summary>
    public static string RedactAuthorization(string value)
    {
        var space = value.IndexOf(' ', StringComparison.Ordinal);
        if (space > 0 && value[..space].Equals("Bearer", StringComparison.OrdinalIgnoreCase))
        {
            // Surrounding whitespace is trimmed so "Bearer  abc" fingerprints the same as "Bearer
            // abc".
            return "Bearer " + DescribeToken(value[(space + 1)..].Trim());
        }
        // For a non-Bearer scheme, only the scheme name is kept. A value with no space, or one
        // starting with a space, becomes just the marker.
        return space > 0 ? value[..space] + " " + Redacted : Redacted;
    }

    /// <summary>Redact all header values in SDK-controlled inspection text.</summary>
    public static string RedactHeaders(IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers)
    {
        var pairs = new List<string>();
        foreach (var (name, values) in headers)
        {
            var value = string.Join(", ", values);
            if (name.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
            {
                // An Authorization value whose part after the scheme is already a marker is kept,
                // so a header redacted earlier is not fingerprinted a second time.
                value = IsRedactedMarker(AfterScheme(value)) ? value : RedactAuthorization(value);
            }
            else if (SecretHeaders.Contains(name) || IsSecretName(name) || IsTokenName(name))
            {
                value = Redacted;
            }
            else if (!PlainHeaders.Contains(name))
            {
                // Unlisted headers are scanned for token-shaped text rather than dropped, so
                // non-secret values stay readable.
                value = RedactText(value);
            }
            pairs.Add(name + ": " + value);
        }
        return string.Join("; ", pairs);
    }

    /// <summary>
    /// Render a URI for a log without its userinfo and with its query string redacted.
    /// The userinfo is a credential, and the query string is where OAuth2/OIDC services
    /// put authorization codes and tokens (RFC 6749 clause 4.1.2, and the usual
    /// introspect/logout endpoints).
    /// </summary>
    public static string RedactUrl(Uri? uri)
    {
        if (uri is null)
        {
            return "";
        }
        if (!uri.IsAbsoluteUri)
        {
            // A relative URI has no userinfo, so only its query needs redaction.
            return RedactQuery(uri.OriginalString);
        }
        var query = uri.Query;
        // Userinfo is not among the requested components, so it never reaches the output.
        var path = uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
        return string.IsNullOrEmpty(query) ? path : path + RedactQuery(query);
    }

    /// <summary>Redact the query string of a path-and-query string, keeping the path intact.</summary>
    public static string RedactQuery(string pathAndQuery)
    {
        var q = pathAndQuery.IndexOf('?', StringComparison.Ordinal);
        if (q < 0)
        {
            return pathAndQuery;
        }
        // Empty segments produced by "&&" are dropped, so the rebuilt query can be shorter than
        // the input.
        var pairs = pathAndQuery[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(RedactPair);
        return pathAndQuery[..(q + 1)] + string.Join('&', pairs);
    }

    /// <summary>
    /// Redact a string-like HTTP body and truncate at a deterministic character count.
    /// </summary>
    public static string RedactBody(string? contentType, string body, int maxChars)
    {
        if (string.IsNullOrEmpty(body))
        {
            return body;
        }
        // Whatever is in the body, a secret must not survive and an unreadable one
        // must not crash diagnostics.
        try
        {
            return RedactBodyCore(contentType, body, maxChars);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // An exception type classifies the failure without copying the input it came from.
            return $"[body not available: {ex.GetType().Name}]";
        }
    }

    private static string RedactBodyCore(string? contentType, string body, int maxChars)
    {
        var ct = contentType?.ToLowerInvariant() ?? "";
        string redacted;
        // A JSON-looking body is parsed as JSON whatever its declared type. The sniff only checks
        // the first non-space character.
        if (ct.Contains("json", StringComparison.Ordinal) || LooksLikeJson(body))
        {
            redacted = RedactJson(body);
        }
        else if (ct.Contains("x-www-form-urlencoded", StringComparison.Ordinal))
        {
            redacted = string.Join('&', body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(RedactPair));
        }
        else
        {
            redacted = RedactText(body);
        }

        // Truncation happens after redaction, so a cut can never expose half of an unredacted
        // secret. The count names the characters dropped, for example "…[truncated 120 chars]".
        return redacted.Length > maxChars
            ? redacted[..maxChars] + $"…[truncated {redacted.Length - maxChars} chars]"
            : redacted;
    }

    /// <summary>
    /// True for a content type the configured inspector does not understand. This is a
    /// positive allow-list: command output, Office documents, archives and vendor types
    /// are still binary even when their name does not contain <c>binary</c>.
    /// </summary>
    public static bool IsBinary(string? contentType)
    {
        var ct = contentType?.ToLowerInvariant() ?? "";
        if (ct.Length == 0)
        {
            // An empty content type is inspected as text, not skipped as binary.
            return false;
        }
        return !ct.StartsWith("text/", StringComparison.Ordinal)
               && !ct.Contains("json", StringComparison.Ordinal)
               && !ct.Contains("xml", StringComparison.Ordinal)
               && !ct.Contains("x-www-form-urlencoded", StringComparison.Ordinal)
               && !ct.Contains("javascript", StringComparison.Ordinal)
               && !ct.Contains("problem", StringComparison.Ordinal);
    }

    /// <summary>
    /// True for the output of this class's redaction, so a value that has already been
    /// processed is not processed again. A placeholder is short and contains no base64 —
    /// which is exactly what separates, say, a hex token id from an opaque secret.
    /// </summary>
    public static bool IsRedactedMarker(string value)
        => value == Redacted
           || (MarkerPattern().IsMatch(value) && !value.Contains("eyJ", StringComparison.Ordinal)
               && !OpaquePattern().Matches(value).Any(m => !IsSafeOpaque(m.Value)));

    /// <summary>
    /// Matches only this class's own token output: "[token: empty]", or "[token #" plus eight
    /// lowercase hex digits, optional claims without brackets, and "]".
    /// </summary>
    [GeneratedRegex(@"^\[token(: empty| #[0-9a-f]{8}( [^\[\]]*)?)\]$", RegexOptions.CultureInvariant)]
    private static partial Regex MarkerPattern();

    /// <summary>Remove a bearer/auth scheme prefix without otherwise interpreting its value.</summary>
    private static string AfterScheme(string value)
    {
        var space = value.IndexOf(' ', StringComparison.Ordinal);
        return space > 0 ? value[(space + 1)..].Trim() : value;
    }

    /// <summary>
    /// Best-effort scan of free text for token-shaped material. Used for unstructured
    /// bodies and for query strings carrying tokens.
    /// </summary>
    public static string RedactText(string text)
    {
        // JWTs are described first. Their "[token #…]" output has no 32-char run, so the opaque
        // pass that follows leaves it alone.
        var masked = JwtPattern().Replace(text, m => DescribeToken(m.Value));
        return OpaquePattern().Replace(masked, m => IsSafeOpaque(m.Value) ? m.Value : Redacted);
    }

    // ---- internals ------------------------------------------------------------

    private static string RedactJson(string body)
    {
        try
        {
            var node = JsonNode.Parse(body);
            // A literal JSON "null" parses to a null node and is returned as it is.
            return node is null ? body : RedactNode(node, null)?.ToJsonString() ?? "null";
        }
        catch (JsonException)
        {
            // An error response advertising JSON but emitting HTML or prose must not be
            // returned verbatim — it is the response that most often carries the credential.
            return RedactText(body);
        }
    }

    private static JsonNode? RedactNode(JsonNode node, string? name)
    {
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied to a list first, because assigning obj[key] while enumerating
                // the object would invalidate the enumerator.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    var next = RedactNode(obj[key]!, key);
                    // A node is reassigned only when redaction produced a new one. An unchanged
                    // node is already attached to this parent and is kept as it is.
                    if (!ReferenceEquals(obj[key], next))
                    {
                        obj[key] = next;
                    }
                }
                return obj;
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                {
                    // Array elements inherit the parent's property name, so every string in
                    // "passwords": [...] is redacted.
                    var next = RedactNode(arr[i]!, name);
                    if (!ReferenceEquals(arr[i], next))
                    {
                        arr[i] = next;
                    }
                }
                return arr;
            // A secret name takes precedence over a token name. For example, "authorization_token"
            // is fully redacted rather than fingerprinted.
            case JsonValue v when v.TryGetValue<string>(out var s):
                if (name is not null && IsSecretName(name))
                {
                    return JsonValue.Create(Redacted);
                }
                if (name is not null && IsTokenName(name))
                {
                    return JsonValue.Create(DescribeToken(s));
                }
                var masked = RedactText(s);
                return masked == s ? node : JsonValue.Create(masked);
            default:
                // A scalar that is not a string is kept, unless it sits under a
                // secret-bearing name.
                return node is not null && name is not null && IsSecretName(name)
                    ? JsonValue.Create(Redacted)
                    : node;
        }
    }

    private static string RedactPair(string pair)
    {
        var eq = pair.IndexOf('=', StringComparison.Ordinal);
        if (eq < 0)
        {
            return pair;
        }
        // The name and value are unescaped so that encoded names such as "client%5Fsecret" are
        // still recognised. The original encoded name is kept in the output.
        var name = Uri.UnescapeDataString(pair[..eq].Replace('+', ' '));
        var value = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        if (IsSecretName(name))
        {
            // The value is replaced inside the original encoded text, so the name part stays
            // byte-for-byte intact.
            return pair[..eq] + "=" + Redacted;
        }
        // "assertion" carries a signed JWT (a client or grant assertion), so it is described like
        // a token rather than passed through.
        if (IsTokenName(name) || name.Equals("assertion", StringComparison.OrdinalIgnoreCase))
        {
            return pair[..eq] + "=" + DescribeToken(value);
        }
        // The value is re-escaped after text redaction. A pass-through value may therefore come
        // back encoded differently from its input.
        return pair[..eq] + "=" + Uri.EscapeDataString(RedactText(value));
    }

    private static bool LooksLikeJson(string body)
    {
        var trimmed = body.TrimStart();
        return trimmed.Length > 0 && (trimmed[0] == '{' || trimmed[0] == '[');
    }

    /// <summary>
    /// True for long random-looking values that are safe to leave in a log because they
    /// are identifiers, not secrets: GUIDs, dotted names with short segments and
    /// slash-separated paths with short segments. A '+' or '=' marks standard base64, whose
    /// alphabet also holds '/', so such a value is a secret and not a path.
    /// </summary>
    private static bool IsSafeOpaque(string value)
        => Guid.TryParse(value, out _)
           || (value.Contains('.', StringComparison.Ordinal)
               && !value.Contains('=', StringComparison.Ordinal)
               && value.Length < 80
               && value.Split('.', StringSplitOptions.None).All(s => s.Length < 24))
           || (value.Contains('/', StringComparison.Ordinal)
               && !value.Contains('=', StringComparison.Ordinal)
               && !value.Contains('+', StringComparison.Ordinal)
               && value.Split('/', StringSplitOptions.None).All(s => s.Length < 20));

    private static string Normalize(string name)
    {
        var chars = new char[name.Length];
        var n = 0;
        foreach (var ch in name)
        {
            if (char.IsLetterOrDigit(ch))
            {
                chars[n++] = char.ToLowerInvariant(ch);
            }
        }
        return new string(chars, 0, n);
    }

    private static string Flatten(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => string.Join(',', value.EnumerateArray().Select(Flatten)),
        JsonValueKind.String => value.GetString() ?? "",
        _ => value.GetRawText(),
    };

    private static byte[] Base64UrlDecode(string text)
    {
        var normal = text.Replace('-', '+').Replace('_', '/');
        // Pads with '=' to a multiple of 4. For example, length 10 gives (4 - 2) % 4 = 2 pads, and
        // length 8 gives (4 - 0) % 4 = 0.
        return Convert.FromBase64String(normal.PadRight(normal.Length + (4 - normal.Length % 4) % 4, '='));
    }

    [GeneratedRegex(@"eyJ[A-Za-z0-9_\-]{5,}\.[A-Za-z0-9_\-]{5,}\.[A-Za-z0-9_\-]*", RegexOptions.CultureInvariant)]
    private static partial Regex JwtPattern();

    /// <summary>
    /// Opaque run: 32 or more base64/base64url characters (dots allowed) plus up to two '=' pads.
    /// The lookbehind and lookahead stop a match from starting or ending inside a longer run, so a
    /// 40-char key is matched whole or not at all.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9+/_\-.])[A-Za-z0-9+/_\-.]{32,}={0,2}(?![A-Za-z0-9+/_\-])", RegexOptions.CultureInvariant)]
    private static partial Regex OpaquePattern();
}
