/*
 * Unit tests that call the path, system, configuration and manifest helpers directly, in process,
 * without the substitute server or the built program. Each test builds its inputs in memory or in
 * a fresh temporary directory, so the tests share no files. The one shared state is the process
 * environment: the configuration test sets two ZALVOZO_ variables and clears them in a finally
 * block.
 */
namespace ZalvoZo.Tests;

/// <summary>Las reglas en que descansan los comandos: rutas, sistemas, configuración y manifiesto.</summary>
public class ReglasTests
{
    [Fact]
    public void Rutas_Sanear_ReemplazaInvalidosYRecortaElFinal()
    {
        // Colon, slash and tab each become one underscore, so "a:b/c\td" keeps its length of 7.
        Assert.Equal("a_b_c_d", Rutas.Sanear("a:b/c\td"));
        // Trailing dots and spaces are cut, so "Acta. . " loses its last four characters.
        Assert.Equal("Acta", Rutas.Sanear("Acta. . "));
        // A name made only of dots trims to nothing, and the expected result is "_" rather than an
        // empty name.
        Assert.Equal("_", Rutas.Sanear("..."));
    }

    [Fact]
    public void Rutas_CadenaSubcarpetas_ResuelveAncestrosYCortaCiclosYPadresDesconocidos()
    {
        // Ids 3 and 4 name each other as parent and form a cycle; id 5 names parent 99, which is
        // absent from the dictionary.
        var carpetas = new Dictionary<int, EstadoCarpeta>
        {
            [1] = new() { Nombre = "A" },
            [2] = new() { Nombre = "B:", ParentId = 1 },
            [3] = new() { Nombre = "X", ParentId = 4 },
            [4] = new() { Nombre = "Y", ParentId = 3 },
            [5] = new() { Nombre = "Z", ParentId = 99 },
        };
        // The chain is built root first: parent 1 gives "A", then "B:" is sanitized to "B_", and
        // the two are joined with "/".
        Assert.Equal("A/B_", Rutas.CadenaSubcarpetas(2, carpetas));
        // Walking 3 → 4 → 3 revisits a folder, and the expected result is null rather than an
        // endless walk.
        Assert.Null(Rutas.CadenaSubcarpetas(3, carpetas));
        // An unknown parent yields null, not the partial path "Z".
        Assert.Null(Rutas.CadenaSubcarpetas(5, carpetas));
    }

    [Fact]
    public void Rutas_RutaDocExpediente_SoloLaSeccionDocumentosLlevaSubcarpetas()
    {
        string? Sub(int id) => id == 7 ? "Pruebas" : null;
        // With no Seccion set, the document lands in "1. Documentos", and folder 7 adds "Pruebas".
        Assert.Equal("E/1. Documentos/Pruebas/a.pdf",
            Rutas.RutaDocExpediente("E", new DocumentoSync { Nombre = "a.pdf", CarpetaId = 7 }, Sub));
        // Section "actuaciones" maps to "2. Actuaciones" and drops CarpetaId 7, even though the
        // resolver knows it.
        Assert.Equal("E/2. Actuaciones/a.pdf",
            Rutas.RutaDocExpediente("E", new DocumentoSync { Nombre = "a.pdf", Seccion = "actuaciones", CarpetaId = 7 }, Sub));
        // Folder 8 resolves to null, so the file sits directly under "1. Documentos".
        Assert.Equal("E/1. Documentos/a.pdf",
            Rutas.RutaDocExpediente("E", new DocumentoSync { Nombre = "a.pdf", Seccion = "documentos", CarpetaId = 8 }, Sub));
    }

    /// <summary>
    /// Without a name, radicados 100000 through 199999 inclusive give Reclamacion, and the
    /// neighbours 99999 and 200000 give Elvinex. An explicit name wins over the range and matches
    /// in any letter case.
    /// </summary>
    [Theory]
    [InlineData(null, 100000, Sistema.Reclamacion)]
    [InlineData(null, 199999, Sistema.Reclamacion)]
    [InlineData(null, 99999, Sistema.Elvinex)]
    [InlineData(null, 200000, Sistema.Elvinex)]
    [InlineData("ELVINEX", 150000, Sistema.Elvinex)]
    [InlineData("Reclamacion", 5, Sistema.Reclamacion)]
    public void Sistemas_De_NombreExplicitoOLimitesDelRadicado(string? nombre, int radicado, Sistema esperado) =>
        Assert.Equal(esperado, Sistemas.De(nombre, radicado));

