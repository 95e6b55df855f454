using System.Net;
using System.Text.Json;

namespace ZalvoZo;

public enum Sistema { Reclamacion, Elvinex }

// ========================================================================
// Sincronizador — las ráfagas incrementales y la pasada completa con
// reconciliación, más la disciplina del espejo: archivar en lugar de
// borrar, carpetas renombradas/reubicadas in situ, escrituras atómicas,
// progreso guardado por documento.
// ========================================================================
public sealed class Sincronizador(Configuracion cfg, Api api, Manifiesto man, Registro log)
{
    Configuracion cfg = cfg; Api api = api; Manifiesto man = man; Registro log = log;
    public int Bajados, Movidos, Archivados, Errores;

    // Watermark tentativo: el mayor ActualizadoEn VISTO en esta pasada.
    // Se guarda solo si es MAYOR que el guardado; sin cursor previo se
    // usa el momento actual menos un día.
    DateTime _maxVistoUtc = DateTime.MinValue;
    int _desdeUltimoGuardado;

    string CarpetaTmp => Path.Combine(Manifiesto.CarpetaEstado(cfg.CarpetaDestino), "tmp");

    public void ReiniciarContadores() => Bajados = Movidos = Archivados = Errores = 0;

    // Un recorrido completo: expedientes de ambos sistemas → sus carpetas
    // → documentos; mis documentos; compartidas. Fuera de la
    // reconciliación, los expedientes ya completados no se vuelven a
    // recorrer, pero sus docs del manifiesto se marcan en "vivos" para que
    // la reconciliación no los archive por error.
    public async Task PasadaCompleta(bool esReconciliacion, CancellationToken ct)
    {
        var vivos = new HashSet<string>();

        foreach (var sistema in new[] { Sistema.Reclamacion, Sistema.Elvinex })
        {
            List<ExpedienteSync> expedientes;
            // A system that answers 403 is skipped and the other system is still processed.
            try { expedientes = await api.ArbolCompleto(sistema, ct); }
            catch (ApiException ex) when (ex.Status == HttpStatusCode.Forbidden)
            { log.Aviso($"Sistema {Sistemas.Slug(sistema)}: sin acceso (403) — se omite."); continue; }
            log.Info($"{Sistemas.NombreCarpeta(sistema)}: {expedientes.Count} expedientes en el servidor.");
            foreach (var exp in expedientes)
            {
                ct.ThrowIfCancellationRequested();
                ActualizarExpediente(exp);
                var estado = man.Expedientes[exp.Radicado];
                if (!esReconciliacion && estado.Completado)
                {
                    // A completed case is not fetched again. Its known documents still count as
                    // alive, or a reconciliation in the same pass would archive them.
                    MarcarVivosDeExpediente(exp.Radicado, vivos);
                    continue;
                }
                await SincronizarExpediente(exp.Radicado, vivos, ct);
            }
        }
        await SincronizarMisDocumentos(vivos, ct);
        await SincronizarCompartidas(vivos, ct);
        // Documents missing from the pass are archived only during reconciliation, never in an
        // ordinary full pass.
        if (esReconciliacion) ArchivarAusentes(vivos);

        // El watermark se avanza con el mayor timestamp VISTO en la
        // pasada — el de los Documentos que el Servidor mandó, saltados o no.
        if (_maxVistoUtc > DateTime.MinValue)
        {
            var tentativo = _maxVistoUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            // Ordinal comparison orders these stamps correctly because both sides use the same
            // fixed-width UTC format. The cursor only moves forward, so a pass that saw older
            // documents never winds it back.
            if (man.Cursor is null || string.CompareOrdinal(tentativo, man.Cursor) > 0) man.Cursor = tentativo;
        }
        // This applies only when there was no saved cursor and the pass saw no document. Without
        // it the next incremental burst would have no starting point.
        man.Cursor ??= DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        man.LlenadoCompletado = true;
        if (esReconciliacion) man.UltimaReconciliacion = DateTime.UtcNow;
        man.Guardar();
        LimpiarTemporales();
    }

