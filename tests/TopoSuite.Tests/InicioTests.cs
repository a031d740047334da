using TopoSuite.Services;

namespace TopoSuite.Tests;

[Collection("Host")]
public class InicioTests
{
    [Fact]
    public void Licenca_SemLicencaGuardadaNemServidor_Recusa()
    {
        Assert.Null(LicenseService.ObterEmailLogado());
        Assert.False(LicenseGuard.ValidarContexto());
        Assert.False(LicenseGuard.ChecarEstado());
        Assert.Throws<InvalidOperationException>(LicenseGuard.AssegurarPermissao);
    }

    [Fact]
    public void VersionInfo_CompararSemver_OrdenaVersoes()
    {
        Assert.Equal(-1, VersionInfo.CompararSemver("1.2.3", "1.10.0"));
        Assert.Equal(1, VersionInfo.CompararSemver("2.0.0", "1.99.99"));
        Assert.Equal(0, VersionInfo.CompararSemver("1.0", "1.0.0"));
        Assert.Equal(0, VersionInfo.CompararSemver("x.y", "0.0.0"));
        Assert.Equal(File.ReadAllText("../../../../../src/Resources/VERSION").Trim(), VersionInfo.Atual);
    }
}

[Collection("Host")]
public class RibbonTests
{
    [Fact]
    public void BotaoDaRibbon_EnviaComandoAoDocumento()
    {
        using var d = new Desenho();
        var botao = new Autodesk.Windows.RibbonButton { CommandParameter = "TP_MALHA" };
        RibbonCommandHandler.Instance.Execute(botao);
        RibbonCommandHandler.Instance.Execute("TP_SOBRE ");
        RibbonCommandHandler.Instance.Execute(42);
        Assert.Equal(new[] { "TP_MALHA ", "TP_SOBRE " }, d.Doc.ComandosEnviados);
    }
}
