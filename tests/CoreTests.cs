/*
 * Unit tests fix, by hand-worked cases, the pure arithmetic and text handling of the mod's core,
 * with no game objects involved. They cover how spawn counts and intervals scale and round, how a
 * fractional share carries between calls, which events count, and how the clear count is written
 * and read. They also cover how scaling settings are clamped, normalised and encoded to one line
 * of text and back.
 */
using DaltaVio.Core;
using Xunit;

public class ProgressionTests
{
    [Theory]
    [InlineData(0, 2f, 0)]          // nothing to scale
    [InlineData(3, 1f, 3)]          // no increase
    [InlineData(3, 0.5f, 3)]        // never below the base
    [InlineData(3, 1.5f, 5)]        // 4.5 rounds away from zero
    [InlineData(4, 2.5f, 10)]
    public void ScaleCount_rounds_half_away_and_never_shrinks(int baseCount, float multiplier, int expected)
        => Assert.Equal(expected, Progression.ScaleCount(baseCount, multiplier));

    [Fact]
    public void Random_rounding_takes_the_roll_against_the_fraction()
    {
        // A roll below the fractional part rounds up and a roll equal to it rounds down: with 2.5,
        // a roll of 0.49 gives 3 and a roll of 0.5 gives 2. A negative value gives 0.
        Assert.Equal(3, Progression.RandomRound(2.5f, 0.49));
        Assert.Equal(2, Progression.RandomRound(2.5f, 0.5));
        Assert.Equal(0, Progression.RandomRound(-1f, 0.0));
        // 3 × 1.2 = 3.6: a roll of 0.1 (below 0.6) gives 4 and a roll of 0.99 gives 3. A
        // multiplier below 1 still keeps the base of 3, and a base of 0 stays 0.
        Assert.Equal(4, Progression.ScaleCountRandom(3, 1.2f, 0.1));
        Assert.Equal(3, Progression.ScaleCountRandom(3, 1.2f, 0.99));
        Assert.Equal(3, Progression.ScaleCountRandom(3, 0.5f, 0.0));
        Assert.Equal(0, Progression.ScaleCountRandom(0, 3f, 0.0));
        // The roll depends only on its key: the same key gives the same value, a neighbouring key
        // gives another, null equals empty, and every value lies below 1.
        Assert.Equal(Progression.StableRoll("1,2 Wolf"), Progression.StableRoll("1,2 Wolf"));
        Assert.NotEqual(Progression.StableRoll("1,2 Wolf"), Progression.StableRoll("1,3 Wolf"));
        Assert.Equal(Progression.StableRoll(""), Progression.StableRoll(null));
        Assert.InRange(Progression.StableRoll("x"), 0.0, 0.99999);
    }

    [Fact]
    public void ScaleInterval_divides_only_for_an_increase()
    {
        // 100 / 2 = 50, but a multiplier of 0.5 would lengthen the interval to 200, so it keeps
        // 100.
        Assert.Equal(50f, Progression.ScaleInterval(100f, 2f));
        Assert.Equal(100f, Progression.ScaleInterval(100f, 0.5f));
        Assert.Equal(0f, Progression.ScaleInterval(0f, 2f));
    }

    [Fact]
    public void TakeShare_carries_the_fraction_to_later_calls()
    {
        // Traced as the extra above the base plus the carry: 1 × 0.5 banks 0.5 and returns 0, then
        // 0.5 + 0.5 returns 1; 3 × 1 returns 3; a multiplier of 1 adds nothing. Ten calls of 0.1
        // must still produce one.
        var carry = 0f;
        Assert.Equal(0, Progression.TakeShare(ref carry, 1, 1.5f));
        Assert.Equal(1, Progression.TakeShare(ref carry, 1, 1.5f));
        Assert.Equal(3, Progression.TakeShare(ref carry, 3, 2f));
        Assert.Equal(0, Progression.TakeShare(ref carry, 3, 1f));
        var total = 0;
        carry = 0f;
        for (var i = 0; i < 10; i++)
            total += Progression.TakeShare(ref carry, 1, 1.1f);
        Assert.Equal(1, total);                      // float drift does not lose the share
    }

    /// <summary>
    /// A blank filter counts every event; otherwise names are comma-separated, trimmed and compared
    /// ignoring case.
    /// </summary>
    [Theory]
    [InlineData("jotun_invasion", "", true)]
    [InlineData("jotun_invasion", "  ", true)]
    [InlineData("jotun_invasion", "army_eikthyr, Jotun_Invasion ", true)]
    [InlineData("troll_march", "jotun_invasion", false)]
    public void IsCountedEvent_reads_the_filter_list(string name, string filter, bool counted)
        => Assert.Equal(counted, Progression.IsCountedEvent(name, filter));

