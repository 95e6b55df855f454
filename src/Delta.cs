/*
 * Applies server-side changes to the local mirror and keeps the state that makes this possible.
 * Delta.Ciclo reads pages of changes starting at the manifest's cursor. Documents go to
 * Sincronizador, which archives, downloads, or syncs a whole case that was unknown. Folder changes
 * move, create or archive local directories. Manifiesto keeps documents, folders and cases keyed
 * by id, together with the cursor, in manifiesto.json inside a state folder under the destination.
 * It is rewritten through a temp file. Stored paths are relative and use '/'; Rutas.EnDisco maps
 * them onto disk.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoZo;

/// <summary>
/// Ciclo incremental: pide al servidor los cambios desde el cursor del manifiesto y los
/// aplica (documentos nuevos/modificados/borrados y carpetas renombradas, movidas o borradas).
/// </summary>
public sealed class Delta {
   private readonly Configuracion _cfg;
   private readonly Api _api;
   private readonly Manifiesto _man;
   private readonly Sincronizador _sync;
   private readonly Registro _log;

   public Delta(Configuracion cfg, Api api, Manifiesto man, Sincronizador sync, Registro log) {
      _cfg = cfg;
      _api = api;
      _man = man;
      _sync = sync;
      _log = log;
   }

   /// <summary>Aplica todas las páginas de cambios pendientes. Sin cursor no hace nada. Devuelve cuántos cambios aplicó.</summary>
   public async Task<int> Ciclo(CancellationToken ct) {
      // A null cursor means there is no starting point, so nothing is fetched.
      if (_man.Cursor is null) return 0;
      var aplicados = 0;
      RespuestaCambios r;
      do {
         r = await _api.Cambios(_man.Cursor!, ct);
         foreach (var doc in r.Cambios) {
            // Cancellation is checked only between documents; folder changes within a page always
            // run to the end.
            ct.ThrowIfCancellationRequested();
            await AplicarDoc(doc, ct);
            aplicados++;
         }
         foreach (var carpeta in r.CarpetasCambios ?? new List<CarpetaSync>()) {
            AplicarCarpeta(carpeta);
            aplicados++;
         }
         // The cursor is advanced and saved only after the whole page has been applied. If a
         // document throws partway through, the stored cursor still points before that page, and
         // the next cycle requests it again.
         _man.Cursor = r.Cursor;
         _man.Guardar();
      } while (r.HayMas == true);
      // The count covers deletions, folder changes and documents of unknown cases, including those
      // that were only deferred.
      return aplicados;
   }

   private async Task AplicarDoc(DocumentoSync d, CancellationToken ct) {
      var clave = Manifiesto.ClaveDoc(d.Id);
      // A deletion is handled by key alone, whether or not the document belonged to a case.
      if (d.Eliminado) {
         _sync.ArchivarDoc(clave, "borrado en el servidor");
         return;
      }
      string ruta;
      if (d.Radicado is { } radicado) {
         // For a case not in the manifest, the listings are refreshed. If the case then appears,
         // the whole case is synced and this document needs no separate handling; if not, it is
         // skipped, even though the cursor still moves past it.
         if (!_man.Expedientes.ContainsKey(radicado)) {
            _log.Info($"Expediente {radicado} desconocido — refrescando listados.");
            await _sync.RefrescarExpedientes(ct);
            if (_man.Expedientes.ContainsKey(radicado)) {
               await _sync.SincronizarExpediente(radicado, null, ct);
               return;
            }
            _log.Aviso($"Expediente {radicado} no aparece en los listados — doc {d.Id} queda para la reconciliación.");
            return;
         }
         ruta = Rutas.RutaDocExpediente(_man.Expedientes[radicado].Carpeta, d,
            cid => Rutas.CadenaSubcarpetas(cid, _man.Carpetas));
      } else {
         // A document without a radicado is placed under personal documents.
         ruta = Rutas.RutaDocPersonal(d, cid => Rutas.CadenaSubcarpetas(cid, _man.Carpetas));
      }
      await _sync.AsegurarDoc(clave, ruta, d, ct);
   }

   private void AplicarCarpeta(CarpetaSync c) {
      if (c.Eliminado) {
         ArchivarCarpeta(c);
         return;
      }
      // The old path must be read before RegistrarCarpeta overwrites the name and parent. Example:
      // folder 7 renamed from "Pruebas" to "Anexos" gives an old path ending in /Pruebas and a new
      // one ending in /Anexos, which triggers a move.
      var rutaAnterior = RutaActualDeCarpeta(c.Id);
      _man.RegistrarCarpeta(c);
      var contenedor = _man.ContenedorDeCarpeta(c.Id);
      var sub = Rutas.CadenaSubcarpetas(c.Id, _man.Carpetas);
      // By this point the folder is already registered; the manifest reaches disk when Ciclo saves
      // at the end of the page.
      if (contenedor is null || sub is null) {
         _log.Aviso($"Carpeta {c.Id} ({c.Nombre}): contenedor desconocido — la reconciliación la cuadra.");
         return;
      }
      var rutaNueva = contenedor + "/" + sub;
      // A null old path means the folder is new, so it is only created.
      if (rutaAnterior is not null && rutaAnterior != rutaNueva) {
         _sync.MoverCarpetaLocal(rutaAnterior, rutaNueva, "carpeta renombrada o movida");
      }
      // CreateDirectory does nothing when the directory exists, so this also runs harmlessly for
      // unchanged folders.
      Directory.CreateDirectory(Rutas.EnDisco(_cfg.CarpetaDestino, rutaNueva));
      _man.Guardar();
   }

   private void ArchivarCarpeta(CarpetaSync c) {
      // The path is computed before the entry is removed, because building the subfolder chain
      // needs that entry.
      var ruta = RutaActualDeCarpeta(c.Id);
      _man.Carpetas.Remove(c.Id);
      if (ruta is null) return;
      var origen = Rutas.EnDisco(_cfg.CarpetaDestino, ruta);
      if (Directory.Exists(origen)) {
         var rutaArchivado = Rutas.RutaArchivado(ruta, DateTime.Now);
         var destino = Rutas.EnDisco(_cfg.CarpetaDestino, rutaArchivado);
         // When an archive target with the same name already exists, the folder id is appended,
         // for example "Pruebas (7)".
         if (Directory.Exists(destino)) destino += $" ({c.Id})";
         Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
         try {
            Directory.Move(origen, destino);
            _log.Info($"Carpeta archivada (borrada en el servidor): {ruta} → {Path.GetRelativePath(_cfg.CarpetaDestino, destino)}");
         } catch (IOException ex) {
            _log.Aviso($"No se pudo archivar la carpeta {ruta}: {ex.Message}");
            // When the move fails, the documents under the folder stay in the manifest and nothing
            // is saved here.
            return;
         }
      }
      // The trailing "/" makes sure a sibling such as "Pruebas 2" does not match "Pruebas". The
      // entries are dropped rather than repointed, because the files moved with the directory.
      var claves = _man.Docs
         .Where(kv => kv.Value.Ruta.StartsWith(ruta + "/", StringComparison.Ordinal))
         .Select(kv => kv.Key)
         .ToList();
      foreach (var clave in claves) _man.Docs.Remove(clave);
      _man.Guardar();
   }

   private string? RutaActualDeCarpeta(int carpetaId) {
      var contenedor = _man.ContenedorDeCarpeta(carpetaId);
      if (contenedor is null) return null;
      var sub = Rutas.CadenaSubcarpetas(carpetaId, _man.Carpetas);
      // Null when either the container or the subfolder chain cannot be resolved from the
      // manifest.
      return sub is null ? null : contenedor + "/" + sub;
   }
}

/// <summary>Estado por documento: versión, tamaño y ruta relativa con que se bajó.</summary>
public sealed class EstadoDoc {
   [JsonPropertyName("version")] public int Version { get; set; }
   /// <summary>
   /// Null when the server reported no size; DocAlDia then skips the length check.
   /// </summary>
   [JsonPropertyName("tamano")] public long? Tamano { get; set; }
   [JsonPropertyName("ruta")] public string Ruta { get; set; } = "";
   [JsonPropertyName("actualizado")] public DateTime Actualizado { get; set; }
}

/// <summary>Estado por carpeta virtual (nombre y padre), para armar la ruta local sin consultar.</summary>
public sealed class EstadoCarpeta {
   [JsonPropertyName("nombre")] public string Nombre { get; set; } = "";
   [JsonPropertyName("parentId")] public int? ParentId { get; set; }
   /// <summary>
   /// Null means the folder belongs under personal documents rather than a case, as used by
   /// ContenedorDeCarpeta.
   /// </summary>
   [JsonPropertyName("radicado")] public int? Radicado { get; set; }
}

public sealed class EstadoExpediente {
   /// <summary>
   /// The case's relative folder, used as the prefix for its documents and subfolders.
   /// </summary>
   [JsonPropertyName("carpeta")] public string Carpeta { get; set; } = "";
   [JsonPropertyName("nombre")] public string Nombre { get; set; } = "";
   [JsonPropertyName("completado")] public bool Completado { get; set; }
   [JsonPropertyName("sistema")] public string Sistema { get; set; } = "elvinex";
}

/// <summary>
/// Manifiesto: estado no secreto del Espejo (docs → ruta/versión/tamaño, carpetas,
/// expedientes, cursor). Se escribe atómico (<c>.tmp</c>+rename).
/// </summary>
public sealed class Manifiesto {
   [JsonPropertyName("formato")] public int Formato { get; set; } = 1;
   /// <summary>
   /// An opaque server string, sent back as is by Api.Cambios.
   /// </summary>
   [JsonPropertyName("cursor")] public string? Cursor { get; set; }
   [JsonPropertyName("docs")] public Dictionary<string, EstadoDoc> Docs { get; set; } = new();
   /// <summary>
   /// Integer keys are written as JSON object keys, which are strings, and read back as ints by
   /// System.Text.Json.
   /// </summary>
   [JsonPropertyName("carpetas")] public Dictionary<int, EstadoCarpeta> Carpetas { get; set; } = new();
   [JsonPropertyName("expedientes")] public Dictionary<int, EstadoExpediente> Expedientes { get; set; } = new();
   [JsonPropertyName("llenadoCompletado")] public bool LlenadoCompletado { get; set; }
   [JsonPropertyName("ultimaReconciliacion")] public DateTime? UltimaReconciliacion { get; set; }
   /// <summary>
   /// Set only by Cargar; Guardar writes to this path.
   /// </summary>
   [JsonIgnore] private string _ruta = "";

   private static readonly JsonSerializerOptions OpcionesJson = new() { WriteIndented = false };

   /// <summary>Carpeta de estado dentro del destino.</summary>
   public static string CarpetaEstado(string destino) => Path.Combine(destino, Rutas.NomEstado);

   public static Manifiesto Cargar(string destino) {
      var ruta = Path.Combine(CarpetaEstado(destino), "manifiesto.json");
      Manifiesto m;
      if (File.Exists(ruta)) {
         try { m = JsonSerializer.Deserialize<Manifiesto>(File.ReadAllText(ruta)) ?? new Manifiesto(); }
         catch (JsonException) {
            // archivo dañado: se aparta y se arranca limpio
            var apartado = ruta + $".danado-{DateTime.Now:yyyyMMddHHmmss}";
            File.Move(ruta, apartado);
            m = new Manifiesto();
         }
      } else m = new Manifiesto();
      m._ruta = ruta;
      return m;
   }

   /// <summary>Atómico: .tmp + move con reemplazo.</summary>
   public void Guardar() {
      Directory.CreateDirectory(Path.GetDirectoryName(_ruta)!);
      var tmp = _ruta + ".tmp";
      File.WriteAllText(tmp, JsonSerializer.Serialize(this, OpcionesJson));
      // Replacing the file with a move means a reader never sees half-written JSON; a crash leaves
      // the previous manifest in place next to a stray .tmp file.
      File.Move(tmp, _ruta, overwrite: true);
   }

   // ---- consultas sobre docs ---------------------------------------------

   public EstadoDoc? Doc(string clave) => Docs.GetValueOrDefault(clave);

   /// <summary>
   /// Shared-folder documents use the "c{shared}-{doc}" form, so they never collide with the plain
   /// numeric keys.
   /// </summary>
   public static string ClaveDoc(int docId) => docId.ToString();
   public static string ClaveDocCompartida(int compartidaId, int docId) => $"c{compartidaId}-{docId}";

   /// <summary>
   /// Al día: misma versión que el manifiesto y el archivo existe en su ruta con el tamaño
   /// que informa el servidor (si lo informa).
   /// </summary>
   public bool DocAlDia(string clave, DocumentoSync d, string destino) {
      var reg = Doc(clave);
      // A missing server version counts as 0, which matches how RegistrarDoc stores it.
      if (reg is null || (d.Version ?? 0) != reg.Version) return false;
      var ruta = Rutas.EnDisco(destino, reg.Ruta);
      if (!File.Exists(ruta)) return false;
      // Size is compared only when the server reports a non-negative size. Example: versions 3 and
      // 3, a 1000-byte local file and 1024 reported gives false, so the document is downloaded
      // again.
      if (d.Tamano is { } esperado && esperado >= 0) {
         try { if (new FileInfo(ruta).Length != esperado) return false; }
         catch (IOException) { return false; }
      }
      return true;
   }

   /// <summary>Registra un documento bajado.</summary>
   public void RegistrarDoc(string clave, string ruta, DocumentoSync d) {
      // The whole entry is replaced; Actualizado takes the server's timestamp, not the local time.
      Docs[clave] = new EstadoDoc {
         Ruta = ruta, Version = d.Version ?? 0, Tamano = d.Tamano, Actualizado = d.ActualizadoEn
      };
   }

   public void RegistrarCarpeta(CarpetaSync c) {
      Carpetas[c.Id] = new EstadoCarpeta { Nombre = c.Nombre, ParentId = c.ParentId, Radicado = c.Radicado };
   }

   /// <summary>Ruta relativa completa de una carpeta virtual (contenedor + subcarpetas), o null si el estado está incompleto.</summary>
   public string? RutaCarpeta(int carpetaId, string carpetaContenedor) {
      var sub = Rutas.CadenaSubcarpetas(carpetaId, Carpetas);
      return sub is null ? null : carpetaContenedor + "/" + sub;
   }

   /// <summary>Contenedor de una carpeta virtual según su raíz conocida: expediente del manifiesto o Mis documentos.</summary>
   public string? ContenedorDeCarpeta(int carpetaId) {
      // Unknown folder, or a case missing from the manifest, gives null. A case folder gives the
      // case folder plus the documents section name; anything else goes under personal documents.
      if (!Carpetas.TryGetValue(carpetaId, out var c)) return null;
      if (c.Radicado is { } r) {
         return Expedientes.TryGetValue(r, out var exp) ? exp.Carpeta + "/" + Secciones.NombreCarpeta("documentos") : null;
      }
      return Rutas.NomMisDocs;
   }

   /// <summary>Reapunta todos los docs que vivían bajo <paramref name="prefijoViejo"/> al nuevo prefijo (carpeta tocada/renombrada). Devuelve cuántos.</summary>
   public int ReencaminarPrefijo(string prefijoViejo, string prefijoNuevo) {
      var n = 0;
      foreach (var (clave, doc) in Docs) {
         // Matches the exact path or the path plus "/". Example: old "A/B" and new "A/C" turn
         // "A/B/x.pdf" into "A/C/x.pdf" and leave "A/Bx/y" alone. Entries are changed in place and
         // not saved.
         if (doc.Ruta == prefijoViejo || doc.Ruta.StartsWith(prefijoViejo + "/", StringComparison.Ordinal)) {
            doc.Ruta = prefijoNuevo + doc.Ruta[prefijoViejo.Length..];
            n++;
         }
      }
      return n;
   }
}
