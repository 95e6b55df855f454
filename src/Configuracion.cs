/*
 * Loads, fills in, prompts for and saves the client settings as JSON. RutaPorDefecto chooses the
 * file: an explicit argument first, then ZALVOZO_CONFIG, then a folder under application data.
 * Cargar reads the file and fills each blank field from its environment variable, normalizing
 * case. Conectar runs Cargar, asks for or takes from flags each required value, checks that the
 * settings are complete, creates the destination and calls Guardar. RutaArchivo is set only by
 * Cargar, and Guardar writes back to that path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoZo;

/// <summary>
/// Configuración del cliente: {ApplicationData}/zalvozo/config.json, o la ruta dada
/// o la de ZALVOZO_CONFIG. Fuera de Windows se escribe con modo 600 (lleva credenciales).
/// Cada dato vacío en el archivo se toma de su variable de entorno.
/// La clave es la clave de aplicación (fd-…) de Perfil > Claves para Office y Drive.
/// </summary>
public sealed class Configuracion {
   [JsonPropertyName("subdominio")] public string Subdominio { get; set; } = "";
   [JsonPropertyName("correo")] public string Correo { get; set; } = "";
   [JsonPropertyName("clave")] public string Clave { get; set; } = "";
   [JsonPropertyName("carpetaDestino")] public string CarpetaDestino { get; set; } = "";
   /// <summary>Raíz del host de la firma (la URL es subdominio.dominioBase). Por defecto drive-juridico.example.</summary>
   [JsonPropertyName("dominioBase")] public string DominioBase { get; set; } = "drive-juridico.example";
   /// <summary>
   /// Defaults to 120; Conectar only replaces it with a flag value of 30 or more.
   /// </summary>
   [JsonPropertyName("intervaloSegundos")] public int IntervaloSegundos { get; set; } = 120;
   [JsonPropertyName("reconciliacionDias")] public int ReconciliacionDias { get; set; } = 7;

   /// <summary>
   /// Not serialized, so the file never records its own location.
   /// </summary>
   [JsonIgnore] public string RutaArchivo { get; private set; } = "";

   private static readonly JsonSerializerOptions OpcionesJson = new() { WriteIndented = true };

   public Uri UrlBase => new($"https://{Subdominio}.{DominioBase}");

   /// <summary>
   /// DominioBase is left out of the check because Cargar always falls back to a default for it.
   /// </summary>
   public bool Completa => !string.IsNullOrWhiteSpace(Subdominio)
      && !string.IsNullOrWhiteSpace(Correo)
      && !string.IsNullOrWhiteSpace(Clave)
      && !string.IsNullOrWhiteSpace(CarpetaDestino);

   public static string RutaPorDefecto(string? rutaArg) {
      if (!string.IsNullOrWhiteSpace(rutaArg)) return Path.GetFullPath(rutaArg);
      var env = Environment.GetEnvironmentVariable("ZALVOZO_CONFIG");
      if (!string.IsNullOrWhiteSpace(env)) return Path.GetFullPath(env);
      var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      // GetFolderPath returns an empty string when the special folder does not exist; in that case
      // the executable's folder is used instead.
      if (string.IsNullOrEmpty(appdata)) appdata = AppContext.BaseDirectory;
      return Path.Combine(appdata, "zalvozo", "config.json");
   }

   public static Configuracion Cargar(string ruta) {
      Configuracion cfg;
      if (File.Exists(ruta)) {
         try {
            // A file holding only null gives default settings; malformed JSON is reported with the
            // path, while I/O errors propagate unchanged.
            cfg = JsonSerializer.Deserialize<Configuracion>(File.ReadAllText(ruta)) ?? new Configuracion();
         } catch (JsonException) {
            throw new InvalidOperationException($"Config ilegible: {ruta}");
         }
      } else cfg = new Configuracion();

      // A non-blank file value wins, and the environment only fills blanks. Example: subdominio ""
      // in the file and ZALVOZO_SUBDOMINIO " MiFirma " give "mifirma".
      cfg.Subdominio = Primero(cfg.Subdominio, Env("ZALVOZO_SUBDOMINIO")).Trim().ToLowerInvariant();
      cfg.Correo = Primero(cfg.Correo, Env("ZALVOZO_CORREO")).Trim().ToLowerInvariant();
      // The key and the folder are only trimmed, so their letter case is kept.
      cfg.Clave = Primero(cfg.Clave, Env("ZALVOZO_CLAVE")).Trim();
      cfg.CarpetaDestino = Primero(cfg.CarpetaDestino, Env("ZALVOZO_DESTINO")).Trim();
      // The third fallback restores the default domain when the file has an empty dominioBase and
      // the variable is unset.
      cfg.DominioBase = Primero(cfg.DominioBase, Env("ZALVOZO_DOMINIO"), "drive-juridico.example").Trim().ToLowerInvariant();
      cfg.RutaArchivo = ruta;
      return cfg;
   }

   public void Guardar() {
      Directory.CreateDirectory(Path.GetDirectoryName(RutaArchivo)!);
      // The key is written as plain JSON text; on non-Windows systems the permissions are
      // restricted only after the write.
      File.WriteAllText(RutaArchivo, JsonSerializer.Serialize(this, OpcionesJson));
      if (!OperatingSystem.IsWindows()) {
         try { File.SetUnixFileMode(RutaArchivo, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
         catch (Exception) { } // mejor esfuerzo
      }
   }

   /// <summary>
   /// --conectar: pide subdominio/correo/clave/carpeta (cada dato acepta los flags subdominio/
   /// correo/clave/destino para no-interactivo; además dominio e intervalo) y escribe la config.
   /// No descarga nada.
   /// </summary>
   public static Configuracion Conectar(string ruta, Dictionary<string, string> flags) {
      // Loading first means values already in the file or in the environment are offered as
      // defaults in the prompts.
      var actual = Cargar(ruta);
      Console.WriteLine("== Conexión del Espejo Elvinex Drive ==");
      Console.WriteLine("La clave de aplicación se genera en Mi Perfil > Claves para Office y Drive.");
      Console.WriteLine();

      actual.Subdominio = PedirDato("Subdominio de la firma (el de la URL, ej: mifirma)",
         flags.GetValueOrDefault("subdominio"), actual.Subdominio).ToLowerInvariant();
      actual.Correo = PedirDato("Correo del administrador",
         flags.GetValueOrDefault("correo"), actual.Correo).ToLowerInvariant();
      actual.Clave = PedirDato("Clave de aplicación (fd-...)",
         flags.GetValueOrDefault("clave"), actual.Clave);
      // A relative folder is resolved against the current working directory before it is stored;
      // an empty one stays empty so that the check below reports it.
      actual.CarpetaDestino = PedirDato("Carpeta destino del respaldo",
         flags.GetValueOrDefault("destino"), actual.CarpetaDestino) is { Length: > 0 } destino ? Path.GetFullPath(destino) : "";
      if (flags.TryGetValue("dominio", out var dom) && !string.IsNullOrWhiteSpace(dom)) actual.DominioBase = dom.Trim().ToLowerInvariant();
      // A value that does not parse, or is under 30, is ignored without warning; for example "10"
      // leaves the interval unchanged.
      if (flags.TryGetValue("intervalo", out var inter) && int.TryParse(inter, out var i) && i >= 30) actual.IntervaloSegundos = i;

      // Validation runs after every prompt, and nothing is written when a required value is
      // missing.
      if (!actual.Completa)
         throw new InvalidOperationException("Faltan datos: subdominio, correo, clave y carpeta destino son obligatorios.");

      Directory.CreateDirectory(actual.CarpetaDestino);
      actual.Guardar();
      Console.WriteLine();
      Console.WriteLine($"Configuración guardada en {ruta}");
      return actual;
   }

   /// <summary>
   /// A non-blank flag skips the prompt. Otherwise the current value is shown in brackets, and an
   /// empty line or end of input keeps it.
   /// </summary>
   private static string PedirDato(string etiqueta, string? valorFlag, string valorActual) {
      if (!string.IsNullOrWhiteSpace(valorFlag)) return valorFlag.Trim();
      var sufijo = string.IsNullOrWhiteSpace(valorActual) ? "" : $" [{valorActual}]";
      Console.Write($"{etiqueta}{sufijo}: ");
      var entrada = Console.ReadLine()?.Trim() ?? "";
      return entrada.Length > 0 ? entrada : valorActual;
   }

   private static string Env(string nombre) => Environment.GetEnvironmentVariable(nombre) ?? "";
   /// <summary>
   /// Returns the first argument that is not null or whitespace, or "" when all of them are.
   /// </summary>
   private static string Primero(params string[] valores) => valores.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
}
