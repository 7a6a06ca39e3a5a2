/*
 * Table-driven checks of the updater's pure rules: the update decision, pulling a manifest switch
 * out of the arguments, accepting a manifest override, and flattening manifest JSON into strings.
 */
using System.Globalization;
using Xunit;

namespace AutoUpdater.Tests;

public class RuleTests
{
    /// <summary>
    /// The rows follow the decision's priority. A QA request updates even at equal versions. Two rc
    /// labels compare by their rc number: rc.1 to rc.2 updates, rc.2 to RC2 does not, and +abc is
    /// ignored. A plain label on either side falls back to the numeric versions, and a missing
    /// installed version gives no update.
    /// </summary>
    [Theory]
    [InlineData("1.3.0", "1.3.0", "1.3.0", "1.3.0", true, true)]              // QA forces an update
    [InlineData("1.4.0-rc.1", "1.4.0-rc.2", "1.4.0.0", "1.4.0", false, true)] // RC newer
    [InlineData("1.4.0-rc.2", "1.4.0-RC2", "1.4.0.0", "1.4.0", false, false)] // RC equal, any case, no dot
    [InlineData("1.4.0-rc.3+abc", "1.4.0-rc.2", "1.4.0.0", "1.4.0", false, false)] // RC older, metadata ignored
    [InlineData("1.3.0+abc", "1.4.0-rc.1", "1.3.0.0", "1.4.0", false, true)]  // RC beside a plain label: numeric
    [InlineData("1.4.0-rc.1", "1.3.0", "1.4.0.0", "1.3.0", false, false)]     // plain beside RC: numeric
    [InlineData(null, null, "1.2.0.0", "1.3.0", false, true)]                 // numeric newer
    [InlineData(null, "1.3.0", null, "1.3.0", false, false)]                  // nothing usable
    public void UpdateDecisionFollowsItsPriorityOrder(string installed, string available, string installedNumeric, string availableNumeric, bool qa, bool expected)
    {
        // Null strings skip Version.Parse, which throws on null.
        var check = UpdateDecision.Evaluate(installed, available,
            installedNumeric is null ? null : Version.Parse(installedNumeric),
            availableNumeric is null ? null : Version.Parse(availableNumeric), qa);

        Assert.Equal(expected, check.ShouldUpdate);
    }

    /// <summary>
    /// The arguments are joined with '|' because attribute data must be constant. In the first row
    /// the padded address comes back trimmed and "--QA|true" remains. A blank value after the
    /// switch gives null, and the blank stays in the remainder.
    /// </summary>
    [Theory]
    [InlineData("--QA|-MANIFEST| http://x/m.json |true", "http://x/m.json", "--QA|true")]
    [InlineData("--QA|-manifest", null, "--QA")]
    [InlineData("-manifest| |--QA", null, " |--QA")]
    [InlineData("--QA|true", null, "--QA|true")]
    public void ExtractSwitchTakesTheManifestSwitchInAnyCase(string args, string? expectedValue, string expectedRemaining)
    {
        var (value, remaining) = ManifestSource.ExtractSwitch(args.Split('|'));

        Assert.Equal(expectedValue, value);
        Assert.Equal(expectedRemaining, string.Join('|', remaining));
    }

    private const string Pointer = "https://updates.example/joyconnect/manifest.json";

    /// <summary>
    /// Only the pointer's own canary file is accepted. Scheme and host may differ in case, but a
    /// different file, host, port, folder, file-name case, query, user info or scheme falls back to
    /// Pointer, and so do relative and malformed addresses.
    /// </summary>
    [Theory]
    [InlineData(null, Pointer, false)]
    [InlineData("HTTPS://UPDATES.EXAMPLE/joyconnect/manifest.canary.json", "HTTPS://UPDATES.EXAMPLE/joyconnect/manifest.canary.json", true)]
    [InlineData("https://updates.example/joyconnect/other.json", Pointer, false)]
    [InlineData("https://evil.example/joyconnect/manifest.canary.json", Pointer, false)]
    [InlineData("https://updates.example:8443/joyconnect/manifest.canary.json", Pointer, false)]
    [InlineData("https://updates.example/other/manifest.canary.json", Pointer, false)]
    [InlineData("https://updates.example/joyconnect/Manifest.canary.json", Pointer, false)]
    [InlineData("https://updates.example/joyconnect/manifest.canary.json?x=1", Pointer, false)]
    [InlineData("https://user@updates.example/joyconnect/manifest.canary.json", Pointer, false)]
    [InlineData("ftp://updates.example/joyconnect/manifest.canary.json", Pointer, false)]
    [InlineData("/joyconnect/manifest.canary.json", Pointer, false)]
    [InlineData("not a url", Pointer, false)]
    public void ResolveAcceptsOnlyThePointersOwnCanary(string? manifestOverride, string expectedUri, bool overrode)
    {
        var (uri, accepted, _) = ManifestSource.Resolve(Pointer, manifestOverride);

        Assert.Equal(expectedUri, uri);
        Assert.Equal(overrode, accepted);
    }

    [Fact]
    public void ValuesKeepsScalarsOnly()
    {
        // German culture writes 1.5 as 1,5, so expecting "1.5" checks that numbers are formatted
        // independently of culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // The null, the array and the object are expected to be dropped, and true is expected to
        // come out lowercase.
        var values = ManifestSource.Values("""{"application_version":"1.3.0","flag":true,"ratio":1.5,"count":3,"none":null,"list":[1],"obj":{}}""");

        Assert.Equal(new Dictionary<string, string> { ["application_version"] = "1.3.0", ["flag"] = "true", ["ratio"] = "1.5", ["count"] = "3" }, values);
    }
}
