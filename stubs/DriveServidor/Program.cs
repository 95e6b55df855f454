// Stand-in for the firm's drive server, which is outside code that can't be had here. It serves,
// over HTTPS on 127.0.0.1, the GET endpoints that src/Api.cs calls, computing every answer from one
// JSON data file that is read afresh on each request, so edits to it show in the next run.
//   dotnet stubs/DriveServidor/bin/Debug/net10.0/DriveServidor.dll --puerto 8443
//      --datos stubs/DriveServidor/datos-ejemplo.json --cert /tmp/drive.pem [--subdominio mifirma]
// The certificate is made at start for "<subdominio>.localhost" and written as PEM to --cert.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var puerto = int.Parse(builder.Configuration["puerto"] ?? "8443");
var rutaDatos = Path.GetFullPath(builder.Configuration["datos"] ?? "datos.json");
var host = (builder.Configuration["subdominio"] ?? "mifirma") + ".localhost";

using var rsa = RSA.Create(2048);
var pedido = new CertificateRequest($"CN={host}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var nombres = new SubjectAlternativeNameBuilder();
nombres.AddDnsName(host);
pedido.CertificateExtensions.Add(nombres.Build());
pedido.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
pedido.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
var cert = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(builder.Configuration["cert"] ?? "drive.pem", cert.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, puerto, l => l.UseHttps(cert)));

var opciones = new JsonSerializerOptions(JsonSerializerDefaults.Web);
Datos Leer() => JsonSerializer.Deserialize<Datos>(File.ReadAllText(rutaDatos), opciones)!;

var app = builder.Build();

// Every request carries the Basic credential "correo:clave" of the data file, or gets 401.
app.Use(async (ctx, siguiente) => {
   var d = Leer();
   var esperado = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{d.Correo}:{d.Clave}"));
   if (ctx.Request.Headers.Authorization != esperado) { ctx.Response.StatusCode = 401; return; }
   await siguiente();
});

app.MapGet("/api/drive/sync/arbol", (string sistema, int? offset) => {
   var d = Leer();
   if (d.SinAcceso?.Contains(sistema) == true) return Results.StatusCode(403);
   var todos = d.Expedientes.Where(e => e.Sistema == sistema).ToList();
   var desde = offset ?? 0;
   var pagina = todos.Skip(desde).Take(d.TamanoPagina).ToList();
   return Results.Json(new {
      success = true, expedientes = pagina.Select(e => new { radicado = e.Radicado, nombre = e.Nombre, sistema = e.Sistema }),
      total = todos.Count, offset = desde, hayMas = desde + pagina.Count < todos.Count
   });
});

app.MapGet("/api/drive/sync/arbol/{radicado:int}", (int radicado) => {
   var e = Leer().Expedientes.FirstOrDefault(x => x.Radicado == radicado);
   if (e is null) return Results.NotFound();
   return Results.Json(new {
      success = true, radicado, sistema = e.Sistema, secciones = e.Secciones ?? [],
      carpetas = Vivas(e.Carpetas).Select(c => CarpetaJson(c, radicado)),
      documentos = Vivos(e.Documentos).Select(x => DocJson(x, radicado))
   });
});

app.MapGet("/api/drive/sync/arbol/mis-documentos", () => {
   var m = Leer().MisDocumentos ?? new Bolsa(null, null);
   return Results.Json(new {
      success = true, carpetas = Vivas(m.Carpetas).Select(c => CarpetaJson(c, null)), documentos = Vivos(m.Documentos).Select(x => DocJson(x, null))
   });
});

app.MapGet("/api/drive/sync/compartidas", () =>
   Results.Json(new { success = true, compartidas = (Leer().Compartidas ?? []).Select(c => new { id = c.Id, nombre = c.Nombre }) }));

app.MapGet("/api/drive/sync/compartidas/{id:int}", (int id) => {
   var c = (Leer().Compartidas ?? []).FirstOrDefault(x => x.Id == id);
   if (c is null) return Results.NotFound();
   return Results.Json(new { success = true, soloLectura = c.SoloLectura, documentos = Vivos(c.Documentos).Select(x => DocJson(x, null)) });
});

