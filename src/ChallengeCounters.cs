/*
 * Tallies blocked frames, blocked requests and answered responses for the captcha vendor's hosts
 * into fixed buckets, each capped at 10000, and Summary renders them as text. Family decides
 * whether a URL belongs to the vendor. The enum order is load-bearing: RequestBlocked picks a
 * bucket by offset, and the counts array and Summary index by enum value.
 */
using System;

/// <summary>Timer-free accounting for the on-screen challenge counters.
/// Each counter is clamped and can be read back as plain text; no window,
/// WebView, or clock is involved.</summary>
public sealed class ChallengeCounters
{
    public enum Bucket
    {
        FrameVendorBlocked, FrameOtherBlocked, SdkBlocked, AssetBlocked,
        ApiBlocked, OtherVendorBlocked, Response2xx, Response4xxExcept403,
        Response5xx, Response403Ambiguous
    }

    /// <summary>
    /// One slot per bucket, indexed by the enum's default 0-based values.
    /// </summary>
    readonly int[] counts = new int[Enum.GetValues(typeof(Bucket)).Length];

    public void Reset() { Array.Clear(counts, 0, counts.Length); }

    void Add(Bucket hit)
    {
        int b = (int)hit; // bounded: a long spam session clamps, never overflows
        if (counts[b] < 10000) counts[b]++;
    }

    /// <summary>Vendor family of a candidate location; 0 means "not a known vendor
    /// candidate that matched a block endpoint".</summary>
    static int Family(string raw)
    {
        // Only absolute https URLs on the default port without user info qualify. Hosts are
        // matched exactly and ordinally, with any other subdomain of the vendor's domain falling
        // to 4.
        Uri u;
        if (raw == null || raw.Length > 8192 || !Uri.TryCreate(raw, UriKind.Absolute, out u) ||
            u.Scheme != "https" || u.UserInfo.Length != 0 || !u.IsDefaultPort) return 0;
        switch (u.IdnHost)
        {
            case "js.hcaptcha.com": return 1;
            case "newassets.hcaptcha.com": case "assets.hcaptcha.com": return 2;
            case "api.hcaptcha.com": case "api2.hcaptcha.com": case "hcaptcha.com": return 3;
            default:
                if (!u.IdnHost.EndsWith(".hcaptcha.com", StringComparison.Ordinal)) return 0;
                break;
        }
        return 4; // other first-party hCaptcha location
    }

    public void FrameBlocked(string raw)
    {
        Add(Family(raw) != 0 ? Bucket.FrameVendorBlocked : Bucket.FrameOtherBlocked);
    }

    public void RequestBlocked(string raw)
    {
        int f = Family(raw);
        // Example: family 3 gives bucket 4, ApiBlocked; family 1 gives 2, SdkBlocked.
        if (f != 0) Add((Bucket)(f + 1)); // SdkBlocked..OtherVendorBlocked follow the frame pair
    }

    public void Response(string raw, int code)
    {
        if (Family(raw) == 0) return;
        if (code == 403) { Add(Bucket.Response403Ambiguous); return; } // before the 4xx range
        // Non-vendor URLs and codes outside these ranges, such as 301, count nowhere.
        if (code >= 200 && code < 300) Add(Bucket.Response2xx);
        else if (code >= 400 && code < 500) Add(Bucket.Response4xxExcept403);
        else if (code >= 500 && code < 600) Add(Bucket.Response5xx);
    }

    public string Summary()
    {
        string[] lines = new string[counts.Length];
        // One line per bucket in enum order, e.g. "SdkBlocked: 3".
        foreach (Bucket b in Enum.GetValues(typeof(Bucket))) lines[(int)b] = b + ": " + counts[(int)b];
        return string.Join(Environment.NewLine, lines);
    }
}
