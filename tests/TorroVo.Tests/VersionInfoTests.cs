/*
 * Checks how VersionInfo orders versions and how it shortens them for display.
 */
using Xunit;

namespace TorroVo.Tests;

public sealed class VersionInfoTests
{
    /// <summary>
    /// Components compare numerically, so 1.10 beats 1.9. A leading v is tolerated, and a null
    /// local version counts as older. Non-numeric versions count as newer only when they differ,
    /// ignoring case.
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.9", "1.10", false)]
    [InlineData("v2", "1.9.9", true)]
    [InlineData("1.0.0", null, true)]
    [InlineData("beta", "BETA", false)]
    [InlineData("beta", "1.0", true)]
    public void IsNewer_orders_numerically_else_by_difference(string server, string? local, bool newer)
        => Assert.Equal(newer, VersionInfo.IsNewer(server, local));

    /// <summary>
    /// A zero patch is dropped, and "-r4" goes with it. A non-zero patch or non-numeric text stays
    /// as written.
    /// </summary>
    [Theory]
    [InlineData("2.0.0", "2.0")]
    [InlineData("2.1.0-r4", "2.1")]
    [InlineData("2.0.1", "2.0.1")]
    [InlineData("nightly", "nightly")]
    public void Pretty_hides_a_zero_patch(string version, string pretty)
        => Assert.Equal(pretty, VersionInfo.Pretty(version));
}