    // ---- expediente: registrar/actualizar y sincronizar documentos ------
    void ActualizarExpediente(ExpedienteSync exp)
    {
        var carpeta = Rutas.CarpetaExpediente(exp);
        if (man.Expedientes.TryGetValue(exp.Radicado, out var conocido))
        {
            // A renamed case keeps its downloaded files: the whole folder is moved before the
            // stored path is updated.
            if (conocido.Carpeta != carpeta) MoverCarpetaLocal(conocido.Carpeta, carpeta, "expediente renombrado");
            conocido.Nombre = exp.Nombre;
            conocido.Sistema = Sistemas.Slug(Sistemas.De(exp.Sistema, exp.Radicado));
            conocido.Carpeta = carpeta;
        }
        else man.Expedientes[exp.Radicado] = new EstadoExpediente
            { Nombre = exp.Nombre, Sistema = Sistemas.Slug(Sistemas.De(exp.Sistema, exp.Radicado)), Carpeta = carpeta };
    }

    public async Task SincronizarExpediente(int radicado, HashSet<string>? vivos, CancellationToken ct)
    {
        var exp = man.Expedientes[radicado];
        RespuestaDocumentos resp;
        try { resp = await api.DocumentosDeExpediente(radicado, ct); }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.NotFound)
        { log.Aviso($"Expediente {radicado}: 404 (desactivado entre listados) — se omite."); return; }

