/*
 * Derives document identifiers: lowercase hex SHA-256 digests of a string or of a file's bytes,
 * and a readable id taken from the file name.
 */
using System.Security.Cryptography;
using System.Text;

namespace PDFExtractor;

internal static class HashUtils
{
    public static string ComputeSha256(string input)
    {
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = sha256.ComputeHash(bytes);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// This is not a hash: "Docs/Pitch Deck.pdf" becomes "pitch_deck", so files with the same name
    /// in different folders get the same id.
    /// </summary>
    public static string ComputeDocIdFromFile(string filePath)
    {
        var filename = Path.GetFileNameWithoutExtension(filePath);
        var sanitized = filename.ToLowerInvariant().Replace(' ', '_');
        return sanitized;
    }

    public static string ComputeFileSha256(string filePath)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hash = sha256.ComputeHash(stream);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}
