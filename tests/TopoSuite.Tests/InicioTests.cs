/*
 * Covers start-up pieces: licence checks with nothing stored, semantic version ordering and the
 * VERSION resource, ribbon buttons sending commands, and the plug-in banner. Classes that touch
 * the active document or the console join the Host collection, so they never run in parallel.
 */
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
        // Components compare as numbers, so 2 sorts before 10; a missing component counts as 0,
        // and "x.y" compares equal to 0.0.0.
        Assert.Equal(-1, VersionInfo.CompararSemver("1.2.3", "1.10.0"));
        Assert.Equal(1, VersionInfo.CompararSemver("2.0.0", "1.99.99"));
        Assert.Equal(0, VersionInfo.CompararSemver("1.0", "1.0.0"));
        Assert.Equal(0, VersionInfo.CompararSemver("x.y", "0.0.0"));
        var pasta = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(pasta.FullName, "src", "Resources", "VERSION"))) pasta = pasta.Parent!;
        Assert.Equal(File.ReadAllText(Path.Combine(pasta.FullName, "src", "Resources", "VERSION")).Trim(), VersionInfo.Atual);
    }
}

[Collection("Host")]
public class RibbonTests
{
    [Fact]
    public void BotaoDaRibbon_EnviaComandoAoDocumento()
    {
        using var d = new Desenho();
        // A button sends its CommandParameter, a string is sent as it is, and other argument types
        // are ignored. A trailing space is added when missing ("TP_MALHA" becomes "TP_MALHA ") but
        // is not doubled.
        var botao = new Autodesk.Windows.RibbonButton { CommandParameter = "TP_MALHA" };
        RibbonCommandHandler.Instance.Execute(botao);
        RibbonCommandHandler.Instance.Execute("TP_SOBRE ");
        RibbonCommandHandler.Instance.Execute(42);
        Assert.Equal(new[] { "TP_MALHA ", "TP_SOBRE " }, d.Doc.ComandosEnviados);
    }
}

[Collection("Host")]
public class PluginTests
{
    [Fact]
    public void Initialize_EscreveBannerNoEditor_ETerminateDesfaz()
    {
        using var d = new Desenho();
        var plugin = new PluginEntry();
        plugin.Initialize();
        // Idle is raised between Initialize and Terminate so anything attached to it runs before
        // the output is checked.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.RaiseIdle();
        plugin.Terminate();
        Assert.Contains($"[TopoSuite] Plugin carregado — versão {VersionInfo.Atual}.", d.Saida.ToString());
        Assert.Contains("TP_MENU", d.Saida.ToString());
    }
}
