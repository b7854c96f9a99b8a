/*
 * Checks that, on the temporary profile set up by TestProfile, the trial starts active with 14
 * days left and writes demo-license.dat as Base64 text whose decoded bytes do not contain the
 * field name in readable form; Convert.FromBase64String would throw, failing the test, if the file
 * were not Base64.
 */
using ReachQ.Services;

namespace ReachQ.Tests;

public class TrialServiceTests
{
    [Fact]
    public void Current_OnAFreshProfile_IsActiveFor14DaysAndStoresItsStateEncrypted()
    {
        var status = TrialService.Current;

        Assert.True(status.IsActive);
        Assert.False(status.IsExpired);
        Assert.Equal(14, status.DaysRemaining);
        var stateFile = Path.Combine(TestProfile.DataFolder, "ReachQ", "demo-license.dat");
        var payload = File.ReadAllText(stateFile);
        Assert.DoesNotContain("FirstRunUtc", payload);
        Assert.DoesNotContain("FirstRunUtc", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
    }
}
