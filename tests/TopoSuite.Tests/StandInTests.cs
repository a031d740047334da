using Autodesk.AutoCAD.DatabaseServices;
using TopoSuite.Services;

namespace TopoSuite.Tests;

[Collection("Host")]
public class InicioTests
{
    [Fact]
    public void VersionInfo_CompararSemver_OrdenaVersoes()
    {
        Assert.Equal(-1, VersionInfo.CompararSemver("1.2.3", "1.10.0"));
        Assert.Equal(1, VersionInfo.CompararSemver("2.0.0", "1.99.99"));
        Assert.Equal(0, VersionInfo.CompararSemver("1.0", "1.0.0"));
        Assert.False(string.IsNullOrWhiteSpace(VersionInfo.Atual));
        Assert.NotEqual("desconhecida", VersionInfo.Atual);
    }
}
