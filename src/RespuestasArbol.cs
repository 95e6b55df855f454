/*
 * Classes that the JSON responses of the case-listing and document-listing endpoints are read
 * into. Api.Json<T> deserializes them, matching fields by the exact names given in
 * JsonPropertyName.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoZo;

// ---------------------------------------------------------------------------
// Arbol    GET /api/drive/sync/arbol (sistema, offset, respaldo=1)
// ---------------------------------------------------------------------------

public sealed class RespuestaArbol {
   [JsonPropertyName("success")] public bool Success { get; set; }
   [JsonPropertyName("expedientes")] public List<ExpedienteSync> Expedientes { get; set; } = new();
   [JsonPropertyName("total")] public int Total { get; set; }
   [JsonPropertyName("offset")] public int? Offset { get; set; }
   /// <summary>
   /// Nullable: ArbolCompleto treats a missing value as the last page.
   /// </summary>
   [JsonPropertyName("hayMas")] public bool? HayMas { get; set; }
}

public sealed class ExpedienteSync {
   [JsonPropertyName("radicado")] public int Radicado { get; set; }
   [JsonPropertyName("nombre")] public string Nombre { get; set; } = "";
   [JsonPropertyName("sistema")] public string? Sistema { get; set; }
}

// ---------------------------------------------------------------------------
// Documentos   GET /api/drive/sync/arbol/{r}, arbol/mis-documentos
// ---------------------------------------------------------------------------

public sealed class RespuestaDocumentos {
   [JsonPropertyName("success")] public bool Success { get; set; }
   [JsonPropertyName("radicado")] public int? Radicado { get; set; }
   [JsonPropertyName("sistema")] public string? Sistema { get; set; }
   [JsonPropertyName("secciones")] public List<string>? Secciones { get; set; }
   /// <summary>
   /// Null when the response has no carpetas key.
   /// </summary>
   [JsonPropertyName("carpetas")] public List<CarpetaSync>? Carpetas { get; set; }
   /// <summary>
   /// A response without the documentos key leaves this as an empty list.
   /// </summary>
   [JsonPropertyName("documentos")] public List<DocumentoSync> Documentos { get; set; } = new();
}

public sealed class DocumentoSync {
   [JsonPropertyName("id")] public int Id { get; set; }
   [JsonPropertyName("nombre")] public string Nombre { get; set; } = "";
   [JsonPropertyName("seccion")] public string? Seccion { get; set; }
   [JsonPropertyName("carpetaId")] public int? CarpetaId { get; set; }
   [JsonPropertyName("radicado")] public int? Radicado { get; set; }
   [JsonPropertyName("version")] public int? Version { get; set; }
   [JsonPropertyName("tamano")] public long? Tamano { get; set; }
   [JsonPropertyName("updatedAt")] public DateTime ActualizadoEn { get; set; }
   [JsonPropertyName("eliminado")] public bool Eliminado { get; set; }
}