        foreach (var c in resp.Carpetas ?? []) man.RegistrarCarpeta(c);
        // Esqueleto visible: las secciones SIEMPRE existen, bajen o no
        // documentos.
        foreach (var s in resp.Secciones ?? [])
            Directory.CreateDirectory(Rutas.EnDisco(cfg.CarpetaDestino, $"{exp.Carpeta}/{Secciones.NombreCarpeta(s)}"));
        // Subcarpetas del usuario en Documentos: existen aunque estén vacías.
        foreach (var c in resp.Carpetas ?? [])
        {
            // Null means the folder chain could not be resolved, and no directory is created for
            // it.
            var ruta = man.RutaCarpeta(c.Id, $"{exp.Carpeta}/{Secciones.NombreCarpeta("documentos")}");
            if (ruta is not null) Directory.CreateDirectory(Rutas.EnDisco(cfg.CarpetaDestino, ruta));
        }
        foreach (var d in resp.Documentos)
        {
            ct.ThrowIfCancellationRequested();
            var clave = Manifiesto.ClaveDoc(d.Id);
            var ruta = Rutas.RutaDocExpediente(exp.Carpeta, d, cid => Rutas.CadenaSubcarpetas(cid, man.Carpetas));
            // The set is null when a single case is synced outside a full pass, and then nothing
            // is tracked.
            vivos?.Add(clave);
            await AsegurarDoc(clave, ruta, d, ct);
        }
        exp.Completado = true;
        // The forced save records Completado right away, so an interrupted run resumes after this
        // case.
        GuardarPeriodico(forzar: true);
    }

    async Task SincronizarMisDocumentos(HashSet<string> vivos, CancellationToken ct)
    {
        var resp = await api.MisDocumentos(ct);
        foreach (var c in resp.Carpetas ?? []) man.RegistrarCarpeta(c);
        Directory.CreateDirectory(Rutas.EnDisco(cfg.CarpetaDestino, Rutas.NomMisDocs));
        // "1. Mis documentos" se crea SIEMPRE, aunque el resto esté vacío.
        foreach (var c in resp.Carpetas ?? [])
        {
            var ruta = man.RutaCarpeta(c.Id, Rutas.NomMisDocs);
            if (ruta is not null) Directory.CreateDirectory(Rutas.EnDisco(cfg.CarpetaDestino, ruta));
        }
        foreach (var d in resp.Documentos)
        {
            ct.ThrowIfCancellationRequested();
            var clave = Manifiesto.ClaveDoc(d.Id);
            var ruta = Rutas.RutaDocPersonal(d, cid => Rutas.CadenaSubcarpetas(cid, man.Carpetas));
            vivos.Add(clave);
            await AsegurarDoc(clave, ruta, d, ct);
        }
        GuardarPeriodico(forzar: true);
    }

    async Task SincronizarCompartidas(HashSet<string> vivos, CancellationToken ct)
    {
        var lista = await api.Compartidas(ct);
        foreach (var comp in lista.Compartidas)
        {
            ct.ThrowIfCancellationRequested();
            var carpeta = Rutas.CarpetaCompartida(comp);
            var cont = await api.ContenidoCompartida(comp.Id, ct);
            foreach (var d in cont.Documentos)
            {
                var clave = Manifiesto.ClaveDocCompartida(comp.Id, d.Id);
                var ruta = $"{carpeta}/{Rutas.Sanear(d.Nombre)}";
                vivos.Add(clave);
                await AsegurarDoc(clave, ruta, d, ct);
            }
        }
        GuardarPeriodico(forzar: true);
    }

    // Comprobación rápida del manifiesto y, si hay que bajar, el flujo
    // atómico (temporal + tamaño + reemplazo + sello).
    public async Task AsegurarDoc(string clave, string ruta, DocumentoSync d, CancellationToken ct)
    {
        // The stamp is taken before the manifest check and the download, so skipped and failed
        // documents also advance the watermark.
        if (d.ActualizadoEn.ToUniversalTime() > _maxVistoUtc) _maxVistoUtc = d.ActualizadoEn.ToUniversalTime();
        try
        {
            var previo = man.Doc(clave);
            if (man.DocAlDia(clave, d, cfg.CarpetaDestino))
            {
                // The content is current and only the path changed, so the existing file is moved
                // instead of downloaded again.
                if (previo!.Ruta != ruta) MoverDocLocal(previo, ruta, d.Nombre);   // mover, no re-bajar
                man.RegistrarDoc(clave, ruta, d);
                GuardarPeriodico();
                return;
            }
            var tmp = await api.DescargarATemporal(d.Id, d.Nombre, CarpetaTmp, ct);
            var bytes = new FileInfo(tmp).Length;
            // A null or negative size from the server skips the check. A mismatch discards the
            // temporary file, so no partial file reaches the mirror.
            if (d.Tamano is { } esperado && esperado >= 0 && bytes != esperado)
            { File.Delete(tmp); throw new IOException($"tamaño {bytes} ≠ esperado {esperado}"); }
            var final = Rutas.EnDisco(cfg.CarpetaDestino, ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            // Overwrite replaces an older local copy at the same path in one step.
            File.Move(tmp, final, overwrite: true);   // atómico en el mismo volumen
            // A failed timestamp write is ignored. The file is already in place and registered
            // below.
            try { File.SetLastWriteTimeUtc(final, d.ActualizadoEn.ToUniversalTime()); } catch (IOException) { }
            man.RegistrarDoc(clave, ruta, d);
            if (previo is not null && previo.Ruta != ruta) BorrarSiHuerfano(previo.Ruta, ruta);
            Bajados++;
            log.Info($"Bajado: {ruta} ({bytes:N0} bytes, v{d.Version.GetValueOrDefault()})");
            GuardarPeriodico();
        }
        catch (ApiException ex) when (ex.EsCredencial) { throw; }   // credenciales: no es "reintento el próximo ciclo"
        catch (OperationCanceledException) { throw; }   // cancelación — nunca es error
        catch (Exception ex)
        {
            Errores++;
            log.Error($"Doc {d.Id} ({d.Nombre}): {ex.Message} — se reintentará en el próximo ciclo.");
        }
    }

    void MoverDocLocal(EstadoDoc previo, string rutaNueva, string nombre)
    {
        var from = Rutas.EnDisco(cfg.CarpetaDestino, previo.Ruta);
        var to = Rutas.EnDisco(cfg.CarpetaDestino, rutaNueva);
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        File.Move(from, to, overwrite: true);
        Movidos++;
        log.Info("Reubicado: " + previo.Ruta + " → " + rutaNueva);
    }

    void BorrarSiHuerfano(string rutaVieja, string rutaNueva)
    {
        if (rutaVieja == rutaNueva) return;
        // Several manifest entries can share one path. The file is kept while any entry still
        // points to it.
        if (man.Docs.Values.Any(e => e.Ruta == rutaVieja)) return;   // otro doc todavía vive ahí
        var p = Rutas.EnDisco(cfg.CarpetaDestino, rutaVieja);
        try { if (File.Exists(p)) File.Delete(p); } catch (IOException) { }
    }

    public void ArchivarDoc(string clave, string motivo)
    {
        var e = man.Doc(clave);
        if (e is null) return;
        var vieja = Rutas.EnDisco(cfg.CarpetaDestino, e.Ruta);
        if (File.Exists(vieja))
        {
            // The archive name uses local time, not UTC.
            var dest = RutaArchivadoLibre(Rutas.RutaArchivado(e.Ruta, DateTime.Now));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // RutaArchivadoLibre returned a name that did not exist, so this move does not
            // overwrite an earlier archived copy.
            File.Move(vieja, dest);
            Archivados++;
            log.Info($"Archivado ({motivo}): {e.Ruta} → {Path.GetRelativePath(cfg.CarpetaDestino, dest)}");
        }
        // The entry leaves the manifest even when the file was already missing on disk.
        man.Docs.Remove(clave);
        GuardarPeriodico();
    }

    // Si el archivado ya existe, sufijo " (2)", " (3)", …
    string RutaArchivadoLibre(string rutaRelativa)
    {
        var abs = Rutas.EnDisco(cfg.CarpetaDestino, rutaRelativa);
        if (!File.Exists(abs)) return abs;
        var dir = Path.GetDirectoryName(abs)!;
        var baseName = Path.GetFileNameWithoutExtension(abs);
        var ext = Path.GetExtension(abs);
        // The loop runs until a free name is found, starting with " (2)".
        for (int n = 2; ; n++)
        {
            var candidato = Path.Combine(dir, $"{baseName} ({n}){ext}");
            if (!File.Exists(candidato)) return candidato;
        }
    }

    // Docs del manifiesto que no se vieron en la pasada → archivados.
    void ArchivarAusentes(HashSet<string> vivos)
    {
        // ToList takes a snapshot of the keys first, because ArchivarDoc removes entries from
        // man.Docs while this loop runs.
        foreach (var clave in man.Docs.Keys.Where(k => !vivos.Contains(k)).ToList())
            ArchivarDoc(clave, "ya no existe en el servidor");
    }

    // ---- carpetas renombradas / reubicadas: muévelas in situ (~0 bytes) --
    public void MoverCarpetaLocal(string rutaVieja, string rutaNueva, string motivo)
    {
        var from = Rutas.EnDisco(cfg.CarpetaDestino, rutaVieja);
        var to = Rutas.EnDisco(cfg.CarpetaDestino, rutaNueva);
        try
        {
            // The folder is moved only if the old one exists and the target does not. Otherwise
            // the disk is left as it is.
            if (Directory.Exists(from) && !Directory.Exists(to))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                Directory.Move(from, to);
                log.Info($"Carpeta reubicada ({motivo}): {rutaVieja} → {rutaNueva}");
            }
        }
        catch (IOException ex)
        {
            // Queda a cargo de la próxima reconciliación.
            log.Aviso($"No se pudo mover {rutaVieja}: {ex.Message} — la reconciliación lo cuadra.");
        }
        // The manifest paths are rewritten whether or not the disk move happened, so later lookups
        // use the new location.
        man.ReencaminarPrefijo(rutaVieja, rutaNueva);
    }

    // Ráfaga incremental: refresca nombres de expedientes sin descargar nada.
    public async Task RefrescarExpedientes(CancellationToken ct)
    {
        foreach (var sistema in new[] { Sistema.Reclamacion, Sistema.Elvinex })
        {
            try
            {
                // A 403 here is ignored silently, because this burst only refreshes names.
                foreach (var exp in await api.ArbolCompleto(sistema, ct)) ActualizarExpediente(exp);
            }
            catch (ApiException ex) when (ex.Status == HttpStatusCode.Forbidden) { }
        }
    }

    // Docs del manifiesto bajo la carpeta de un expediente → a "vivos".
    void MarcarVivosDeExpediente(int radicado, HashSet<string> vivos)
    {
        // The trailing slash keeps the prefix from matching a sibling folder whose name merely
        // starts with the same text.
        var prefijo = man.Expedientes[radicado].Carpeta + "/";
        foreach (var (k, e) in man.Docs)
            if (e.Ruta.StartsWith(prefijo, StringComparison.Ordinal)) vivos.Add(k);
    }

    // ~cada 25 operaciones con estado: si el PC se apaga a media ráfaga, la
    // siguiente arranca sabiendo qué sigue. "forzar" guarda en el acto.
    void GuardarPeriodico(bool forzar = false)
    {
        // Without forzar, a save happens every 25th call. The counter is reset on every save,
        // forced or not.
        if (!forzar && ++_desdeUltimoGuardado < 25) return;
        _desdeUltimoGuardado = 0;
        man.Guardar();
    }

    // Sobras del directorio tmp (si el PC se apagó a media bajada).
    void LimpiarTemporales()
    {
        try
        {
            if (!Directory.Exists(CarpetaTmp)) return;
            // Only this program's temporary download pattern is removed. Other files in tmp are
            // left untouched.
            foreach (var f in Directory.GetFiles(CarpetaTmp, "dl-*.tmp"))
                File.Delete(f);
        }
        catch (IOException) { }
    }
}
