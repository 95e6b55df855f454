/*
 * End-to-end tests that run the built program as a separate process through Entorno, each test
 * with its own temporary folder, data file and, unless disabled, substitute server. A typical test
 * calls Conectar to write the configuration, then runs commands and checks exit codes, the
 * combined stdout and stderr, files in the mirror and the saved manifest. Editar changes the
 * server data between runs, so a later run works against new data. Archive paths use today's local
 * date, which ties those assertions to the clock.
 */
using System.Text.Json.Nodes;

namespace ZalvoZo.Tests;

/// <summary>Cada comando del programa, corrido como lo corre un usuario contra el servidor sustituto.</summary>
public class TrabajosTests
{
    /// <summary>
    /// Mirror path of sample expedient 150001, reused by several assertions.
    /// </summary>
    const string Sanchez = "2. Reclamaciones/150001 Sanchez contra Aseguradora";
    /// <summary>
    /// Log file inside the mirror; the ejecutar test polls it for its startup and shutdown
    /// messages.
    /// </summary>
    const string Log = "_Espejo Elvinex Drive/espejo.log";

    [Fact]
    public void Conectar_EscribeLaConfiguracion_YSinDestinoTerminaConCodigo2()
    {
        // No server is started: conectar only writes the configuration.
        using var e = new Entorno(conServidor: false);
        // Mixed-case values and a relative destination "espejo" test the normalising.
        var (codigo, _) = e.Correr("conectar", "--subdominio", "MiFirma", "--correo", "A@B.C", "--clave", "fd-x",
            "--destino", "espejo", "--dominio", "localhost:1", "--intervalo", "45");
        Assert.Equal(0, codigo);
        var cfg = Configuracion.Cargar(e.Config);
        // Subdomain and email come back lowercased. The relative destination resolves to e.Destino
        // because Entorno runs the program in Dir. --intervalo 45 becomes IntervaloSegundos.
        Assert.Equal(("mifirma", "a@b.c", "fd-x", e.Destino, 45), (cfg.Subdominio, cfg.Correo, cfg.Clave, cfg.CarpetaDestino, cfg.IntervaloSegundos));

        // The file is deleted so the second run cannot reuse saved values.
        File.Delete(e.Config);
        var (codigo2, salida) = e.Correr("conectar", "--subdominio", "x", "--correo", "y", "--clave", "z");
        // Without --destino, the run exits with 2, reports the error and leaves no configuration
        // file.
        Assert.Equal(2, codigo2);
        Assert.Contains("ERROR: Faltan datos", salida);
        Assert.False(File.Exists(e.Config));
    }

    [Fact]
    public void UnaVez_LlenadoInicial_PoneCadaDocumentoEnSuRuta()
    {
        using var e = new Entorno();
        e.Conectar();
        // The first una-vez does the initial fill.
        Assert.Equal(0, e.Correr("una-vez").Codigo);
        Assert.Equal("Poder firmado", e.Leer($"{Sanchez}/1. Documentos/Poder.pdf"));
        // Server subfolders Pruebas/Fotos become nested directories under the documents section.
        Assert.Equal("foto del choque", e.Leer($"{Sanchez}/1. Documentos/Pruebas/Fotos/Choque.jpg"));
        // Only the content of the latest version, "v2", is expected on disk.
        Assert.Equal("peticion v2", e.Leer($"{Sanchez}/3. Actuaciones Prejudiciales/Derecho de peticion.docx"));
        Assert.Equal("demanda radicada", e.Leer("3. Procesos judiciales/20501 Ruiz vs. Banco/2. Actuaciones Judiciales/Demanda.pdf"));
        // A section with no documents still gets its directory.
        Assert.True(Directory.Exists(Path.Combine(e.Destino, "3. Procesos judiciales/20501 Ruiz vs. Banco/1. Documentos")));
        Assert.Equal("modelo", e.Leer("1. Mis documentos/Plantillas/Modelo de poder.docx"));
        Assert.Equal("sentencia", e.Leer("4. Carpetas compartidas/Jurisprudencia (41)/Sentencia T-123.pdf"));
        var man = Manifiesto.Cargar(e.Destino);
        Assert.True(man.LlenadoCompletado);
        // Eight documents in total are tracked after the fill.
        Assert.Equal(8, man.Docs.Count);
    }

