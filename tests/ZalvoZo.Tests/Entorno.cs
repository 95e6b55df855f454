using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace ZalvoZo.Tests;

/// <summary>
/// Carpeta temporal con su propio archivo de datos (copia de datos-ejemplo.json), el servidor
/// sustituto del Drive escuchando en un puerto libre y la configuración del programa apuntándole.
/// </summary>
public sealed class Entorno : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("zalvozo-").FullName;
    public string Destino => Path.Combine(Dir, "espejo");
    public string Config => Path.Combine(Dir, "config.json");
    string Datos => Path.Combine(Dir, "datos.json");
    string Pem => Path.Combine(Dir, "drive.pem");
    readonly Process? _servidor;
    readonly int _puerto;

    public Entorno(bool conServidor = true)
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "datos-ejemplo.json"), Datos);
        if (!conServidor) return;
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        _servidor = Iniciar("DriveServidor.dll", "--puerto", $"{_puerto}", "--datos", Datos, "--cert", Pem, "--Logging:LogLevel:Default", "Warning");
        for (var i = 0; i < 200 && !Escucha(); i++) Thread.Sleep(100);
        Assert.True(Escucha(), "el servidor sustituto no arrancó");
    }

    bool Escucha()
    {
        try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, _puerto); return File.Exists(Pem); }
        catch (SocketException) { return false; }
    }

    /// <summary>Escribe la configuración como lo hace `conectar`, con la clave dada.</summary>
    public void Conectar(string clave = "fd-ejemplo") =>
        Assert.Equal(0, Correr("conectar", "--subdominio", "mifirma", "--correo", "admin@mifirma.example",
            "--clave", clave, "--destino", Destino, "--dominio", $"localhost:{_puerto}").Codigo);

    /// <summary>Modifica el archivo de datos que el servidor lee en cada petición.</summary>
    public void Editar(Action<JsonNode> cambio)
    {
        var d = JsonNode.Parse(File.ReadAllText(Datos))!;
        cambio(d);
        File.WriteAllText(Datos, d.ToJsonString());
    }

    /// <summary>Arranca el programa construido (o el servidor), sin ZALVOZO_* heredadas y sin entrada.</summary>
    public Process Iniciar(string dll, params string[] args)
    {
        // env --default-signal devuelve SIGINT a su acción normal aunque el padre lo ignore.
        var psi = new ProcessStartInfo("env") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir };
        foreach (var a in new[] { "--default-signal=INT", "dotnet", Path.Combine(AppContext.BaseDirectory, dll) }.Concat(args))
            psi.ArgumentList.Add(a);
        foreach (var v in psi.Environment.Keys.Where(k => k.StartsWith("ZALVOZO_")).ToList()) psi.Environment.Remove(v);
        psi.Environment["SSL_CERT_FILE"] = Pem;
        var p = Process.Start(psi)!;
        p.StandardInput.Close();
        return p;
    }

    public (int Codigo, string Salida) Correr(params string[] args)
    {
        using var p = Iniciar("ZalvoZo.dll", [.. args, "--config", Config]);
        var salida = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(120_000), "el programa no terminó");
        return (p.ExitCode, salida.Result + error.Result);
    }

    public string Leer(string ruta) => File.ReadAllText(Path.Combine(Destino, ruta));
    public bool Existe(string ruta) => File.Exists(Path.Combine(Destino, ruta));

    public void Dispose()
    {
        if (_servidor is { HasExited: false }) { _servidor.Kill(true); _servidor.WaitForExit(); }
        _servidor?.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
