using System.Text;

namespace ZalvoZo;

/// <summary>
/// Dónde cae cada documento en el disco, relativo a la raíz del espejo.
/// </summary>
public static class Rutas
{
    public const string NomMisDocs = "1. Mis documentos";
    public const string NomCompartidas = "4. Carpetas compartidas";
    public const string NomArchivo = "_Archivo del espejo";
    public const string NomEstado = "_Espejo Elvinex Drive";

    /// <summary>
    /// Characters Windows rejects in file names; each becomes '_'.
    /// </summary>
    private static readonly char[] Invalidos = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// Control characters are replaced too. Trailing spaces and dots are trimmed, since Windows
    /// drops them, and an empty result becomes "_": "..." gives "_".
    /// </summary>
    public static string Sanear(string nombre)
    {
        var sb = new StringBuilder(nombre.Length);
        foreach (var c in nombre)
            sb.Append(c < 32 || Invalidos.Contains(c) ? '_' : c);
        var limpio = sb.ToString().TrimEnd(' ', '.');
        return limpio.Length == 0 ? "_" : limpio;
    }

    /// <summary>
    /// Carpeta del expediente: carpeta del sistema + "{radicado} {nombre}" (p.e. "10150 Sanchez").
    /// </summary>
    public static string CarpetaExpediente(ExpedienteSync e) =>
        Sistemas.NombreCarpeta(Sistemas.De(e.Sistema, e.Radicado)) + "/" + $"{e.Radicado} {Sanear(e.Nombre)}".Trim();

    /// <summary>
    /// Ruta de un documento de expediente: carpeta-sección + subcarpeta (solo en la sección de documentos, si la hay).
    /// rutaSubcarpeta mapea carpeta_id -> ruta interna de subcarpetas (incluye ancestros).
    /// </summary>
    public static string RutaDocExpediente(string carpetaExpediente, DocumentoSync d, Func<int, string?> rutaSubcarpeta)
    {
        string seccion = Sanear(Secciones.NombreCarpeta(d.Seccion));
        string ruta = $"{carpetaExpediente}/{seccion}";
        // Subfolders apply only to the documents section or a missing section. Other sections stay
        // flat.
        if (d.Seccion is null or "documentos" && d.CarpetaId is {} cid && rutaSubcarpeta(cid) is {} sub)
            ruta += "/" + sub;
        return ruta + "/" + Sanear(d.Nombre);
    }

    /// <summary>
    /// Dónde cae un documento personal relativo a "Mis documentos" (personal). Respeta sus subcarpetas
    /// (rutaSubcarpeta recorre el árbol de parent_id); compatible con datos viejos (carpeta plana).
    /// </summary>
    public static string RutaDocPersonal(DocumentoSync d, Func<int, string?> rutaSubcarpeta)
    {
        string ruta = NomMisDocs;
        if (d.CarpetaId is {} id && rutaSubcarpeta(id) is {} sub)
            ruta += "/" + sub;
        return ruta + "/" + Sanear(d.Nombre);
    }

    /// <summary>Carpeta de una compartida, bajo las carpetas compartidas.</summary>
    public static string CarpetaCompartida(CompartidaSync c) => $"{NomCompartidas}/{Sanear(c.Nombre)} ({c.Id})";
    /// <summary>
    /// Ruta relativa de subcarpetas de una carpeta, resolviendo su árbol de parent_id.
    /// Devuelve null si la carpeta no está en el directorio (el doc cae directo bajo su raíz).
    /// Protegido contra ciclos/padres rotos: corta y devuelve null.
    /// </summary>
    public static string? CadenaSubcarpetas(int carpetaId, IReadOnlyDictionary<int, EstadoCarpeta> carpetas)
    {
        var partes = new List<string>();
        var visitadas = new HashSet<int>();
        int? actual = carpetaId;
        while (actual is {} id)
        {
            // A revisited id means a cycle. A chain deeper than 33 levels counts as broken. Either
            // way the document falls directly under its root.
            if (!visitadas.Add(id) || partes.Count > 32) return null; // ciclo o árbol absurdo
            if (!carpetas.TryGetValue(id, out var c)) return null;   // padre que no conocemos: cae suelto en la raíz
            partes.Add(Sanear(c.Nombre));
            actual = c.ParentId;
        }
        // Parts are collected leaf first: folder "B" whose parent is "A" gives "A/B".
        partes.Reverse();
        return string.Join('/', partes);
    }

    /// <summary>
    /// Relative paths are kept with '/' and converted only here.
    /// </summary>
    public static string EnDisco(string destino, string rutaRelativa) =>
        Path.Combine(destino, rutaRelativa.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Each day gets its own folder, so a path archived on different days does not collide.
    /// </summary>
    public static string RutaArchivado(string rutaRelativa, DateTime hoy) =>
        $"{NomArchivo}/{hoy:yyyy-MM-dd}/{rutaRelativa}";
}
