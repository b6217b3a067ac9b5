/*
 * Streams geometry elements one at a time into a gzip-compressed JSON file shaped as
 * {"schema":"rum_geometry_hybrid_v1","elements":[...]}. The constructor creates the file and
 * writes the opening part, and each WriteElement appends one serialized element to the array.
 * Dispose closes the array and the object, so the file is complete only after Dispose has run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace BeldeVel.Services.Export;

public sealed class RumGeometryGzipStreamWriter : IDisposable
{
    private readonly FileStream _fileStream;
    private readonly GZipStream _gzipStream;
    private readonly Utf8JsonWriter _jsonWriter;
    private readonly JsonSerializerOptions _options;
    private bool _disposed;

    public RumGeometryGzipStreamWriter(string jsonGzPath, JsonSerializerOptions options)
    {
        if (string.IsNullOrWhiteSpace(jsonGzPath))
            throw new ArgumentException("Ruta de geometría no válida.", nameof(jsonGzPath));

        _options = options ?? throw new ArgumentNullException(nameof(options));

        // File.Create overwrites any existing file at this path.
        _fileStream = File.Create(jsonGzPath);
        _gzipStream = new GZipStream(_fileStream, CompressionLevel.Fastest, false);
        _jsonWriter = new Utf8JsonWriter(_gzipStream, new JsonWriterOptions
        {
            Indented = false
        });

        _jsonWriter.WriteStartObject();
        _jsonWriter.WriteString("schema", "rum_geometry_hybrid_v1");
        _jsonWriter.WriteStartArray("elements");
    }

    public int ElementCount { get; private set; }

    public void WriteElement(RumElementGeom element)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(RumGeometryGzipStreamWriter));

        // Null elements are skipped and are not counted in ElementCount.
        if (element is null)
            return;

        JsonSerializer.Serialize(_jsonWriter, element, _options);
        ElementCount++;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // The closing brackets are written and flushed before the gzip stream is disposed, because
        // gzip writes its footer on disposal and any JSON flushed after that would be lost.
        try
        {
            _jsonWriter.WriteEndArray();
            _jsonWriter.WriteEndObject();
            _jsonWriter.Flush();
        }
        finally
        {
            _jsonWriter.Dispose();
            _gzipStream.Dispose();
            _fileStream.Dispose();
        }
    }
}
