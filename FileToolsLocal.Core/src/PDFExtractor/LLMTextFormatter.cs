/*
 * Wraps extracted text in start and end tags with a small metadata block, and writes the result
 * next to the source file.
 */
namespace PDFExtractor;

internal class LLMTextFormatter
{
    private const string DocumentStartTag = "<DOCUMENT_START>";
    private const string DocumentEndTag = "</DOCUMENT_END>";
    public const string TableStartTag = "**[BEGIN_TABLE]**";
    public const string TableEndTag = "**[END_TABLE]**";

    public static string Format(string extractedText, string fileName)
    {
        var outputBuilder = new System.Text.StringBuilder();

        // File header
        outputBuilder.AppendLine(DocumentStartTag);

        outputBuilder.AppendLine("<METADATA>");
        outputBuilder.AppendLine($"File-Name: {fileName}");
        // The timestamp is taken at call time, so formatting the same text twice yields different
        // output.
        outputBuilder.AppendLine($"Extraction-Date: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss UTC}");
        outputBuilder.AppendLine("</METADATA>");
        outputBuilder.AppendLine();

        // Insert extracted content as-is (tables already tagged)
        outputBuilder.AppendLine(extractedText);

        // File footer
        outputBuilder.AppendLine(DocumentEndTag);

        return outputBuilder.ToString();
    }

    public static void SaveFormattedText(string formattedText, string originalFilePath)
    {
        // ChangeExtension replaces only the last extension, so "deck.pdf" becomes "deck.llm.txt".
        // An existing file at that path is overwritten, and Encoding.UTF8 writes a byte-order
        // mark.
        var outputPath = Path.ChangeExtension(originalFilePath, ".llm.txt");
        File.WriteAllText(outputPath, formattedText, System.Text.Encoding.UTF8);
    }
}