    [Fact]
    public void Gammeltroll_count_and_clear_count_key()
    {
        // 0.5 × 3 = 1.5 rounds away from zero to 2; a zero on either side gives 0.
        Assert.Equal(2, Progression.GammeltrollCount(1f, 2));
        Assert.Equal(2, Progression.GammeltrollCount(0.5f, 3));
        Assert.Equal(0, Progression.GammeltrollCount(0f, 3));
        Assert.Equal(0, Progression.GammeltrollCount(1f, 0));
        // The line has the "name value" form that SetGlobalKey splits, and a negative count is
        // written as 0. When read back, spaces are trimmed, and negatives, words and null all give
        // 0.
        Assert.Equal("mps_talnerelclears 2", Progression.ClearCountKeyLine(2));
        Assert.Equal("mps_talnerelclears 0", Progression.ClearCountKeyLine(-1));
        Assert.Equal(3, Progression.ParseClearCount(" 3 "));
        Assert.Equal(0, Progression.ParseClearCount("-2"));
        Assert.Equal(0, Progression.ParseClearCount("three"));
        Assert.Equal(0, Progression.ParseClearCount(null));
    }

    [Fact]
    public void Only_the_exact_Deep_North_mask_is_the_Deep_North()
    {
        // 64 | 4 = 68 is not equal to 64, so the whole mask must match.
        Assert.True(Progression.IsDeepNorth(64));
        Assert.False(Progression.IsDeepNorth(64 | 4));
        Assert.False(Progression.IsDeepNorth(0));
    }
}

public class ScalingSettingsTests
{
    [Fact]
    public void Values_are_clamped_and_names_normalised()
    {
        // 99 steps clamp to 20, 9 per step to 5, and NaN to 0. Names are split on ';' and ',',
        // trimmed, stripped of empty entries, deduplicated ignoring case with the first spelling
        // kept, and sorted.
        var settings = new ScalingSettings(true, 99, 9f, float.NaN, " moose ; Barka,,MOOSE");
        Assert.Equal(20, settings.MaxSteps);
        Assert.Equal(5f, settings.SpawnIncreasePerStep);
        Assert.Equal(0f, settings.StarChancePerStep);
        Assert.Equal("Barka,moose", settings.ExcludedCreatures);
        Assert.True(settings.IsExcluded("MOOSE"));
        Assert.False(settings.IsExcluded(null));
        Assert.Equal(0, new ScalingSettings(true, -1, -2f, 60f, null).MaxSteps);
        Assert.Equal(50f, new ScalingSettings(true, 1, -2f, 60f, null).StarChancePerStep);
    }

    [Fact]
    public void Steps_are_capped_for_the_multiplier_and_the_star_chance()
    {
        // The default has 3 steps at 0.5 and 5% per step. So 1 + 0.5 × 2 = 2; 9 steps are capped
        // to 3, giving 2.5; 10 + 5 × 2 = 20; and 90 + 15 = 105 is clamped to 100.
        var settings = ScalingSettings.Default;
        Assert.Equal(0, settings.CapSteps(-4));
        Assert.Equal(3, settings.CapSteps(9));
        Assert.Equal(2f, settings.SpawnMultiplier(2));
        Assert.Equal(2.5f, settings.SpawnMultiplier(9));
        Assert.Equal(20f, settings.StarChance(10f, 2));
        Assert.Equal(100f, settings.StarChance(90f, 3));
        Assert.Equal(10f, settings.StarChance(10f, 0));
        var disabled = new ScalingSettings(false, 3, 0.5f, 5f, "");
        Assert.Equal(1f, disabled.SpawnMultiplier(3));
        Assert.Equal(10f, disabled.StarChance(10f, 3));
        Assert.Equal(10f, new ScalingSettings(true, 3, 0.5f, 0f, "").StarChance(10f, 3));
    }

    [Fact]
    public void Encoded_settings_decode_to_the_same()
    {
        // Enabled is written as 1 or 0, numbers use '.' and names are sorted, so "Moose,Barka"
        // becomes "Barka,Moose".
        var encoded = new ScalingSettings(false, 5, 0.25f, 7.5f, "Moose,Barka").Encode();
        Assert.Equal("0;5;0.25;7.5;Barka,Moose", encoded);
        Assert.True(ScalingSettings.TryDecode(encoded, out var decoded));
        Assert.Equal(encoded, decoded.Encode());
    }

    /// <summary>
    /// Decoding needs exactly five fields, a 0 or 1 flag, an integer step count, and finite
    /// '.'-decimal numbers. On failure the out value is null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("1;3;0.5;5")]
    [InlineData("1;3;0.5;5;Moose;x")]
    [InlineData("true;3;0.5;5;Moose")]
    [InlineData("1;three;0.5;5;Moose")]
    [InlineData("1;3;0,5;5;Moose")]
    [InlineData("1;3;NaN;5;Moose")]
    [InlineData("1;3;0.5;Infinity;Moose")]
    public void Decode_rejects_malformed_lines(string text)
    {
        Assert.False(ScalingSettings.TryDecode(text, out var settings));
        Assert.Null(settings);
    }
}
