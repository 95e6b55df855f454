/*
 * Plain data classes that System.Text.Json fills from the server's JSON replies, each property
 * bound to its JSON key by JsonPropertyName. RespuestaCambios carries a page of changed documents
 * and folders together with a cursor string and a "hayMas" flag, while the other replies list
 * shared folders and the documents inside one of them. Lists and strings start out empty, so a
 * reply that leaves out one of those keys yields an empty value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoZo;

public sealed class CarpetaSync
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("nombre")] public string Nombre { get; set; } = "";
    [JsonPropertyName("ruta")] public string? Ruta { get; set; }
    [JsonPropertyName("rutaPadre")] public string? RutaPadre { get; set; }
    [JsonPropertyName("parentId")] public int? ParentId { get; set; }
    [JsonPropertyName("createdAt")] public DateTime? CreadoEn { get; set; }
    [JsonPropertyName("updatedAt")] public DateTime? ActualizadoEn { get; set; }
    [JsonPropertyName("radicado")] public int? Radicado { get; set; }
    [JsonPropertyName("eliminado")] public bool Eliminado { get; set; }
}

/// <summary>
/// CarpetasCambios and HayMas are nullable, so a reply that omits those keys can be told apart from
/// one that sends an empty list or false.
/// </summary>
public sealed class RespuestaCambios
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("cambios")] public List<DocumentoSync> Cambios { get; set; } = new();
    [JsonPropertyName("carpetasCambios")] public List<CarpetaSync>? CarpetasCambios { get; set; }
    [JsonPropertyName("cursor")] public string Cursor { get; set; } = "";
    [JsonPropertyName("hayMas")] public bool? HayMas { get; set; }
}

public sealed class CompartidaSync
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("nombre")] public string Nombre { get; set; } = "";
}

public sealed class RespuestaCompartidas
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("compartidas")] public List<CompartidaSync> Compartidas { get; set; } = new();
}

public sealed class RespuestaContenidoCompartida
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("soloLectura")] public bool SoloLectura { get; set; }
    [JsonPropertyName("documentos")] public List<DocumentoSync> Documentos { get; set; } = new();
}
