/*
 * Checks that when the cloud licence check returns false, the licence module singleton exposes no
 * quotas or features and its last error mentions a refusal.
 */
using CalvaVo;
using Xunit;

namespace CalvaVo.Tests;

public class LicenseModuleTests
{
    [Fact]
    public async Task RefusedLicenceGrantsNothing()
    {
        Assert.False(await LicenseModuleImport.Instance.checkCloudLicense());
        LicenseModuleImport.Instance.GetQuotas();

        Assert.Empty(LicenseModuleImport.Quota);
        Assert.Empty(LicenseModuleImport.Instance.GetFeatures());
        Assert.Contains("refused", LicenseModuleImport.Instance.GetLastError());
    }
}
