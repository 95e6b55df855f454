/*
 * Talks to the drive server over HTTP. Each call builds a fresh authenticated GET request against
 * the firm's base URL. JSON endpoints go through one generic reader that deserializes the body and
 * retries. ArbolCompleto pages through the case listing by offset, and DescargarATemporal streams
 * a document's bytes to a uniquely named temp file. All instances share one static HttpClient. The
 * Basic credential header is computed once per instance. Both retry loops allow three attempts,
 * waiting 5 s and then 15 s between them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ZalvoZo;

/// <summary>
/// Respuesta no exitosa de la API. Status permite distinguir una rotura de credencial
/// (401/403 — no se reintenta) de un documento inexistente (404).
/// </summary>
public sealed class ApiException(HttpStatusCode status) : Exception((int)status + " en la API") {
   public HttpStatusCode Status { get; } = status;
   /// <summary>
   /// The two retry loops in Api check this to stop retrying at once when the credential is
   /// rejected.
   /// </summary>
   public bool EsCredencial => Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}

/// <summary>
/// Cliente de los endpoints del Drive. Sin estado, salvo el HttpClient reutilizable
/// y el header de autenticación (Basic con correo y clave de aplicación).
/// </summary>
public sealed class Api {
   /// <summary>
   /// Static, so every Api instance shares one client and its connections. When the 10-minute
   /// timeout expires, the client throws TaskCanceledException, and the retry filters treat that as
   /// retryable as long as the caller's token is not cancelled.
   /// </summary>
   private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

   private readonly Uri _base;
   private readonly AuthenticationHeaderValue _auth;
   private readonly Registro _log;

   public Api(Configuracion cfg, Registro log) {
      _base = cfg.UrlBase;
      // The credential is "correo:clave" encoded as UTF-8 and then Base64, built once and attached
      // to every request.
      _auth = new AuthenticationHeaderValue("Basic",
         Convert.ToBase64String(Encoding.UTF8.GetBytes($"{cfg.Correo}:{cfg.Clave}")));
      _log = log;
   }

   private HttpRequestMessage Req(string ruta) {
      // The route is relative with no leading slash, and UrlBase has no path, so "api/drive/..."
      // resolves directly under the host root.
      var m = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, ruta));
      // A new message is built for every attempt because HttpClient refuses to send the same
      // request message twice.
      m.Headers.Authorization = _auth;
      return m;
   }

   // Reintento con backoff de 5/15 s ante error de red o respuesta no exitosa, máximo 3
   // intentos. Un 401/403 (clave inválida/sin permiso) no se reintenta.
   private async Task<T> Json<T>(string ruta, CancellationToken ct) {
      // The loop has no exit condition; it ends by returning, or by an exception that the catch
      // filter does not accept.
      for (var intento = 1; ; intento++) {
         try {
            using var resp = await Http.SendAsync(Req(ruta), ct);
            if (!resp.IsSuccessStatusCode) {
               var ex = new ApiException(resp.StatusCode);
               // Non-success is handled in two ways. On the final attempt, or on 401/403, it
               // throws ApiException, which the catch filter ignores, so it reaches the caller.
               // Otherwise it is turned into an HttpRequestException so the filter retries it.
               // Example: 500, 500, 500 waits 5 s, then 15 s, then throws ApiException(500).
               if (ex.EsCredencial || intento >= 3) throw ex;
               throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
            }
            // A body that is the JSON literal null becomes a BadGateway ApiException, which is not
            // retried; malformed JSON throws JsonException, which is not retried either.
            return JsonSerializer.Deserialize<T>(await resp.Content.ReadAsStringAsync(ct))
                   ?? throw new ApiException(HttpStatusCode.BadGateway);
         } catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested && intento < 3) {
            _log.Aviso($"Reintento {intento}/3 de {ruta}: {e.Message}");
            // Computes the wait from the attempt number: attempt 1 waits 5 s and attempt 2 waits
            // 15 s. The delay itself stops early on cancellation.
            await Task.Delay(TimeSpan.FromSeconds(intento * 10 - 5), ct);
         }
      }
   }

   // ---- listados ---------------------------------------------------------

   public Task<RespuestaArbol> Arbol(Sistema sistema, int offset, CancellationToken ct) =>
      Json<RespuestaArbol>($"api/drive/sync/arbol?sistema={Sistemas.Slug(sistema)}&offset={offset}&respaldo=1", ct);

   /// <summary>
   /// Advances the offset by the number of cases received, not by a fixed page size. Example: pages
   /// of 50, 50 and 20 with hayMas true, true, false use offsets 0, 50 and 100 and return 120
   /// cases.
   /// </summary>
   public async Task<List<ExpedienteSync>> ArbolCompleto(Sistema sistema, CancellationToken ct) {
      var todos = new List<ExpedienteSync>();
      for (var offset = 0; ; ) {
         var r = await Arbol(sistema, offset, ct);
         todos.AddRange(r.Expedientes);
         // A null HayMas counts as the end, and so does an empty page; this keeps a server that
         // claims more but sends nothing from looping forever.
         if (r.HayMas != true || r.Expedientes.Count == 0) break;
         offset += r.Expedientes.Count;
      }
      return todos;
   }

   public Task<RespuestaDocumentos> DocumentosDeExpediente(int radicado, CancellationToken ct) =>
      Json<RespuestaDocumentos>($"api/drive/sync/arbol/{radicado}", ct);

   public Task<RespuestaDocumentos> MisDocumentos(CancellationToken ct) =>
      Json<RespuestaDocumentos>("api/drive/sync/arbol/mis-documentos", ct);

   public Task<RespuestaCompartidas> Compartidas(CancellationToken ct) =>
      Json<RespuestaCompartidas>("api/drive/sync/compartidas", ct);

   public Task<RespuestaContenidoCompartida> ContenidoCompartida(int id, CancellationToken ct) =>
      Json<RespuestaContenidoCompartida>($"api/drive/sync/compartidas/{id}", ct);

   public Task<RespuestaCambios> Cambios(string desde, CancellationToken ct) =>
      Json<RespuestaCambios>($"api/drive/sync/cambios?desde={Uri.EscapeDataString(desde)}&sistemas=elvinex,reclamacion&misDocumentos=1&respaldo=1", ct);

   /// <summary>
   /// Descarga un documento a un archivo temporal propio dentro de <paramref name="carpetaTmp"/>
   /// y devuelve su ruta; el llamador lo mueve a su ubicación definitiva.
   /// Un 404 no se reintenta.
   /// </summary>
   public async Task<string> DescargarATemporal(int documentoId, string nombre, string carpetaTmp,
         CancellationToken ct) {
      Directory.CreateDirectory(carpetaTmp);
      // The document id plus a new GUID makes the name unique per call, so two downloads of the
      // same document cannot clash; all attempts within one call reuse this path.
      var tmp = Path.Combine(carpetaTmp, $"dl-{documentoId}-{Guid.NewGuid():N}.tmp");
      for (var intento = 1; ; intento++) {
         try {
            // EscapeDataString also escapes '/', so a name containing slashes stays a single path
            // segment.
            using var resp = await Http.SendAsync(Req($"api/drive/webdav/doc/{documentoId}/{Uri.EscapeDataString(nombre)}"),
               HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) {
               var ex = new ApiException(resp.StatusCode);
               // A 404 is thrown straight away as well, so the caller can tell a missing document
               // from a transient failure.
               if (ex.EsCredencial || resp.StatusCode == HttpStatusCode.NotFound || intento >= 3) throw ex;
               throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
            }
            // FileMode.Create truncates whatever an earlier failed attempt left at the same path.
            await using var destino = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
            await resp.Content.CopyToAsync(destino, ct);
            return tmp;
         } catch (Exception e) when ((e is HttpRequestException or IOException or TaskCanceledException) && !ct.IsCancellationRequested && intento < 3) {
            _log.Aviso($"Reintento {intento}/3 descargando doc {documentoId}: {e.Message}");
            // The partial file is removed before waiting; if deleting it fails, the error is
            // ignored, and the next attempt's Create truncates the file anyway.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
            await Task.Delay(TimeSpan.FromSeconds(intento * 10 - 5), ct);
         } catch {
            // Last attempt or cancelled: the partial file is removed before the error goes up.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
            throw;
         }
      }
   }
}
