/*
 * Checks that reloading licensing on an empty data folder starts a trial, with Full true and
 * fourteen days left.
 */
using Xunit;

namespace Kickoff.Tests;

public class LicensingTests
{
    [Fact]
    public void A_fresh_data_folder_starts_the_trial()
    {
        Fresh.Folder();
        Licensing.Reload();   // as App.OnStartup does

        Assert.True(Licensing.Full);
        Assert.Equal("Trial: 14 days left", Licensing.ShortLabel(Licensing.Status));
    }
}
