using ObmeLio.Core;
using Xunit;

namespace ObmeLio.Tests;

public class InstallerTests
{
    [Fact]
    public async Task InstallsCulture()
    {
        await using var served = await Served.StartAsync();
        var service = await served.Agreed("creator");
        var installer = new ReleaseInstaller(served.Http, served.Base, await served.ReleaseKey(), Path.Combine(served.Folder, "root"));
        var grant = await service.AuthoriseReleaseAsync("culture-1.1.0-linux-x64", default);
        var installed = await installer.InstallAsync("culture", grant, ct => service.AuthoriseReleaseAsync("culture-1.1.0-linux-x64", ct), false, null, default);
        Assert.Equal("1.1.0", installed.Version);
        Assert.Equal(0, installer.MissingFiles("culture", installed));
        Assert.Equal(["1"], installer.InstalledSeries("culture"));
    }
}
