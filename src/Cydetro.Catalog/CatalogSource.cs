/*
 * Immutable record of three SHA-256 digest strings plus pak length, entry path and language.
 */
namespace Cydetro.Catalog;

public sealed record CatalogSource(
    string DefinitionSha256,
    string BytecodeSha256,
    string PakHeaderSha256,
    long PakLength,
    string EntryPath,
    string Language);