    [Fact]
    public void UnaVez_SistemaSinAcceso_SeOmiteYElOtroSeLlena()
    {
        using var e = new Entorno();
        // Marks the elvinex system as inaccessible in the server data.
        e.Editar(d => d["sinAcceso"] = new JsonArray("elvinex"));
        e.Conectar();
        // Losing access to one system still exits with 0. Reclamation files are present, and no
        // judicial folder is created at all.
        Assert.Equal(0, e.Correr("una-vez").Codigo);
        Assert.True(e.Existe($"{Sanchez}/1. Documentos/Poder.pdf"));
        Assert.False(Directory.Exists(Path.Combine(e.Destino, "3. Procesos judiciales")));
    }

    [Fact]
    public void Estado_InformaConteosYCursor()
    {
        using var e = new Entorno();
        e.Conectar();
        // Its exit code is ignored; only the state it leaves matters here.
        e.Correr("una-vez");
        var (codigo, salida) = e.Correr("estado");
        Assert.Equal(0, codigo);
        Assert.Contains("Llenado inicial: completo", salida);
        Assert.Contains("Documentos custodiados: 8", salida);
        Assert.Contains("Expedientes: 4 (completados: 4)", salida);
        Assert.Contains("Cursor de cambios: 2026-12-05T08:00:00.000Z", salida);
    }

    [Fact]
    public void UnaVez_TrasLaReconciliacion_AplicaLosCambiosDesdeElCursor()
    {
        using var e = new Entorno();
        e.Conectar();
        // Two runs before any edit, so the edits below reach a third run rather than the initial
        // fill.
        e.Correr("una-vez");
        e.Correr("una-vez");
        e.Editar(d =>
        {
            // Index 0 is the Sanchez expedient; its first folder is "Pruebas", renamed here with a
            // newer updatedAt.
            var sanchez = d["expedientes"]![0]!;
            sanchez["carpetas"]![0]!["nombre"] = "Anexos";
            sanchez["carpetas"]![0]!["updatedAt"] = "2026-12-10T09:00:00.000Z";
            var poder = sanchez["documentos"]![0]!;
            poder["version"] = 2;
            poder["contenido"] = "Poder autenticado";
            poder["updatedAt"] = "2026-12-10T10:00:00.000Z";
            // Contenido y nombre nuevos a la vez: se baja a la ruta nueva y la vieja no queda duplicada.
            var peticion = sanchez["documentos"]![2]!;
            peticion["nombre"] = "Derecho de peticion firmado.docx";
            peticion["version"] = 3;
            peticion["contenido"] = "peticion v3";
            peticion["updatedAt"] = "2026-12-10T10:30:00.000Z";
            // Index 1 is Gomez; the document is flagged as deleted rather than removed from the
            // data.
            var cedula = d["expedientes"]![1]!["documentos"]![0]!;
            cedula["eliminado"] = true;
            cedula["updatedAt"] = "2026-12-10T11:00:00.000Z";
            // Un expediente que el espejo aún no conoce llega por los cambios.
            d["expedientes"]!.AsArray().Add(JsonNode.Parse("""
                {"radicado":20503,"nombre":"Nuevo","sistema":"elvinex","secciones":["documentos"],"documentos":[
                 {"id":203,"nombre":"Acta.pdf","version":1,"updatedAt":"2026-12-10T12:00:00.000Z","contenido":"acta"}]}
                """));
        });
        var (codigo, salida) = e.Correr("una-vez");
        Assert.Equal(0, codigo);
        // The absence of a reconciliation summary shows that the edits arrived through the change
        // path.
        Assert.DoesNotContain("Reconciliación", salida);
        Assert.Equal("Poder autenticado", e.Leer($"{Sanchez}/1. Documentos/Poder.pdf"));
        // Renaming the folder moves its nested files, and the old "Pruebas" directory is gone.
        Assert.Equal("foto del choque", e.Leer($"{Sanchez}/1. Documentos/Anexos/Fotos/Choque.jpg"));
        Assert.False(Directory.Exists(Path.Combine(e.Destino, $"{Sanchez}/1. Documentos/Pruebas")));
        Assert.Equal("peticion v3", e.Leer($"{Sanchez}/3. Actuaciones Prejudiciales/Derecho de peticion firmado.docx"));
        Assert.False(e.Existe($"{Sanchez}/3. Actuaciones Prejudiciales/Derecho de peticion.docx"));
        Assert.False(e.Existe("2. Reclamaciones/150002 Gomez/1. Documentos/Cedula.pdf"));
        // A deleted document is moved under "_Archivo del espejo/<today>" with its mirror path
        // kept.
        Assert.Equal("cedula", e.Leer($"_Archivo del espejo/{DateTime.Now:yyyy-MM-dd}/2. Reclamaciones/150002 Gomez/1. Documentos/Cedula.pdf"));
        Assert.Equal("acta", e.Leer("3. Procesos judiciales/20503 Nuevo/1. Documentos/Acta.pdf"));
        // The cursor advances to the newest updatedAt among the edits, the acta's 12:00.
        Assert.Equal("2026-12-10T12:00:00.000Z", Manifiesto.Cargar(e.Destino).Cursor);
    }

