/*
 * Turns local documents into prepared text, Markdown tables and embedded chunk records, merges
 * those records into one local vector file, and answers questions by cosine ranking against that
 * file. PDF and DOCX text comes from ExtractDocumentText and is written as .llm.txt files.
 * ChunkAndEmbedAsync splits each supported top-level file into chunks of at most 1200 characters,
 * embeds each chunk and writes one JSON line per chunk beside the source.
 * PublishKnowledgeCollection merges those per-file .jsonl files into chunks.local.jsonl with a
 * manifest, and AskCollectionAsync reads that file back, so the working order is chunk and embed,
 * then publish, then ask. The embedding provider built in the constructor is the only instance
 * state and is shared by embedding and asking.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json;
using PDFExtractor;

namespace FileToolsLocal.Core;

/// <summary>
/// Owns one embedding provider for its whole lifetime, and Dispose releases it, so the service
/// should not be used for embedding or asking after it is disposed.
/// </summary>
public sealed class FileToolsLocalService : IDisposable
{
    /// <summary>
    /// Subfolder that PublishKnowledgeCollection creates under a source folder, and that
    /// ResolveCollectionFolder and ResolveVectorPath fall back to when the caller points at the
    /// source folder instead of the collection itself.
    /// </summary>
    private const string LocalCollectionFolderName = "neuro_local_collection";
    /// <summary>
    /// Name of the merged vector file; publishing leaves a file of this name out of its .jsonl
    /// inputs, and chunking leaves it out of its input list.
    /// </summary>
    private const string LocalVectorFileName = "chunks.local.jsonl";
    private const string LocalManifestFileName = "collection_manifest.json";

    /// <summary>
    /// Used for the chunk embeddings in ChunkAndEmbedFileAsync and for the query embedding in
    /// AskCollectionAsync; stored and query vectors can only be compared when both come from a
    /// provider producing the same vector length.
    /// </summary>
    private readonly IEmbeddingProvider _embeddingClient;

    public FileToolsLocalService(FileToolsLocalOptions options)
    {
        if (options is null)
            throw new ArgumentNullException(nameof(options));

        // The provider name and base URL travel in the settings object while the API key is passed
        // as a separate argument.
        _embeddingClient = EmbeddingProviderFactory.Create(new EmbeddingSettings
        {
            Provider = options.EmbeddingProvider,
            BaseUrl = options.EmbeddingBaseUrl
        }, options.EmbeddingApiKey);
    }

    public void Dispose()
    {
        _embeddingClient.Dispose();
    }

    public async Task<OperationSummary> ConvertSingleAsync(
        string filePath,
        IProgress<FileToolsProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Throws FileNotFoundException for a blank path or a missing file before any progress is
        // reported.
        RequireFile(filePath);

        progress?.Report(new FileToolsProgress
        {
            Message = $"Converting {Path.GetFileName(filePath)}",
            Current = 1,
            Total = 1
        });

        // Extraction is synchronous and blocks while a PDF is parsed, so it runs on the thread
        // pool; the token is passed both to Task.Run and to the extraction itself.
        var rawText = await Task.Run(() => ExtractDocumentText(filePath, cancellationToken), cancellationToken);
        var formatted = LLMTextFormatter.Format(rawText, Path.GetFileName(filePath));
        // The output goes beside the input with its extension replaced, e.g. report.pdf becomes
        // report.llm.txt, replacing any earlier output of that name.
        var outputPath = Path.ChangeExtension(filePath, ".llm.txt");
        await File.WriteAllTextAsync(outputPath, formatted, Encoding.UTF8, cancellationToken);

        return new OperationSummary
        {
            Message = $"Converted {Path.GetFileName(filePath)}",
            OutputPath = outputPath,
            Written = 1,
            Files = { outputPath }
        };
    }

    public async Task<OperationSummary> ConvertFolderAsync(
        string rootFolder,
        IProgress<FileToolsProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        RequireFolder(rootFolder);

        // The search is recursive and filters by extension regardless of case, so .pdf and .docx
        // files in every subfolder are included; the .llm.txt files this method writes do not
        // match and are never read back as inputs.
        var files = Directory.GetFiles(rootFolder, "*.*", SearchOption.AllDirectories)
            .Where(IsDocumentInput)
            .ToList();

        if (files.Count == 0)
        {
            return new OperationSummary
            {
                Message = "No PDF or DOCX files found.",
                OutputPath = rootFolder
            };
        }

        // All outputs are flattened into a single llmfiles folder directly under the root, which
        // is created when absent and reused when present.
        var outputFolder = Path.Combine(rootFolder, "llmfiles");
        Directory.CreateDirectory(outputFolder);

        var rootDirName = new DirectoryInfo(rootFolder).Name;
        var writtenFiles = new List<string>();
        var warnings = new List<string>();

        for (int i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var file = files[i];
            progress?.Report(new FileToolsProgress
            {
                Message = $"Converting {Path.GetFileName(file)}",
                Current = i + 1,
                Total = files.Count
            });

            try
            {
                var rawText = await Task.Run(() => ExtractDocumentText(file, cancellationToken), cancellationToken);
                // A document without extractable text is skipped silently: nothing is written and
                // it is counted neither as written nor as a warning.
                if (string.IsNullOrWhiteSpace(rawText))
                    continue;

                var formatted = LLMTextFormatter.Format(rawText, Path.GetFileName(file));
                // A file in a subfolder gets the immediate parent folder's name as a prefix, e.g.
                // root/Contracts/a.pdf becomes Contracts__a.llm.txt while root/a.pdf becomes
                // a.llm.txt. A subfolder whose name equals the root's name, ignoring case, gets no
                // prefix, and two files that map to the same name end with the later write in
                // place.
                var subfolderName = new DirectoryInfo(Path.GetDirectoryName(file) ?? rootFolder).Name;
                var fileStem = Path.GetFileNameWithoutExtension(file);
                var outputFileName = !string.IsNullOrEmpty(subfolderName) && !string.Equals(subfolderName, rootDirName, StringComparison.OrdinalIgnoreCase)
                    ? $"{subfolderName}__{fileStem}.llm.txt"
                    : $"{fileStem}.llm.txt";

                var outPath = Path.Combine(outputFolder, outputFileName);
                await File.WriteAllTextAsync(outPath, formatted, Encoding.UTF8, cancellationToken);
                writtenFiles.Add(outPath);
            }
            catch (Exception ex)
            {
                // Any failure on one file becomes a warning and the loop continues. A cancellation
                // raised during extraction or writing is caught here as well, and the check at the
                // top of the next iteration then ends the batch by throwing.
                warnings.Add($"{Path.GetFileName(file)}: {ex.Message}");
            }
        }

        // Skipped counts failures only, so it equals the number of warnings; empty documents
        // dropped above appear in neither count.
        return new OperationSummary
        {
            Message = "Batch conversion complete.",
            OutputPath = outputFolder,
            Written = writtenFiles.Count,
            Skipped = warnings.Count,
            Files = writtenFiles,
            Warnings = warnings
        };
    }

    public async Task<OperationSummary> ConvertTablesToMarkdownAsync(
        IReadOnlyCollection<string> tableFiles,
        IProgress<FileToolsProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A null or empty selection returns a summary without an output path instead of throwing.
        if (tableFiles is null || tableFiles.Count == 0)
            return new OperationSummary { Message = "No table files selected." };

        var writtenFiles = new List<string>();
        var warnings = new List<string>();

        // Copied into a list so files can be reached by index for the progress counters.
        var selectedFiles = tableFiles.ToList();
        for (int i = 0; i < selectedFiles.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = selectedFiles[i];
            progress?.Report(new FileToolsProgress
            {
                Message = $"Converting {Path.GetFileName(file)}",
                Current = i + 1,
                Total = selectedFiles.Count
            });

            try
            {
                // Only .csv and .xlsx are handled; a file with any other extension falls through
                // both branches and is neither written nor reported as a warning.
                var ext = Path.GetExtension(file).ToLowerInvariant();

                if (ext == ".csv")
                {
                    var table = ReadCsvToDataTable(file);
                    var markdown = DataTableToMarkdown(table);
                    // The Markdown goes next to the CSV, e.g. data/sales.csv becomes
                    // data/sales.md; a bare file name has an empty directory part, so the result
                    // is relative to the current directory.
                    var outPath = Path.Combine(
                        Path.GetDirectoryName(file) ?? "",
                        Path.GetFileNameWithoutExtension(file) + ".md"
                    );
                    // Tables are written with a UTF8Encoding that emits no byte order mark.
                    await File.WriteAllTextAsync(outPath, markdown, new UTF8Encoding(false), cancellationToken);
                    writtenFiles.Add(outPath);
                    continue;
                }

                if (ext == ".xlsx")
                {
                    using var wb = new XLWorkbook(file);
                    // Each sheet becomes its own Markdown file, and a sheet with no used range is
                    // skipped.
                    foreach (var ws in wb.Worksheets)
                    {
                        var used = ws.RangeUsed();
                        if (used is null) continue;

                        var table = WorksheetToDataTable(used);
                        var markdown = DataTableToMarkdown(table);

                        // Sheet names are made file-safe and capped at 64 characters, e.g. sheet
                        // "Q1/Q2" of book.xlsx is written to book_Q1_Q2.md; two sheets that reduce
                        // to the same safe name write to the same file, and the later sheet
                        // remains.
                        var safeSheetName = MakeSafeFileName(ws.Name);
                        var outPath = Path.Combine(
                            Path.GetDirectoryName(file) ?? "",
                            $"{Path.GetFileNameWithoutExtension(file)}_{safeSheetName}.md"
                        );
                        await File.WriteAllTextAsync(outPath, markdown, new UTF8Encoding(false), cancellationToken);
                        writtenFiles.Add(outPath);
                    }
                    continue;
                }

            }
            catch (Exception ex)
            {
                warnings.Add($"{Path.GetFileName(file)}: {ex.Message}");
            }
        }

        return new OperationSummary
        {
            Message = "Markdown conversion complete.",
            Written = writtenFiles.Count,
            Skipped = warnings.Count,
            Files = writtenFiles,
            Warnings = warnings
        };
    }

    public async Task<OperationSummary> ChunkAndEmbedAsync(
        string folder,
        IProgress<FileToolsProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        RequireFolder(folder);

        // Only the top level of the folder is scanned, so files under subfolders such as llmfiles
        // are embedded only when that subfolder is chosen as the folder.
        var inputFiles = GetKnowledgeInputFiles(folder);
        if (inputFiles.Count == 0)
        {
            return new OperationSummary
            {
                Message = "No supported knowledge files found.",
                OutputPath = folder
            };
        }

        var writtenFiles = new List<string>();
        var warnings = new List<string>();

        for (int i = 0; i < inputFiles.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var inputPath = inputFiles[i];
            var fileName = Path.GetFileName(inputPath);
            progress?.Report(new FileToolsProgress
            {
                Message = $"Preparing {fileName}",
                Current = i + 1,
                Total = inputFiles.Count
            });

            try
            {
                // Inside the file, progress is reported per chunk using the same file counters, so
                // the displayed position stays on this file while its chunks are embedded.
                var outputPath = await ChunkAndEmbedFileAsync(inputPath, progress, i + 1, inputFiles.Count, cancellationToken);
                // An empty path means the file produced no chunks; it is then neither counted as
                // written nor reported as a warning.
                if (!string.IsNullOrWhiteSpace(outputPath))
                    writtenFiles.Add(outputPath);
            }
            catch (Exception ex)
            {
                // Failures, including a cancellation thrown inside the file, become warnings; the
                // check at the top of the next iteration ends the run once cancellation has been
                // requested.
                warnings.Add($"{fileName}: {ex.Message}");
            }
        }

        return new OperationSummary
        {
            Message = "Chunk and embed complete.",
            OutputPath = folder,
            Written = writtenFiles.Count,
            Skipped = warnings.Count,
            Files = writtenFiles,
            Warnings = warnings
        };
    }

    public OperationSummary PublishKnowledgeCollection(string sourceFolder)
    {
        RequireFolder(sourceFolder);

        // Only .jsonl files directly in the source folder are merged, and any file named like the
        // merged vector file is left out, so a folder that is itself a collection folder does not
        // feed its own output back in.
        var jsonlFiles = Directory.GetFiles(sourceFolder, "*.jsonl", SearchOption.TopDirectoryOnly)
            .Where(path => !Path.GetFileName(path).Equals(LocalVectorFileName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (jsonlFiles.Count == 0)
            return new OperationSummary { Message = "No .jsonl files found. Run Chunk & Embed first.", OutputPath = sourceFolder };

        // The collection subfolder is created under the source folder and reused on later
        // publishes.
        var collectionFolder = Path.Combine(sourceFolder, LocalCollectionFolderName);
        Directory.CreateDirectory(collectionFolder);

        var vectorPath = Path.Combine(collectionFolder, LocalVectorFileName);
        var manifestPath = Path.Combine(collectionFolder, LocalManifestFileName);

        var publishedChunkCount = 0;
        var skippedLines = 0;

        // The merged file is opened with append set to false, so each publish replaces it and it
        // holds only the records accepted in this run.
        using (var writer = new StreamWriter(vectorPath, false, new UTF8Encoding(false)))
        {
            foreach (var file in jsonlFiles)
            {
                foreach (var line in File.ReadLines(file, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    ChunkRecord? record;
                    try
                    {
                        // This typed parse only validates the line; a line that fails to parse is
                        // counted as skipped instead of stopping the publish.
                        record = JsonConvert.DeserializeObject<PDFExtractor.ChunkRecord>(line);
                    }
                    catch
                    {
                        skippedLines++;
                        continue;
                    }

                    // A record is published only with an id, some text and a non-empty embedding;
                    // anything else is counted in skipped_records of the manifest.
                    if (record is null || string.IsNullOrWhiteSpace(record.id) || string.IsNullOrWhiteSpace(record.text) || record.embedding is null || record.embedding.Length == 0)
                    {
                        skippedLines++;
                        continue;
                    }

                    // The line is parsed again as a plain dictionary and written back, so fields
                    // that ChunkRecord does not declare are carried into the merged file; the only
                    // change is local_source_jsonl, which names the input file the line came from.
                    var rawPayload = JsonConvert.DeserializeObject<Dictionary<string, object?>>(line) ?? new Dictionary<string, object?>();
                    rawPayload["local_source_jsonl"] = Path.GetFileName(file);
                    writer.WriteLine(JsonConvert.SerializeObject(rawPayload));
                    publishedChunkCount++;
                }
            }
        }

        // The manifest is written only after the vector file is closed, so chunk_count matches the
        // finished file. Provider labels and the dimension of 384 are the fixed values written
        // here, not values read from the records or from the configured provider.
        var manifest = new LocalCollectionManifest
        {
            collection_id = "local_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture),
            collection_name = new DirectoryInfo(sourceFolder).Name,
            source_folder = sourceFolder,
            collection_folder = collectionFolder,
            vector_provider = "local_jsonl_cosine",
            vector_file = vectorPath,
            embedding_provider = "minilm",
            embedding_dimensions = 384,
            created_at = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            jsonl_files = jsonlFiles.Select(Path.GetFileName).Where(name => name is not null).Cast<string>().ToList(),
            chunk_count = publishedChunkCount,
            skipped_records = skippedLines
        };

        File.WriteAllText(manifestPath, JsonConvert.SerializeObject(manifest, Formatting.Indented), new UTF8Encoding(false));

        return new OperationSummary
        {
            Message = "Local knowledge collection published.",
            OutputPath = collectionFolder,
            Written = publishedChunkCount,
            Skipped = skippedLines,
            Files = { vectorPath, manifestPath }
        };
    }

    /// <summary>
    /// Ranks every usable stored vector by cosine similarity to the question's embedding and
    /// returns the best topK, ranked from 1; a topK below 1 is treated as 1. The whole vector file
    /// is read line by line on each call, so the cost grows with the collection size.
    /// </summary>
    public async Task<IReadOnlyList<LocalSearchResult>> AskCollectionAsync(
        string collectionFolder,
        string question,
        int topK = 6,
        CancellationToken cancellationToken = default,
        string? projectRoot = null)
    {
        RequireFolder(collectionFolder);
        if (string.IsNullOrWhiteSpace(question)) throw new ArgumentException("Question is required.", nameof(question));

        // Accepts either the collection folder or the source folder above it; the file's existence
        // is checked only after the project root has been inferred.
        var vectorPath = ResolveVectorPath(collectionFolder);

        // When no project root is given, it is inferred. A folder named "vectors" is stepped up
        // one level, and the result is used only if it contains a ".lorranor" directory. Otherwise
        // redaction and visibility filtering are skipped entirely.
        if (string.IsNullOrWhiteSpace(projectRoot))
        {
            var full = Path.GetFullPath(collectionFolder);
            if (string.Equals(Path.GetFileName(full), "vectors", StringComparison.OrdinalIgnoreCase))
                full = Path.GetDirectoryName(full);
            if (full is not null && Directory.Exists(Path.Combine(full, FenviTiaDefaults.ProjectFolderName)))
                projectRoot = full;
        }

        if (!File.Exists(vectorPath))
            throw new FileNotFoundException("Local vector file not found. Wait for automatic indexing, use Check For Index Changes Now, or rebuild the search index in Central Brain.", vectorPath);

        // With a project root, the policy version is captured before any record is read and handed
        // to RequireUnchangedPolicy after scoring; without one, the snapshot stays empty and
        // neither call is made.
        var redactionPolicySnapshot = !string.IsNullOrWhiteSpace(projectRoot) ? LocalRedactionVisibility.PolicyVersion(projectRoot) : "";
        if (!string.IsNullOrWhiteSpace(projectRoot))
        {
            // The question is passed through SanitizeText before embedding, so the query vector is
            // built from the sanitised text rather than the original.
            LocalRedactionVisibility.RequireCurrentIndex(projectRoot);
            question = LocalRedactionVisibility.SanitizeText(projectRoot, question);
        }
        var queryEmbedding = await _embeddingClient.EmbedAsync(question);
        // Without this guard, an empty query vector would make every record a length mismatch, and
        // the resulting error would point at the stored vectors instead of the embedding service.
        if (queryEmbedding.Length == 0)
            throw new InvalidOperationException("Embedding service returned an empty query embedding.");

        var scored = new List<(double Score, ChunkRecord Record)>();
        var dimensionMismatchCount = 0;

        foreach (var line in File.ReadLines(vectorPath, Encoding.UTF8))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(line))
                continue;

            ChunkRecord? record;
            try
            {
                // Lines that fail to parse are skipped silently here; unlike publishing, nothing
                // counts them.
                record = JsonConvert.DeserializeObject<PDFExtractor.ChunkRecord>(line);
            }
            catch
            {
                continue;
            }

            if (record?.embedding is null || record.embedding.Length == 0)
                continue;

            // Visibility is decided per record from original_source_path, falling back to
            // source_path, together with prepared_llm_path; hidden records are dropped before any
            // scoring.
            if (!string.IsNullOrWhiteSpace(projectRoot))
            {
                var source = record.metadata?.original_source_path ?? record.metadata?.source_path;
                var prepared = record.metadata?.prepared_llm_path;
                if (!ProjectAssetVisibility.IsRecordVisible(projectRoot, source, prepared))
                    continue;
            }

            // Vectors of a different length cannot be compared, so they are skipped and counted to
            // tell an all-mismatch collection apart from an empty or fully filtered one.
            if (record.embedding.Length != queryEmbedding.Length)
            {
                dimensionMismatchCount++;
                continue;
            }

            var score = CosineSimilarity(queryEmbedding, record.embedding);
            scored.Add((score, record));
        }

        // Only the case where nothing matched and some vectors differed in length throws; a mix
        // returns the matching records without a warning, and a collection with no usable records
        // returns an empty list.
        if (scored.Count == 0 && dimensionMismatchCount > 0)
            throw new InvalidOperationException("Stored vector dimensions do not match the current embedding provider. Rebuild the search index in Central Brain.");

        if (!string.IsNullOrWhiteSpace(projectRoot))
            LocalRedactionVisibility.RequireUnchangedPolicy(projectRoot, redactionPolicySnapshot);
        // OrderByDescending is stable, so equal scores keep their file order. For example, scores
        // 0.91, 0.42 and 0.77 with topK 2 return 0.91 as rank 1 and 0.77 as rank 2.
        return scored
            .OrderByDescending(match => match.Score)
            .Take(Math.Max(1, topK))
            .Select((match, index) => new LocalSearchResult
            {
                Rank = index + 1,
                Score = match.Score,
                Text = match.Record.text ?? "",
                SourcePath = match.Record.metadata?.source_path ?? "",
                OriginalSourcePath = match.Record.metadata?.original_source_path ?? match.Record.metadata?.source_path ?? "",
                OriginalSourceRelativePath = match.Record.metadata?.original_source_relative_path ?? "",
                SourceLink = match.Record.metadata?.source_link ?? "",
                FileName = match.Record.metadata?.filename ?? "",
                Page = match.Record.metadata?.page ?? 0,
                ChunkIndex = match.Record.metadata?.chunk_index ?? 0
            })
            .ToList();
    }

    /// <summary>
    /// Builds a plain-text status report for one folder: file counts by extension at the top level
    /// only, the state of the local collection, and one recommended next step.
    /// </summary>
    public string BuildFolderStatus(string folder)
    {
        RequireFolder(folder);

        var allFiles = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly);
        var pdfCount = CountExt(allFiles, ".pdf");
        var docxCount = CountExt(allFiles, ".docx");
        // Path.GetExtension of a.llm.txt is .txt, so a prepared .llm.txt file is counted in both
        // the TXT line and the LLM TXT line.
        var txtCount = CountExt(allFiles, ".txt");
        var llmTxtCount = allFiles.Count(f => f.EndsWith(".llm.txt", StringComparison.OrdinalIgnoreCase));
        var jsonlCount = CountExt(allFiles, ".jsonl");
        var mdCount = CountExt(allFiles, ".md");
        var xlsxCount = CountExt(allFiles, ".xlsx");
        var csvCount = CountExt(allFiles, ".csv");

        // A folder that itself holds the vector file or the manifest is treated as the collection;
        // otherwise the standard subfolder under it is inspected.
        var collectionFolder = FileToolsLocalService.ResolveCollectionFolder(folder);
        var manifestPath = Path.Combine(collectionFolder, LocalManifestFileName);
        var vectorPath = Path.Combine(collectionFolder, LocalVectorFileName);
        var hasCollectionFolder = Directory.Exists(collectionFolder);
        var hasManifest = File.Exists(manifestPath);
        var hasVectorFile = File.Exists(vectorPath);
        // Null when the manifest is missing or cannot be read, so the manifest-based lines below
        // fall back to 0 or are left out.
        var manifest = ReadManifest(manifestPath);
        // Reads the whole vector file and counts its non-blank lines; this is the record count
        // actually on disk, which can differ from the manifest's chunk_count if the file was
        // changed after publishing.
        var localVectorLineCount = hasVectorFile ? File.ReadLines(vectorPath, Encoding.UTF8).Count(line => !string.IsNullOrWhiteSpace(line)) : 0;
        var nextStep = GetRecommendedNextStep(pdfCount, docxCount, txtCount, llmTxtCount, mdCount, jsonlCount, hasVectorFile, manifest?.chunk_count ?? 0, localVectorLineCount);

        var sb = new StringBuilder();
        sb.AppendLine("LORRANOR FOLDER STATUS");
        sb.AppendLine("============================================================");
        sb.AppendLine();
        sb.AppendLine("Folder:");
        sb.AppendLine(folder);
        sb.AppendLine();
        sb.AppendLine("SOURCE DOCUMENTS");
        sb.AppendLine($"PDF files:        {pdfCount}");
        sb.AppendLine($"DOCX files:       {docxCount}");
        sb.AppendLine($"Excel files:      {xlsxCount}");
        sb.AppendLine($"CSV files:        {csvCount}");
        sb.AppendLine();
        sb.AppendLine("PREPARED OUTPUTS");
        sb.AppendLine($"TXT files:        {txtCount}");
        sb.AppendLine($"LLM TXT files:    {llmTxtCount}");
        sb.AppendLine($"Markdown files:   {mdCount}");
        sb.AppendLine($"JSONL files:      {jsonlCount}");
        sb.AppendLine();
        sb.AppendLine("LOCAL KNOWLEDGE COLLECTION");
        sb.AppendLine($"Collection folder: {YesNo(hasCollectionFolder)}");
        sb.AppendLine($"Manifest found:    {YesNo(hasManifest)}");
        sb.AppendLine($"Vector file found: {YesNo(hasVectorFile)}");
        sb.AppendLine($"Published chunks:  {manifest?.chunk_count ?? 0}");
        sb.AppendLine($"Vector records:    {localVectorLineCount}");
        // Each optional manifest field is printed only when it holds text.
        if (!string.IsNullOrWhiteSpace(manifest?.collection_id))
            sb.AppendLine($"Collection ID:     {manifest.collection_id}");
        if (!string.IsNullOrWhiteSpace(manifest?.vector_provider))
            sb.AppendLine($"Vector provider:   {manifest.vector_provider}");
        if (!string.IsNullOrWhiteSpace(manifest?.embedding_provider))
            sb.AppendLine($"Embedding:         {manifest.embedding_provider}");
        if (!string.IsNullOrWhiteSpace(manifest?.created_at))
            sb.AppendLine($"Created at:        {manifest.created_at}");
        sb.AppendLine();
        sb.AppendLine("RECOMMENDED NEXT STEP");
        sb.AppendLine(nextStep);
        sb.AppendLine();
        sb.AppendLine("REFERENCE COLLECTION NOTES");
        sb.AppendLine("- Use this for Reddit posts, documents, articles, notes, policies, manuals, transcripts, and converted reference material.");
        sb.AppendLine("- After Publish Knowledge succeeds, Ask Collection can retrieve relevant chunks from this local folder.");
        sb.AppendLine("- Local JSONL vector storage is available for unrestricted testing and can be moved to customer storage later.");

        return sb.ToString();
    }

    // Resolve local collection folder: return the folder if the manifest or vectors exist
    public static string ResolveCollectionFolder(string folder)
    {
        // Either file is enough to treat the folder as a collection; otherwise the default
        // subfolder path is returned even when it does not exist, and callers check existence
        // themselves.
        if (File.Exists(Path.Combine(folder, LocalVectorFileName)) || File.Exists(Path.Combine(folder, LocalManifestFileName)))
            return folder;

        return Path.Combine(folder, LocalCollectionFolderName);
    }

    /// <summary>
    /// Extracts the file's text, chunks it, embeds the chunks one at a time in order and writes one
    /// JSON line per chunk to a .jsonl beside the input. Returns that path, or an empty string when
    /// the text yields no chunks, in which case no file is created.
    /// </summary>
    private async Task<string> ChunkAndEmbedFileAsync(
        string inputPath,
        IProgress<FileToolsProgress>? progress,
        int currentFile,
        int totalFiles,
        CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(inputPath);
        var fileStem = Path.GetFileNameWithoutExtension(inputPath);
        var fileExt = Path.GetExtension(inputPath);
        // Name of the immediate parent folder only, used in the dir tag and in the dir_name
        // metadata.
        var dirName = Path.GetFileName(Path.GetDirectoryName(inputPath) ?? "");
        var docType = GetKnowledgeDocType(inputPath);
        var isMediaAsset = IsMediaAssetFile(inputPath);
        var mediaType = isMediaAsset ? GetMediaTypeFromExtension(inputPath) : "";
        // PDFs are awaited here directly; every other file, media included, goes through
        // BuildFullTextForEmbedding, which also removes metadata blocks and repeated headers from
        // plain text files.
        var fullText = !isMediaAsset && string.Equals(Path.GetExtension(inputPath), ".pdf", StringComparison.OrdinalIgnoreCase)
            ? (await PdfTextExtraction.ExtractAsync(inputPath, cancellationToken).ConfigureAwait(false)).Text
            : BuildFullTextForEmbedding(inputPath, isMediaAsset, cancellationToken);
        // Media records carry no page markers, so their pages are always 0.
        var pageMarkers = GetPageMarkers(fullText, isMediaAsset);
        // The highest page number found in the text, or 0 when there are no markers.
        var totalPages = pageMarkers.Count > 0 ? pageMarkers.Max(marker => marker.Page) : 0;

        // Media records are generated text and get no overlap; other text repeats 200 characters
        // between neighbouring chunks so context crossing a boundary appears in both chunks.
        var chunks = ChunkUtils.ChunkText(fullText,
            maxChars: 1200,
            overlapChars: isMediaAsset ? 0 : 200);

        if (chunks.Count == 0)
            return "";

        var docId = HashUtils.ComputeDocIdFromFile(inputPath);
        // The extension is replaced, e.g. notes.txt becomes notes.jsonl; files sharing a stem,
        // such as a.docx and a.pdf, write to the same .jsonl, and because inputs are sorted by
        // path the later one, here a.pdf, remains.
        var jsonlPath = Path.ChangeExtension(inputPath, ".jsonl");
        // Looked up once per file and repeated in the tags and metadata of every chunk.
        var docVersion = InferVersion(docId, inputPath);

        // The writer replaces any earlier .jsonl; if embedding fails partway, the file keeps the
        // chunks written up to that point.
        using var writer = new StreamWriter(jsonlPath, false, Encoding.UTF8);

        for (int chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chunk = chunks[chunkIndex];

            progress?.Report(new FileToolsProgress
            {
                Message = $"Embedding {fileName} chunk {chunkIndex + 1} of {chunks.Count}",
                Current = currentFile,
                Total = totalFiles
            });

            // One embedding request per chunk, made sequentially, so a file of n chunks costs n
            // round trips.
            var emb = await _embeddingClient.EmbedAsync(chunk.Text);
            // The page is taken at the chunk's start offset, so a chunk spanning a page break is
            // tagged with the earlier page.
            var page = isMediaAsset ? 0 : GetPageForChar(pageMarkers, chunk.Start);

            var corpus = isMediaAsset ? "media_assets" : "local_knowledge";
            var tags = new List<string>
            {
                $"corpus:{corpus}",
                $"doc_type:{docType}",
                "env:local",
                $"version:{docVersion}",
                $"file:{fileStem}",
                $"dir:{dirName}",
                $"page:{page}"
            };

            if (isMediaAsset)
            {
                tags.Add($"media_type:{mediaType}");
                tags.Add($"extension:{fileExt.ToLowerInvariant()}");
            }

            var meta = new Metadata
            {
                doc_id = docId,
                source_path = inputPath,
                filename = fileName,
                file_stem = fileStem,
                file_ext = fileExt,
                dir_name = dirName,
                page = page,
                chunk_index = chunkIndex,
                char_start = chunk.Start,
                char_end = chunk.End,
                doc_type = docType,
                doc_version = docVersion,
                corpus = corpus,
                environment = "local",
                language = "en",
                tags = tags,
                created_at = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                hash_sha256 = HashUtils.ComputeSha256(chunk.Text),
                security = new SecurityMeta
                {
                    classification = "local",
                    allowed_roles = new List<string> { "user", "admin" }
                },
                total_pages = totalPages
            };

            var record = new ChunkRecord
            {
                id = docId + "_c" + chunkIndex.ToString("D4", CultureInfo.InvariantCulture),
                text = chunk.Text,
                embedding = emb,
                metadata = meta
            };

            writer.WriteLine(JsonConvert.SerializeObject(record));
        }

        return jsonlPath;
    }

    /// <summary>
    /// Synchronous extraction for PDF and DOCX only; any other extension throws
    /// NotSupportedException, which batch callers turn into a warning.
    /// </summary>
    private static string ExtractDocumentText(string filePath, CancellationToken cancellationToken = default)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        if (ext == ".pdf")
        {
            // Blocks on the asynchronous PDF extraction, which is why the conversion methods run
            // this method through Task.Run.
            return PdfTextExtraction.ExtractAsync(filePath, cancellationToken).GetAwaiter().GetResult().Text;
        }

        if (ext == ".docx")
        {
            using var doc = WordprocessingDocument.Open(filePath, false);
            // InnerText joins the text of all body elements without paragraph breaks, and a
            // document without a body gives an empty string.
            return doc.MainDocumentPart?.Document?.Body?.InnerText ?? "";
        }

        throw new NotSupportedException($"Unsupported document type: {ext}");
    }

    /// <summary>
    /// Chooses the text to embed by file type: a generated record for media, extracted text for
    /// documents, Markdown tables for spreadsheets, and cleaned UTF-8 text for everything else.
    /// </summary>
    private static string BuildFullTextForEmbedding(string inputPath, bool isMediaAsset, CancellationToken cancellationToken = default)
    {
        if (isMediaAsset)
            return BuildMediaAssetSearchText(inputPath);

        var ext = Path.GetExtension(inputPath).ToLowerInvariant();

        if (ext == ".pdf" || ext == ".docx")
            return ExtractDocumentText(inputPath, cancellationToken);

        if (ext == ".csv")
        {
            var table = ReadCsvToDataTable(inputPath);
            return DataTableToMarkdown(table);
        }

        if (ext == ".xlsx")
            return WorkbookToMarkdown(inputPath);

        // Everything else, such as .txt and .md, is read as UTF-8 text.
        var text = File.ReadAllText(inputPath, Encoding.UTF8);

        // Singleline lets the dot cross line ends, and the lazy quantifiers make each block end at
        // its own closing METADATA tag, so a file holding several blocks loses each one separately
        // along with the whitespace after it.
        var metadataBlockRegex = new Regex(
            "<DOCUMENT_START>.*?<METADATA>.*?</METADATA>\\s*",
            RegexOptions.Singleline
        );
        text = metadataBlockRegex.Replace(text, "");

        // Header and footer removal relies on <<<PAGE n>>> marker lines; text without them is
        // returned unchanged.
        text = RemoveCommonHeadersAndFooters(text);
        return text;
    }

    /// <summary>
    /// Each non-empty sheet becomes a level-one heading with its name followed by its table, so one
    /// workbook yields a single text for chunking.
    /// </summary>
    private static string WorkbookToMarkdown(string inputPath)
    {
        var sb = new StringBuilder();

        using var wb = new XLWorkbook(inputPath);
        foreach (var ws in wb.Worksheets)
        {
            var used = ws.RangeUsed();
            if (used is null)
                continue;

            sb.AppendLine("# " + ws.Name);
            sb.AppendLine();

            var table = WorksheetToDataTable(used);
            sb.AppendLine(DataTableToMarkdown(table));
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// The first row of the used range supplies the column names and the rest become data rows; the
    /// used range can start anywhere on the sheet, and its own first row is the header.
    /// </summary>
    private static DataTable WorksheetToDataTable(IXLRange used)
    {
        var dt = new DataTable();

        var colCount = used.ColumnCount();
        var rowCount = used.RowCount();

        for (int col = 1; col <= colCount; col++)
        {
            var headerCell = used.Cell(1, col);
            var headerText = headerCell.GetFormattedString().Trim();
            // A blank header is named by its position within the range, e.g. the third column
            // becomes Column3.
            if (string.IsNullOrEmpty(headerText))
                headerText = "Column" + col.ToString(CultureInfo.InvariantCulture);

            var colName = headerText;
            // Repeated names get numbered suffixes starting at 2: three columns headed Name become
            // Name, Name_2 and Name_3.
            int suffix = 1;
            while (dt.Columns.Contains(colName))
                colName = headerText + "_" + (++suffix).ToString(CultureInfo.InvariantCulture);

            dt.Columns.Add(colName);
        }

        // A used range of a single row yields a table with headers and no rows.
        for (int row = 2; row <= rowCount; row++)
        {
            var r = dt.NewRow();
            for (int col = 1; col <= colCount; col++)
            {
                var cell = used.Cell(row, col);
                // Formatted strings keep numbers and dates as the sheet displays them rather than
                // as raw values.
                r[col - 1] = cell.GetFormattedString();
            }
            dt.Rows.Add(r);
        }

        return dt;
    }

    private static DataTable ReadCsvToDataTable(string path)
    {
        // Lenient parsing: the bad-data, missing-field and header-validation callbacks are set to
        // null, so malformed rows do not throw; the delimiter is detected from the file and fields
        // are trimmed.
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            BadDataFound = null,
            MissingFieldFound = null,
            HeaderValidated = null,
            DetectDelimiter = true,
            TrimOptions = TrimOptions.Trim
        };

        var dt = new DataTable();

        // The last argument lets a byte order mark in the file override the UTF-8 default.
        using var reader = new StreamReader(path, Encoding.UTF8, true);
        using var csv = new CsvReader(reader, config);

        // The first record is taken as the header row.
        csv.Read();
        csv.ReadHeader();
        var headerRecord = csv.HeaderRecord ?? Array.Empty<string>();
        for (int i = 0; i < headerRecord.Length; i++)
        {
            // Blank headers and duplicates are handled as in WorksheetToDataTable, e.g. an empty
            // first header becomes Column1.
            var headerText = string.IsNullOrWhiteSpace(headerRecord[i])
                ? "Column" + (i + 1).ToString(CultureInfo.InvariantCulture)
                : headerRecord[i].Trim();

            var colName = headerText;
            int suffix = 1;
            while (dt.Columns.Contains(colName))
                colName = headerText + "_" + (++suffix).ToString(CultureInfo.InvariantCulture);

            dt.Columns.Add(colName);
        }

        while (csv.Read())
        {
            var r = dt.NewRow();
            // The column count is fixed by the header, so extra fields in a row are ignored and a
            // missing field becomes an empty cell.
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                var field = csv.GetField(i);
                r[i] = field ?? "";
            }
            dt.Rows.Add(r);
        }

        return dt;
    }

    /// <summary>
    /// Renders a header row, a --- separator and one line per data row; a table without columns
    /// gives an empty string, and one with columns but no rows gives just the header and separator.
    /// </summary>
    private static string DataTableToMarkdown(DataTable dt)
    {
        if (dt.Columns.Count == 0)
            return "";

        var sb = new StringBuilder();

        sb.Append("| ");
        sb.Append(string.Join(" | ", dt.Columns.Cast<DataColumn>().Select(c => EscapeForMarkdown(c.ColumnName))));
        sb.AppendLine(" |");

        sb.Append("| ");
        sb.Append(string.Join(" | ", Enumerable.Repeat("---", dt.Columns.Count)));
        sb.AppendLine(" |");

        foreach (DataRow row in dt.Rows)
        {
            sb.Append("| ");
            sb.Append(string.Join(" | ", dt.Columns.Cast<DataColumn>().Select(c =>
                EscapeForMarkdown(Convert.ToString(row[c]) ?? ""))));
            sb.AppendLine(" |");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Pipes are escaped and line breaks become &lt;br&gt;, so each cell stays inside one Markdown
    /// table row, e.g. "a|b" followed by a CRLF and "c" becomes "a\|b&lt;br&gt;c".
    /// </summary>
    private static string EscapeForMarkdown(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "";

        return value
            .Replace("|", "\\|")
            .Replace("\r\n", "\n")
            .Replace("\n", "<br>");
    }

    /// <summary>
    /// Replaces each invalid file-name character with an underscore, cuts the result to 64
    /// characters and then trims it, so the result can be shorter than 64; a name that ends up
    /// blank becomes "Sheet".
    /// </summary>
    private static string MakeSafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        if (safe.Length > 64)
            safe = safe.Substring(0, 64);

        return string.IsNullOrWhiteSpace(safe) ? "Sheet" : safe.Trim();
    }

    private static List<string> GetKnowledgeInputFiles(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return new List<string>();

        return Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
            .Where(path =>
            {
                var name = Path.GetFileName(path) ?? "";
                // Every .jsonl is excluded so chunk outputs from earlier runs are never embedded
                // again.
                if (name.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (name.Equals(LocalVectorFileName, StringComparison.OrdinalIgnoreCase))
                    return false;
                // Accepts text, Markdown, PDF, DOCX, spreadsheet and media files.
                return IsKnowledgeTextFile(path) || IsDocumentInput(path) || IsTableInput(path) || IsMediaAssetFile(path);
            })
            .OrderBy(path => path)
            .ToList();
    }

    private static bool IsDocumentInput(string path)
    {
        var ext = Path.GetExtension(path);
        return string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".docx", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTableInput(string path)
    {
        var ext = Path.GetExtension(path);
        return string.Equals(ext, ".xlsx", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".csv", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Order matters: media is checked first, .skill.md before the generic .md case, and the
    /// .llm.txt guard before plain .txt, e.g. guide.skill.md gives agent_skill and notes.llm.txt
    /// gives llm_text.
    /// </summary>
    private static string GetKnowledgeDocType(string path)
    {
        var name = Path.GetFileName(path) ?? "";
        var ext = Path.GetExtension(path).ToLowerInvariant();

        if (IsMediaAssetFile(path))
            return "media_asset";
        if (name.EndsWith(".skill.md", StringComparison.OrdinalIgnoreCase))
            return "agent_skill";

        return ext switch
        {
            ".md" => "markdown",
            ".txt" when name.EndsWith(".llm.txt", StringComparison.OrdinalIgnoreCase) => "llm_text",
            ".txt" => "text",
            ".pdf" => "pdf",
            ".docx" => "word",
            ".csv" => "csv",
            ".xlsx" => "excel",
            _ => "document"
        };
    }

    /// <summary>
    /// Accepts .txt and .md files, which also covers .llm.txt and .skill.md names.
    /// </summary>
    private static bool IsKnowledgeTextFile(string path)
    {
        var name = Path.GetFileName(path) ?? "";
        var ext = Path.GetExtension(path) ?? "";

        if (name.EndsWith(".llm.txt", StringComparison.OrdinalIgnoreCase))
            return true;

        if (name.EndsWith(".skill.md", StringComparison.OrdinalIgnoreCase))
            return true;

        return string.Equals(ext, ".txt", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".md", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These extension lists must match those in GetMediaTypeFromExtension, or a file could count
    /// as media while being typed as the generic "media".
    /// </summary>
    private static bool IsMediaAssetFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();

        var imageExts = new[]
        {
            ".jpg", ".jpeg", ".png", ".webp", ".bmp",
            ".gif", ".tiff", ".tif", ".svg", ".heic"
        };

        var videoExts = new[]
        {
            ".mp4", ".mov", ".mkv", ".webm", ".avi", ".m4v", ".wmv"
        };

        var audioExts = new[]
        {
            ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".wma"
        };

        return imageExts.Contains(ext)
            || videoExts.Contains(ext)
            || audioExts.Contains(ext);
    }

    private static string GetMediaTypeFromExtension(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();

        var imageExts = new[]
        {
            ".jpg", ".jpeg", ".png", ".webp", ".bmp",
            ".gif", ".tiff", ".tif", ".svg", ".heic"
        };

        var videoExts = new[]
        {
            ".mp4", ".mov", ".mkv", ".webm", ".avi", ".m4v", ".wmv"
        };

        var audioExts = new[]
        {
            ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".wma"
        };

        if (imageExts.Contains(ext)) return "image";
        if (videoExts.Contains(ext)) return "video";
        if (audioExts.Contains(ext)) return "audio";

        // Reached only for an extension missing from all three lists.
        return "media";
    }

    /// <summary>
    /// Describes a media file from its name and file system data alone; the file content is never
    /// read. The search name turns runs of underscores, hyphens and dots into single spaces, e.g.
    /// beach_trip-photo.final gives "beach trip photo final".
    /// </summary>
    private static string BuildMediaAssetSearchText(string mediaPath)
    {
        var file = new FileInfo(mediaPath);
        var nameWithoutExtension = Path.GetFileNameWithoutExtension(mediaPath);
        var searchName = Regex.Replace(nameWithoutExtension, @"[_\-.]+", " ").Trim();

        var sb = new StringBuilder();
        sb.AppendLine("Media asset record");
        sb.AppendLine();
        sb.AppendLine($"Filename: {file.Name}");
        sb.AppendLine($"Search name: {searchName}");
        sb.AppendLine($"Media type: {GetMediaTypeFromExtension(mediaPath)}");
        sb.AppendLine($"File extension: {file.Extension}");
        sb.AppendLine($"Folder: {file.Directory?.Name}");
        sb.AppendLine($"Full path: {mediaPath}");
        // Creation and modification times are local times written in an invariant format.
        sb.AppendLine("Created: " + file.CreationTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        sb.AppendLine("Modified: " + file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        sb.AppendLine();
        sb.AppendLine("Use this record to find or reference the local media asset by filename, folder, extension, media type, or related search terms.");

        return sb.ToString();
    }

    /// <summary>
    /// Explicit &lt;&lt;&lt;PAGE n&gt;&gt;&gt; markers are preferred; only when none exist is any
    /// "Page n" phrase in the text used, which also matches page references within ordinary
    /// sentences.
    /// </summary>
    private static List<(int CharStart, int Page)> GetPageMarkers(string fullText, bool isMediaAsset)
    {
        var result = new List<(int CharStart, int Page)>();
        if (isMediaAsset) return result;

        var marker1 = new Regex("<<<PAGE\\s+(\\d+)>>>", RegexOptions.IgnoreCase);
        var marker2 = new Regex(@"Page\s+(\d+)", RegexOptions.IgnoreCase);

        var matches = marker1.Matches(fullText);
        if (matches.Count == 0)
            matches = marker2.Matches(fullText);

        foreach (Match m in matches)
        {
            if (int.TryParse(m.Groups[1].Value, out var p))
                result.Add((m.Index, p));
        }

        // Sorted by offset because GetPageForChar stops at the first marker past the chunk start.
        return result.OrderBy(marker => marker.CharStart).ToList();
    }

    /// <summary>
    /// Returns the page of the last marker at or before the offset; text before the first marker
    /// takes the first marker's page. With markers at offsets 0, 500 and 1100 for pages 1, 2 and 3,
    /// offset 600 gives page 2 and offset 1100 gives page 3.
    /// </summary>
    private static int GetPageForChar(List<(int CharStart, int Page)> pageMarkers, int charStart)
    {
        if (pageMarkers.Count == 0)
            return 0;

        int currentPage = pageMarkers[0].Page;

        foreach (var marker in pageMarkers)
        {
            var markerStart = marker.CharStart;
            var markerPage = marker.Page;

            if (markerStart > charStart)
                break;

            currentPage = markerPage;
        }

        return currentPage;
    }

    /// <summary>
    /// Checks the doc id first, then the file name without extension; in each, a v-prefixed number
    /// wins over a bare decimal. For example, manual_v2.1 gives 2.1, report 3.4 final gives 3.4,
    /// and a name with neither gives "unknown". The v pattern needs no word boundary, so dev5 also
    /// gives 5.
    /// </summary>
    private static string InferVersion(string docId, string sourcePath)
    {
        var stem = Path.GetFileNameWithoutExtension(sourcePath ?? "");

        foreach (var s in new[] { docId ?? "", stem })
        {
            var m = Regex.Match(s, @"v(\d+(\.\d+)*)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;

            var m2 = Regex.Match(s, @"(\d+\.\d+)");
            if (m2.Success) return m2.Groups[1].Value;
        }

        return "unknown";
    }

    /// <summary>
    /// Two passes over the lines: the first records on which pages each normalised line appears,
    /// and the second drops the lines found on most pages. Only text with &lt;&lt;&lt;PAGE
    /// n&gt;&gt;&gt; marker lines can change; page markers, blank lines and text before the first
    /// marker are always kept.
    /// </summary>
    private static string RemoveCommonHeadersAndFooters(string fullText)
    {
        if (string.IsNullOrWhiteSpace(fullText))
            return fullText;

        var lines = fullText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

        var headerFooterCandidates = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        var currentPage = 0;
        var pageMarkerRegex = new Regex(@"^<<<PAGE\s+(\d+)>>>$", RegexOptions.IgnoreCase);

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;

            var pageMatch = pageMarkerRegex.Match(line);
            if (pageMatch.Success && int.TryParse(pageMatch.Groups[1].Value, out var page))
            {
                currentPage = page;
                continue;
            }

            // Lines before the first page marker are ignored when counting, so a title block is
            // never treated as a header.
            if (currentPage == 0)
                continue;

            var normalized = NormalizeHeaderFooterLine(line);
            if (string.IsNullOrEmpty(normalized))
                continue;

            if (!headerFooterCandidates.TryGetValue(normalized, out var pages))
            {
                pages = new HashSet<int>();
                headerFooterCandidates[normalized] = pages;
            }

            pages.Add(currentPage);
        }

        // The highest page number among candidate lines stands in for the page count, so gaps in
        // the numbering make repeats look rarer.
        var totalPages = headerFooterCandidates.Values
            .SelectMany(pages => pages)
            .DefaultIfEmpty(0)
            .Max();

        // With one page or none, nothing can repeat across pages and the input is returned
        // unchanged.
        if (totalPages <= 1)
            return fullText;

        var repeatedLines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (line, pages) in headerFooterCandidates)
        {
            // A line is removed when it appears on at least 3 pages and on at least 60 percent of
            // the highest page number, e.g. with 10 pages a line on 6 pages is removed and one on
            // 5 is kept; with 4 pages, 3 appearances are enough.
            if (pages.Count >= 3 && (double)pages.Count / totalPages >= 0.60)
                repeatedLines.Add(line);
        }

        var cleaned = new List<string>();
        currentPage = 0;
        // The second pass restarts page tracking so lines before the first marker are kept as in
        // the first pass.
        foreach (var rawLine in lines)
        {
            var trimmedLine = rawLine.Trim();
            var pageMatch = pageMarkerRegex.Match(trimmedLine);
            if (pageMatch.Success)
            {
                cleaned.Add(rawLine);
                if (int.TryParse(pageMatch.Groups[1].Value, out var page))
                    currentPage = page;
                continue;
            }

            if (string.IsNullOrWhiteSpace(trimmedLine) || currentPage == 0)
            {
                cleaned.Add(rawLine);
                continue;
            }

            // A line longer than 120 characters normalises to an empty string, which is never in
            // the set, so it is always kept.
            var normalized = NormalizeHeaderFooterLine(trimmedLine);
            if (!repeatedLines.Contains(normalized))
                cleaned.Add(rawLine);
        }

        // Lines are rejoined with the platform's line separator, so original CRLF or LF endings
        // are normalised to it.
        return string.Join(Environment.NewLine, cleaned);
    }

    /// <summary>
    /// Folds text for matching one character for one, so a match position is also a position in
    /// the original: lower case, and a letter with a diacritic becomes its base letter.
    /// </summary>
    public static string NormalizeQuestion(string text)
    {
        // Each character is decomposed alone and only the first char of the result is kept, so the
        // output has exactly the input's length; e.g. É decomposes to E plus a combining accent,
        // keeping E, which is then lowered to e.
        var folded = new char[text.Length];
        for (var i = 0; i < text.Length; i++)
            folded[i] = char.ToLowerInvariant(text[i].ToString().Normalize(NormalizationForm.FormD)[0]);
        return new string(folded);
    }

    /// <summary>
    /// Collapses whitespace, removes "Page n" and lower-cases, so a running header with changing
    /// page numbers matches across pages, e.g. "Annual Report   Page 12" becomes "annual report".
    /// </summary>
    private static string NormalizeHeaderFooterLine(string line)
    {
        var value = line.Trim();
        if (value.Length == 0 || value.Length > 120)
            return "";

        value = Regex.Replace(value, @"\s+", " ");
        value = Regex.Replace(value, @"\bPage\s+\d+\b", "", RegexOptions.IgnoreCase).Trim();

        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Returns the subfolder path even when that file does not exist; AskCollectionAsync checks
    /// existence and reports the missing file.
    /// </summary>
    private static string ResolveVectorPath(string collectionFolder)
    {
        // If the user pointed at the local collection folder itself
        if (File.Exists(Path.Combine(collectionFolder, LocalVectorFileName)))
            return Path.Combine(collectionFolder, LocalVectorFileName);

        // Otherwise if the user pointed at the source folder, check for the subfolder
        return Path.Combine(collectionFolder, LocalCollectionFolderName, LocalVectorFileName);
    }

    /// <summary>
    /// A missing file, unreadable file or invalid JSON all give null, so the status report never
    /// fails because of the manifest.
    /// </summary>
    private static LocalCollectionManifest? ReadManifest(string manifestPath)
    {
        if (!File.Exists(manifestPath))
            return null;

        try
        {
            var raw = File.ReadAllText(manifestPath, Encoding.UTF8);
            return JsonConvert.DeserializeObject<LocalCollectionManifest>(raw);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Conditions are tried in order and the first match wins, so a folder holding both .jsonl
    /// files and PDFs is told to publish; a vector file counts as ready only when the manifest or
    /// the file itself reports at least one record.
    /// </summary>
    private static string GetRecommendedNextStep(int pdfCount, int docxCount, int txtCount, int llmTxtCount, int mdCount, int jsonlCount, bool hasVectorFile, int publishedChunkCount, int localVectorLineCount)
    {
        if (hasVectorFile && (publishedChunkCount > 0 || localVectorLineCount > 0))
            return "Ready: run Ask Collection.";

        if (jsonlCount > 0)
            return "Run Publish Knowledge to create the local knowledge collection.";

        // txtCount already includes .llm.txt files, so either count alone leads here.
        if (txtCount > 0 || llmTxtCount > 0)
            return "Run Chunk & Embed to create JSONL records.";

        if (mdCount > 0)
            return "Markdown files found. Convert or save them as TXT if you want to chunk/embed them with the current flow.";

        if (pdfCount > 0 || docxCount > 0)
            return "Run Convert Single File or Convert Folder to create prepared text files.";

        return "Add source documents or prepared text files to this folder.";
    }

    private static int CountExt(string[] files, string ext)
    {
        return files.Count(file => string.Equals(Path.GetExtension(file), ext, StringComparison.OrdinalIgnoreCase));
    }

    private static string YesNo(bool value)
    {
        return value ? "Yes" : "No";
    }

    /// <summary>
    /// Uses the shorter length, though AskCollectionAsync only calls it with equal lengths; a zero
    /// vector on either side returns 0 instead of dividing by zero. The result lies between -1 and
    /// 1, e.g. (1, 0) against (1, 1) gives 1 divided by the square root of 2, about 0.707.
    /// </summary>
    private static double CosineSimilarity(float[] a, float[] b)
    {
        var length = Math.Min(a.Length, b.Length);
        double dot = 0;
        double aMagnitude = 0;
        double bMagnitude = 0;

        for (var i = 0; i < length; i++)
        {
            var x = a[i];
            var y = b[i];
            dot += x * y;
            aMagnitude += x * x;
            bMagnitude += y * y;
        }

        if (aMagnitude <= 0 || bMagnitude <= 0)
            return 0;

        return dot / (Math.Sqrt(aMagnitude) * Math.Sqrt(bMagnitude));
    }

    private static void RequireFile(string filePath)
    {
        // Treats a blank path the same as a missing file.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new FileNotFoundException("File not found.", filePath);
    }

    private static void RequireFolder(string folder)
    {
        // Treats a blank path the same as a missing folder, with the path in the message.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            throw new DirectoryNotFoundException("Folder not found: " + folder);
    }

    /// <summary>
    /// Property names are the JSON keys written to collection_manifest.json and read back by
    /// ReadManifest, so renaming one changes the file format, and existing manifests then lose that
    /// value on load.
    /// </summary>
    private sealed class LocalCollectionManifest
    {
        public string collection_id { get; set; } = "";
        public string collection_name { get; set; } = "";
        public string source_folder { get; set; } = "";
        public string collection_folder { get; set; } = "";
        public string vector_provider { get; set; } = "";
        public string vector_file { get; set; } = "";
        public string embedding_provider { get; set; } = "";
        /// <summary>
        /// Written as 384 by PublishKnowledgeCollection and not read anywhere in this class.
        /// </summary>
        public int embedding_dimensions { get; set; }
        public string created_at { get; set; } = "";
        public List<string> jsonl_files { get; set; } = new();
        public int chunk_count { get; set; }
        public int skipped_records { get; set; }
    }
}
