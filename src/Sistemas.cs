/*
 * Command-line entry point, plus the rules that place a case under a system folder and a section
 * under its folder name. Main reads the command, either writes a fresh configuration for
 * "conectar" or loads the saved one, then builds the log, manifest, API client, synchronizer and
 * delta engine in that order and shares them with every cycle. "estado" only prints the manifest,
 * "reconciliar" and "una-vez" run a single cycle, and anything else loops until cancelled. Each
 * cycle chooses between the resumable initial fill, a full reconciliation and an incremental
 * delta.
 */
namespace ZalvoZo;

public static class Programa
{
    /// <summary>
    /// Exit codes are 0 on success, 1 when a single cycle counted errors, 2 for a missing
    /// configuration or an InvalidOperationException, and 3 when a single cycle's key is rejected.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var (comando, opciones) = LeerArgumentos(args);
        var config = Configuracion.RutaPorDefecto(opciones.GetValueOrDefault("config"));
        try
        {
        // "conectar" is handled before any configuration is loaded, so it works on a machine that
        // has none yet.
        if (comando == "conectar")
        {
            var nueva = Configuracion.Conectar(config, opciones);
            Console.WriteLine("Espejo listo. Destino: " + nueva.CarpetaDestino);
            Console.WriteLine("Arranca con: ZalvoZo ejecutar   (o instala el servicio del sistema)");
            return 0;
        }

        var cfg = Configuracion.Cargar(config);
        if (!cfg.Completa)
        {
            Console.Error.WriteLine($"Sin configuración ({config}). Corre primero: ZalvoZo conectar");
            return 2;
        }
        Directory.CreateDirectory(cfg.CarpetaDestino);
        using var log = new Registro(Manifiesto.CarpetaEstado(cfg.CarpetaDestino));
        var man = Manifiesto.Cargar(cfg.CarpetaDestino);
        var api = new Api(cfg, log);
        var sync = new Sincronizador(cfg, api, man, log);
        var delta = new Delta(cfg, api, man, sync, log);
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps Ctrl+C from killing the process, so the loop can end through the
        // token and log its stop. The ObjectDisposedException catch covers a handler that fires
        // after the token source has already been disposed.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; try { cts.Cancel(); } catch (ObjectDisposedException) { } };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { cts.Cancel(); } catch (ObjectDisposedException) { } };

        // An unknown command, including the default "ejecutar", falls through to the continuous
        // loop.
        switch (comando)
        {
            case "estado":
                return Estado(cfg, man);
            case "reconciliar":
                return await CicloUnico(cfg, man, sync, delta, log, forzarReconciliacion: true, cts.Token);
            case "una-vez":
                return await CicloUnico(cfg, man, sync, delta, log, forzarReconciliacion: false, cts.Token);
            default:
                return await BucleContinuo(cfg, man, sync, delta, log, cts.Token);
        }
        }
        catch (InvalidOperationException ex)
        {
            Console.Error.WriteLine("ERROR: " + ex.Message);
            return 2;
        }
    }

    private static async Task<int> BucleContinuo(Configuracion cfg, Manifiesto man, Sincronizador sync, Delta delta, Registro log, CancellationToken ct)
    {
        log.Info($"Espejo Elvinex Drive iniciado — {cfg.Subdominio}.{cfg.DominioBase}, destino {cfg.CarpetaDestino}.");
        // Starting at MinValue makes the first successful cycle log a heartbeat, and later ones
        // repeat at most once every 24 hours.
        DateTime ultimoLatido = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Ciclo(cfg, man, sync, delta, log, forzarReconciliacion: false, ct);
                if (DateTime.Now - ultimoLatido > TimeSpan.FromHours(24))
                {
                    log.Info($"El espejo respira: {man.Docs.Count} documentos custodiados.");
                    ultimoLatido = DateTime.Now;
                }
                // The pause is never shorter than 30 seconds: an IntervaloSegundos of 10 still
                // waits 30.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(30, cfg.IntervaloSegundos)), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ApiException ex) when (ex.EsCredencial)
            {
                // A rejected key waits 10 minutes and any other failure waits 5, and cancellation
                // during either wait ends the loop instead of throwing.
                log.Error("El servidor rechazó la clave de aplicación (revocada o inválida). Genera una nueva " +
                    "en Mi Perfil > Claves Drive y corre 'ZalvoZo conectar'. Reintento en 10 minutos.");
                try { await Task.Delay(TimeSpan.FromMinutes(10), ct); } catch (OperationCanceledException) { break; }
            }
            catch (Exception ex)
            {
                log.Error("Ciclo fallido: " + ex.Message + ". Reintento en 5 minutos.");
                try { await Task.Delay(TimeSpan.FromMinutes(5), ct); } catch (OperationCanceledException) { break; }
            }
        }
        log.Info("Espejo detenido.");
        return 0;
    }

    private static async Task<int> CicloUnico(Configuracion cfg, Manifiesto man, Sincronizador sync, Delta delta, Registro log, bool forzarReconciliacion, CancellationToken ct)
    {
        try
        {
            await Ciclo(cfg, man, sync, delta, log, forzarReconciliacion, ct);
            // Only credential errors are caught here, so other exceptions reach Main's handler or
            // escape it.
            return sync.Errores > 0 ? 1 : 0;
        }
        catch (ApiException ex) when (ex.EsCredencial)
        {
            log.Error("El servidor rechazó la clave de aplicación (revocada o inválida).");
            return 3;
        }
    }

    private static async Task Ciclo(Configuracion cfg, Manifiesto man, Sincronizador sync, Delta delta, Registro log, bool forzarReconciliacion, CancellationToken ct)
    {
        // Counters are reset first, so every summary logged below reports only this cycle.
        sync.ReiniciarContadores();
        // The initial fill returns right away, so reconciliation and delta begin only on a later
        // cycle once LlenadoCompletado is set.
        if (!man.LlenadoCompletado) // llenado inicial: reanudable
        {
            log.Info("Llenado inicial del espejo (reanudable: si se corta, continúa donde iba)...");
            await sync.PasadaCompleta(esReconciliacion: false, ct);
            log.Info($"Llenado inicial completo: {sync.Bajados} bajados, {sync.Errores} errores, {man.Docs.Count} documentos custodiados.");
            return;
        }
        // The last reconciliation time is compared with UtcNow against a period of at least 1 day:
        // a ReconciliacionDias of 0 still means 1 day, and a reconciliation 2 days old with 1 set
        // is overdue.
        bool reconciliacionVencida = !forzarReconciliacion && man.UltimaReconciliacion is {} ultima &&
            (DateTime.UtcNow - ultima) > TimeSpan.FromDays(Math.Max(1, cfg.ReconciliacionDias));
        if (forzarReconciliacion || man.UltimaReconciliacion == null || reconciliacionVencida)
        {
            log.Info("Reconciliación completa contra el servidor...");
            await sync.PasadaCompleta(esReconciliacion: true, ct);
            log.Info($"Reconciliación: {sync.Bajados} bajados, {sync.Movidos} reubicados, {sync.Archivados} archivados, {sync.Errores} errores.");
            return;
        }
        // Without an initial fill or a reconciliation due, only the delta runs, and it logs only
        // when it reports changes.
        int cambios = await delta.Ciclo(ct);
        if (cambios > 0)
            log.Info($"Delta: {cambios} cambios — {sync.Bajados} bajados, {sync.Movidos} reubicados, {sync.Archivados} archivados, {sync.Errores} errores.");
    }

    private static int Estado(Configuracion cfg, Manifiesto man)
    {
        Console.WriteLine($"Espejo de {cfg.Subdominio}.{cfg.DominioBase} en {cfg.CarpetaDestino}");
        Console.WriteLine("  Llenado inicial: " + (man.LlenadoCompletado ? "completo" : "pendiente/en curso"));
        Console.WriteLine($"  Documentos custodiados: {man.Docs.Count}");
        Console.WriteLine($"  Expedientes: {man.Expedientes.Count} (completados: {man.Expedientes.Values.Count(e => e.Completado)})");
        Console.WriteLine("  Cursor de cambios: " + (man.Cursor ?? "(sin llenado inicial)"));
        Console.WriteLine("  Última reconciliación: " + (man.UltimaReconciliacion?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "nunca"));
        return 0;
    }

    /// <summary>
    /// An argument starting with "--" is an option whose value is the next argument unless that one
    /// also starts with "--", and a flag with no value is stored as "". Any other argument becomes
    /// the command in lowercase, and the last one wins: ["Una-Vez", "--config", "c.json"] gives
    /// "una-vez" with config "c.json".
    /// </summary>
    private static (string Comando, Dictionary<string, string?> Opciones) LeerArgumentos(string[] args)
    {
        string comando = "ejecutar";
        var opciones = new Dictionary<string, string?>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--"))
            {
                string nombre = args[i][2..];
                string? valor = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[++i] : null;
                opciones[nombre] = valor ?? "";
            }
            else
            {
                comando = args[i].ToLowerInvariant();
            }
        }
        return (comando, opciones);
    }
}

