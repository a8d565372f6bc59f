/*
 * Packs an object for upload: its JSON (web defaults, like PostAsJsonAsync) compressed with GZip.
 * A byte array is written by JSON as one base64 string, so its archive holds that string.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Garvifen.BusinessObjects.Archiver;

public static class ArchiverSerializer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static byte[] ArchiveObject<T>(T value)
    {
        using var archive = new MemoryStream();
        using (var gzip = new GZipStream(archive, CompressionLevel.Optimal))
        {
            JsonSerializer.Serialize(gzip, value, JsonOptions);
        }

        return archive.ToArray();
    }
}