// Changes later than "desde", oldest first, a page at a time; documents and folders that share
// the last stamp of a page stay in it, so the cursor never splits them.
app.MapGet("/api/drive/sync/cambios", (string desde, string? sistemas, string? misDocumentos) => {
   var d = Leer();
   var corte = DateTime.Parse(desde, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
   var deSistemas = (sistemas ?? "").Split(',');
   var cambios = new List<(DateTime Cuando, object? Doc, object? Carpeta)>();
   void Agregar(List<Documento>? docs, List<Carpeta>? carpetas, int? radicado) {
      cambios.AddRange((docs ?? []).Select(x => (x.UpdatedAt, (object?)DocJson(x, radicado), (object?)null)));
      cambios.AddRange((carpetas ?? []).Select(c => (c.UpdatedAt, (object?)null, (object?)CarpetaJson(c, radicado))));
   }
   foreach (var e in d.Expedientes.Where(e => deSistemas.Contains(e.Sistema))) Agregar(e.Documentos, e.Carpetas, e.Radicado);
   if (misDocumentos == "1" && d.MisDocumentos is { } m) Agregar(m.Documentos, m.Carpetas, null);
   var pendientes = cambios.Where(c => c.Cuando.ToUniversalTime() > corte).OrderBy(c => c.Cuando).ToList();
   var pagina = pendientes.TakeWhile((c, i) => i < d.TamanoPagina || c.Cuando == pendientes[d.TamanoPagina - 1].Cuando).ToList();
   return Results.Json(new {
      success = true,
      cambios = pagina.Where(c => c.Doc is not null).Select(c => c.Doc),
      carpetasCambios = pagina.Where(c => c.Carpeta is not null).Select(c => c.Carpeta),
      cursor = pagina.Count > 0 ? pagina[^1].Cuando.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") : desde,
      hayMas = pagina.Count < pendientes.Count
   });
});

app.MapGet("/api/drive/webdav/doc/{id:int}/{nombre}", (int id, string nombre) => {
   var d = Leer();
   var todos = d.Expedientes.SelectMany(e => e.Documentos ?? [])
      .Concat(d.MisDocumentos?.Documentos ?? [])
      .Concat((d.Compartidas ?? []).SelectMany(c => c.Documentos ?? []));
   var doc = Vivos(todos).FirstOrDefault(x => x.Id == id);
   return doc is null ? Results.NotFound() : Results.Bytes(Encoding.UTF8.GetBytes(doc.Contenido), "application/octet-stream");
});

app.Run();

static IEnumerable<Carpeta> Vivas(IEnumerable<Carpeta>? carpetas) => (carpetas ?? []).Where(c => !c.Eliminado);
static IEnumerable<Documento> Vivos(IEnumerable<Documento>? docs) => (docs ?? []).Where(x => !x.Eliminado);

static object CarpetaJson(Carpeta c, int? radicado) =>
   new { id = c.Id, nombre = c.Nombre, parentId = c.ParentId, radicado, updatedAt = c.UpdatedAt, eliminado = c.Eliminado };

static object DocJson(Documento x, int? radicado) => new {
   id = x.Id, nombre = x.Nombre, seccion = x.Seccion, carpetaId = x.CarpetaId, radicado, version = x.Version,
   tamano = Encoding.UTF8.GetByteCount(x.Contenido), updatedAt = x.UpdatedAt, eliminado = x.Eliminado
};

record Datos(string Correo, string Clave, int TamanoPagina, List<string>? SinAcceso, List<Expediente> Expedientes,
   Bolsa? MisDocumentos, List<Compartida>? Compartidas);
record Expediente(int Radicado, string Nombre, string Sistema, List<string>? Secciones, List<Carpeta>? Carpetas, List<Documento>? Documentos);
record Carpeta(int Id, string Nombre, int? ParentId, DateTime UpdatedAt, bool Eliminado);
record Documento(int Id, string Nombre, string? Seccion, int? CarpetaId, int Version, DateTime UpdatedAt, bool Eliminado, string Contenido);
record Bolsa(List<Carpeta>? Carpetas, List<Documento>? Documentos);
record Compartida(int Id, string Nombre, bool SoloLectura, List<Documento>? Documentos);
