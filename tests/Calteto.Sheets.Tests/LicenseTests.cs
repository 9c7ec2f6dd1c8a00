/*
 * Checks that no licence key, as text or bytes, ever takes effect: applying one reports unlicensed
 * with a reason, and the required mode throws. With the process-wide enforce switch on, the
 * Workbook constructor throws until the switch is turned off again.
 */
namespace Calteto.Sheets.Tests;

/// <summary>The licence (J63): no key is ever in force.</summary>
public class LicenseTests
{
    [Fact]
    public void NoLicenceIsInForce()
    {
        var info = License.Apply("any key");
        Assert.False(info.IsLicensed);
        Assert.False(string.IsNullOrEmpty(info.Reason));
        Assert.Throws<CaltetoException>(() => License.Apply([1, 2, 3], LicenseMode.Required));
        Assert.Throws<ArgumentNullException>(() => License.Apply((byte[])null!));
        Assert.Equal(LicenseStatus.Unlicensed, License.Status.State);
        Assert.False(License.IsFeatureEnabled("pdf"));
    }
}

[CollectionDefinition(nameof(EnforcedLicence), DisableParallelization = true)]
public class EnforcedLicence;

/// <summary>The process-wide enforce switch, set only here and never beside other tests.</summary>
[Collection(nameof(EnforcedLicence))]
public class EnforcedLicenceTests
{
    [Fact]
    public void EnforcementRefusesWorkbooks()
    {
        // The switch is global to the process, so it is reset in finally; left on, every later
        // Workbook construction in the run would throw.
        AppContext.SetSwitch("Calteto.License.Enforce", true);
        try
        {
            var error = Assert.Throws<CaltetoException>(() => new Workbook());
            Assert.Contains("no licence is in force", error.Message);
        }
        finally
        {
            AppContext.SetSwitch("Calteto.License.Enforce", false);
        }
        // Building a workbook after the reset shows that the switch alone caused the refusal.
        using var allowed = new Workbook();
    }
}
