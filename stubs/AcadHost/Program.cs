// The start program: a stand-in for the host (AutoCAD / Civil 3D) on the command line. It opens
// the drawing named on its command line (kept in memory under that name), loads the plug-in,
// calls Initialize of its ExtensionApplication, raises Idle, then reads command names from
// standard input and runs the matching [CommandMethod] (a command's own prompts read the lines
// that follow it), printing what a command throws, and calls Terminate at the end of input.
//
//   dotnet stubs/AcadHost/bin/Debug/net8.0-windows/AcadHost.dll <drawing.dwg> <TopoSuite.dll>
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Autodesk.AutoCAD.Runtime;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

if (args.Length < 1)
{
    Console.Error.WriteLine("uso: AcadHost <desenho.dwg> [TopoSuite.dll]");
    return 2;
}
var desenho = Path.GetFullPath(args[0]);
var plugin = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine("out", "plugin", "TopoSuite.dll"));

// The plug-in's managed dependencies sit beside it, and its native ones (SQLite) under its
// runtimes/ folder; the host finds both from the plug-in's own dependency file.
var resolvedor = new AssemblyDependencyResolver(plugin);
AssemblyLoadContext.Default.Resolving += (ctx, nome) =>
    resolvedor.ResolveAssemblyToPath(nome) is { } p ? ctx.LoadFromAssemblyPath(p) : null;
AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, nome) =>
    resolvedor.ResolveUnmanagedDllToPath(nome) is { } p ? NativeLibrary.Load(p) : IntPtr.Zero;

var doc = CoreApp.DocumentManager.Abrir(desenho);
Console.WriteLine($"Desenho: {doc.Name}");

var asm = Assembly.LoadFrom(plugin);
var tipoApp = asm.GetCustomAttribute<ExtensionApplicationAttribute>()?.Type;
var app = tipoApp != null ? (IExtensionApplication?)Activator.CreateInstance(tipoApp) : null;
app?.Initialize();
CoreApp.RaiseIdle();

// Every [CommandMethod] of the assembly by its global name; one instance per declaring class.
var comandos = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
Type[] tipos;
try { tipos = asm.GetTypes(); }
// Window classes don't load where WPF has no runtime; the command class does.
catch (ReflectionTypeLoadException ex) { tipos = ex.Types.Where(t => t != null).ToArray()!; }
foreach (var t in tipos)
    foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
        foreach (var a in m.GetCustomAttributes<CommandMethodAttribute>())
            comandos[a.GlobalName] = m;
var instancias = new Dictionary<Type, object>();

void Executar(string nome)
{
    if (!comandos.TryGetValue(nome, out var m))
    {
        Console.WriteLine($"\nComando desconhecido \"{nome}\".");
        return;
    }
    object? alvo = null;
    if (!m.IsStatic && !instancias.TryGetValue(m.DeclaringType!, out alvo))
        instancias[m.DeclaringType!] = alvo = Activator.CreateInstance(m.DeclaringType!)!;
    try
    {
        m.Invoke(alvo, null);
    }
    catch (TargetInvocationException ex) when (ex.InnerException != null)
    {
        Console.WriteLine($"\n; erro: {ex.InnerException.GetType().FullName}: {ex.InnerException.Message}");
    }
    CoreApp.RaiseIdle();
}

while (true)
{
    Console.Write("\nComando: ");
    var linha = Console.In.ReadLine();
    if (linha == null) break;
    linha = linha.Trim();
    Console.WriteLine(linha);
    if (linha.Length == 0) continue;
    Executar(linha);
    // Commands sent to the document while one ran (SendStringToExecute) run next, in order.
    while (doc.ComandosEnviados.Count > 0)
    {
        var enviado = doc.ComandosEnviados[0].Trim();
        doc.ComandosEnviados.RemoveAt(0);
        if (enviado.Length > 0) Executar(enviado);
    }
}

app?.Terminate();
Console.WriteLine("\nFim da sessão.");
return 0;