public static class Sistemas
{
    /// <summary>
    /// An explicit system name wins, in any case. Otherwise the case number decides: 100000 to
    /// 199999 inclusive is Reclamacion, so 150000 is Reclamacion and 99999 or 200000 is Elvinex.
    /// </summary>
    public static Sistema De(string? nombre, int radicado) => nombre?.ToLowerInvariant() switch
    {
        "reclamacion" => Sistema.Reclamacion,
        "elvinex" => Sistema.Elvinex,
        _ => radicado >= 100000 && radicado <= 199999 ? Sistema.Reclamacion : Sistema.Elvinex,
    };

    /// <summary>
    /// Any value other than Reclamacion gives "elvinex".
    /// </summary>
    public static string Slug(this Sistema s) => s == Sistema.Reclamacion ? "reclamacion" : "elvinex";

    /// <summary>Carpeta-sección que cada sistema usa al mostrarse en el explorador de documentos.</summary>
    public static string NombreCarpeta(this Sistema s) =>
        s == Sistema.Reclamacion ? "2. Reclamaciones" : "3. Procesos judiciales";
}

/// <summary>
/// A null or empty section falls back to "1. Documentos", and an unknown key is returned unchanged
/// as its own folder name, so "anexos" stays "anexos".
/// </summary>
public static class Secciones
{
    /// <summary>Carpetas-sección del expediente (fijas en la plataforma).</summary>
    public static string NombreCarpeta(string? seccion) => seccion switch
    {
        "documentos" => "1. Documentos",
        "actuaciones" => "2. Actuaciones",
        "actuaciones-judiciales" => "2. Actuaciones Judiciales",
        "actuaciones-prejudiciales" => "3. Actuaciones Prejudiciales",
        _ => string.IsNullOrEmpty(seccion) ? "1. Documentos" : seccion,
    };
}
