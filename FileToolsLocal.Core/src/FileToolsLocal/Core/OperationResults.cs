namespace FileToolsLocal.Core;

/// <summary>What one Advanced Tools operation did: files written, files skipped and why.</summary>
public sealed class OperationSummary
{
    public string Message { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public int Written { get; set; }
    public int Skipped { get; set; }
    public List<string> Files { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}

/// <summary>One chunk found by a semantic search, ranked from 1 by cosine score.</summary>
public sealed class LocalSearchResult
{
    public int Rank { get; set; }
    public double Score { get; set; }
    public string Text { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string OriginalSourcePath { get; set; } = "";
    public string OriginalSourceRelativePath { get; set; } = "";
    public string SourceLink { get; set; } = "";
    public string FileName { get; set; } = "";
    public int Page { get; set; }
    public int ChunkIndex { get; set; }
}