    [Fact]
    public void Reconciliar_ArchivaLoQueFaltaYMueveElExpedienteRenombrado()
    {
        using var e = new Entorno();
        e.Conectar();
        e.Correr("una-vez");
        e.Editar(d =>
        {
            // Renames expedient 20501 and empties the documents of expedient 20502.
            d["expedientes"]![2]!["nombre"] = "Ruiz contra Banco";
            d["expedientes"]![3]!["documentos"]!.AsArray().Clear();
        });
        var (codigo, salida) = e.Correr("reconciliar");
        Assert.Equal(0, codigo);
        // Nothing is downloaded; file contents did not change.
        Assert.Contains("Reconciliación: 0 bajados", salida);
        Assert.Equal("demanda radicada", e.Leer("3. Procesos judiciales/20501 Ruiz contra Banco/2. Actuaciones Judiciales/Demanda.pdf"));
        // The old folder is gone, so the expedient was moved, not copied.
        Assert.False(Directory.Exists(Path.Combine(e.Destino, "3. Procesos judiciales/20501 Ruiz vs. Banco")));
        // A document that no longer exists on the server is archived under today's date, not left
        // in place.
        Assert.Equal("contrato", e.Leer($"_Archivo del espejo/{DateTime.Now:yyyy-MM-dd}/3. Procesos judiciales/20502 Lopez/1. Documentos/Contrato.pdf"));
        Assert.False(e.Existe("3. Procesos judiciales/20502 Lopez/1. Documentos/Contrato.pdf"));
        Assert.NotNull(Manifiesto.Cargar(e.Destino).UltimaReconciliacion);
    }

    [Fact]
    public void Ejecutar_LlenaYSeDetieneLimpioConSigint()
    {
        using var e = new Entorno();
        e.Conectar();
        // Started through Iniciar instead of Correr, so the test can signal the process while its
        // loop runs.
        using var p = e.Iniciar("ZalvoZo.dll", "ejecutar", "--config", e.Config);
        // Polls up to 600 × 100 ms, about a minute, for the log line showing that a pass has
        // finished.
        for (var i = 0; i < 600 && !(e.Existe(Log) && e.Leer(Log).Contains("El espejo respira")); i++) Thread.Sleep(100);
        Assert.True(e.Existe($"{Sanchez}/1. Documentos/Poder.pdf"));
        // Sends SIGINT, which Entorno's env wrapper has restored to its default action.
        System.Diagnostics.Process.Start("kill", $"-INT {p.Id}").WaitForExit();
        Assert.True(p.WaitForExit(30_000), "el bucle no se detuvo");
        // A stop on SIGINT must exit with 0 and log "Espejo detenido".
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("Espejo detenido", e.Leer(Log));
    }

    [Fact]
    public void UnaVez_ClaveRechazada_TerminaConCodigo3()
    {
        using var e = new Entorno();
        e.Conectar(clave: "fd-revocada");
        // With the key "fd-revocada", una-vez is expected to exit with code 3.
        Assert.Equal(3, e.Correr("una-vez").Codigo);
    }
}
