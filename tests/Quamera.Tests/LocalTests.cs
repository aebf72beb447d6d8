/*
 * Checks client rules that need no server: the texts Billing derives from parsed JSON, the
 * fallback order of ApiException messages, DeviceId persistence, and the WAV header from
 * WavWriter. The DeviceId test reads and writes the real per-user settings file.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Quamera;
using Xunit;

namespace Quamera.Tests;

/// <summary>The rules under the jobs: subscription texts, error messages, local state, WAV header.</summary>
public sealed class LocalTests
{
    /// <summary>
    /// The period end is noon UTC, so its local date stays 14 January in time zones from UTC-12 to
    /// UTC+11.
    /// </summary>
    private static Billing Parse(string limits, string usage) => JsonSerializer.Deserialize<Billing>(
        $$"""{"plan": {"name": "Про"}, "limits": {{limits}}, "usage": {{usage}}, "period_end": "2027-01-14T12:00:00Z"}""",
        JsonSerializerOptions.Web)!;

    [Fact]
    public void Subscription_texts_for_a_low_a_roomy_and_an_uncapped_plan()
    {
        // 270.9 floors to 270, and 270.9/300 gives 0.903. The plan counts as low because 29.1
        // remaining is within 300/10 = 30.
        var low = Parse("""{"processed_minutes": 300}""", """{"processed_minutes": 270.9, "remaining_minutes": 29.1}""");
        Assert.Equal("Про", low.Plan.Name);
        Assert.Equal("14 января", low.PeriodEndText);
        Assert.Equal("270 из 300 мин", low.UsageText);
        Assert.Equal(0.903, low.UsageFraction, 3);
        Assert.True(low.IsLow);

        // 287.5 remaining is above 30, so the plan is not low, and 12.5 floors to 12.
        var roomy = Parse("""{"processed_minutes": 300}""", """{"processed_minutes": 12.5, "remaining_minutes": 287.5}""");
        Assert.Equal("12 из 300 мин", roomy.UsageText);
        Assert.False(roomy.IsLow);

        // 320/300 is clamped to 1.
        var over = Parse("""{"processed_minutes": 300}""", """{"processed_minutes": 320, "remaining_minutes": 0}""");
        Assert.Equal(1, over.UsageFraction);

        // A null limits object means no cap: the text drops "из", the fraction is 0 and the plan
        // is never low.
        var uncapped = Parse("null", """{"processed_minutes": 42.7}""");
        Assert.Null(uncapped.Limits);
        Assert.Equal("42 мин", uncapped.UsageText);
        Assert.Equal(0, uncapped.UsageFraction);
        Assert.False(uncapped.IsLow);
    }

    [Fact]
    public void ApiException_message_is_the_detail_else_the_body_else_the_status()
    {
        Assert.Equal("Код истёк", new ApiException(410, """{"detail": "Код истёк"}""").Message);
        Assert.Equal("Bad Gateway", new ApiException(502, "Bad Gateway").Message);
        // A JSON object without a string "detail" falls back to the raw body.
        Assert.Equal("""{"error": "x"}""", new ApiException(400, """{"error": "x"}""").Message);
        Assert.Equal("HTTP 503", new ApiException(503, "").Message);
    }

    [Fact]
    public void DeviceId_is_generated_once_saved_and_read_back()
    {
        var id = LocalStore.DeviceId;
        Assert.Matches(new Regex("^WIN-[0-9A-F]{12}$"), id);
        Assert.Equal(id, LocalStore.DeviceId);

        // The id is saved in Quamera\settings.json under the local application data folder.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quamera", "settings.json");
        Assert.Equal(id, JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path))!.DeviceId);
    }

    [Fact]
    public void Wav_header_gives_sizes_and_rates()
    {
        // 16,000 samples of 16-bit mono make 32,000 data bytes plus a 44-byte header. The RIFF
        // size field is the total length minus 8, which is 32,036, and the byte rate is 16,000 × 2
        // = 32,000.
        var wav = WavWriter.Wav(new short[16000], 16000);
        Assert.Equal(44 + 32000, wav.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(32036, BitConverter.ToInt32(wav, 4));
        Assert.Equal(1, BitConverter.ToInt16(wav, 22));      // mono
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));  // sample rate
        Assert.Equal(32000, BitConverter.ToInt32(wav, 28));  // byte rate
        Assert.Equal(16, BitConverter.ToInt16(wav, 34));     // bits per sample
        Assert.Equal(32000, BitConverter.ToInt32(wav, 40));  // data size
    }
}