    [Fact]
    public void Configuracion_Cargar_ElEntornoLlenaLosVaciosYSeNormaliza()
    {
        var ruta = Path.Combine(Directory.CreateTempSubdirectory().FullName, "config.json");
        // Subdominio and dominioBase are empty, while correo and clave carry padding and capitals,
        // so one load tests both filling and normalising.
        File.WriteAllText(ruta, """{"subdominio":"","correo":" Ana@Firma.CO ","clave":" fd-AbC ","dominioBase":""}""");
        // ZALVOZO_CORREO is set too. The file already has a correo, and the expected value shows
        // that the environment only fills empty fields.
        Environment.SetEnvironmentVariable("ZALVOZO_SUBDOMINIO", " MiFirma ");
        Environment.SetEnvironmentVariable("ZALVOZO_CORREO", "otro@x.y");
        try
        {
            var cfg = Configuracion.Cargar(ruta);
            // Subdominio and correo come back trimmed and lowercased. Clave is only trimmed and
            // keeps "AbC". The empty dominioBase gets a default.
            Assert.Equal(("mifirma", "ana@firma.co", "fd-AbC", "drive-juridico.example"),
                (cfg.Subdominio, cfg.Correo, cfg.Clave, cfg.DominioBase));
            // Completa is expected false for this configuration, which gives no destination
            // folder.
            Assert.False(cfg.Completa);
        }
        finally
        {
            // Environment variables belong to the whole process, so they are cleared to keep them
            // out of other tests.
            Environment.SetEnvironmentVariable("ZALVOZO_SUBDOMINIO", null);
            Environment.SetEnvironmentVariable("ZALVOZO_CORREO", null);
        }
        File.WriteAllText(ruta, "{roto");
        // Malformed JSON must raise rather than yield an empty configuration.
        Assert.Throws<InvalidOperationException>(() => Configuracion.Cargar(ruta));
    }

    [Fact]
    public void Manifiesto_DocAlDia_ExigeVersionArchivoYTamano()
    {
        var destino = Directory.CreateTempSubdirectory().FullName;
        // The file holds 4 bytes, which matches the Tamano registered below.
        File.WriteAllText(Path.Combine(destino, "a.pdf"), "1234");
        var man = Manifiesto.Cargar(destino);
        man.RegistrarDoc("1", "a.pdf", new DocumentoSync { Version = 2, Tamano = 4 });
        Assert.True(man.DocAlDia("1", new DocumentoSync { Version = 2, Tamano = 4 }, destino));
        // A DocumentoSync without Tamano still counts as current when the version matches.
        Assert.True(man.DocAlDia("1", new DocumentoSync { Version = 2 }, destino));
        Assert.False(man.DocAlDia("1", new DocumentoSync { Version = 3, Tamano = 4 }, destino));
        Assert.False(man.DocAlDia("1", new DocumentoSync { Version = 2, Tamano = 5 }, destino));
        // Id "2" was never registered.
        Assert.False(man.DocAlDia("2", new DocumentoSync { Version = 2 }, destino));
        File.Delete(Path.Combine(destino, "a.pdf"));
        // The manifest entry is unchanged, yet the result turns false once the file is gone, so
        // the check also looks at the disk.
        Assert.False(man.DocAlDia("1", new DocumentoSync { Version = 2, Tamano = 4 }, destino));
    }

    [Fact]
    public void Manifiesto_ReencaminarPrefijo_NoTocaHermanosConElMismoComienzo()
    {
        var man = Manifiesto.Cargar(Directory.CreateTempSubdirectory().FullName);
        man.Docs["1"] = new EstadoDoc { Ruta = "A/B/x.pdf" };
        man.Docs["2"] = new EstadoDoc { Ruta = "A/Bx/y.pdf" };
        // "A/B" itself moves and "A/B/x.pdf" moves beneath it, giving the count of 2. "A/Bx/y.pdf"
        // only shares the text prefix, not a whole path segment.
        man.Docs["3"] = new EstadoDoc { Ruta = "A/B" };
        Assert.Equal(2, man.ReencaminarPrefijo("A/B", "A/C"));
        Assert.Equal(["A/C/x.pdf", "A/Bx/y.pdf", "A/C"], man.Docs.Values.Select(d => d.Ruta));
    }

    [Fact]
    public void Manifiesto_Danado_SeApartaYSeArrancaLimpio()
    {
        var destino = Directory.CreateTempSubdirectory().FullName;
        var estado = Manifiesto.CarpetaEstado(destino);
        Directory.CreateDirectory(estado);
        // A truncated JSON array stands in for a corrupted manifest.
        File.WriteAllText(Path.Combine(estado, "manifiesto.json"), "{\"docs\":[");
        // Loading must not throw: it starts with no docs and no cursor, and it sets the bad file
        // aside under a single "danado-" copy.
        var man = Manifiesto.Cargar(destino);
        Assert.Empty(man.Docs);
        Assert.Null(man.Cursor);
        Assert.Single(Directory.GetFiles(estado, "manifiesto.json.danado-*"));
        // Saving after a corrupt load writes a fresh manifest.json.
        man.Guardar();
        Assert.True(File.Exists(Path.Combine(estado, "manifiesto.json")));
    }
}
