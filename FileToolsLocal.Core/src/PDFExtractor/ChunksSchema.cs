/*
 * Defines the shape of one stored chunk record: an id, the chunk text, its embedding vector and a
 * flat metadata object, with security settings nested inside the metadata. Property names are
 * lowercase snake_case, so a serializer using default naming writes them exactly as spelled.
 */
namespace PDFExtractor;

public class ChunkRecord
{
    public string id { get; set; }                // e.g. "doc_alpha_p2_0009"
    public string text { get; set; }              // chunk text
    /// <summary>
    /// Holds whatever vector is assigned; no length is checked here.
    /// </summary>
    public float[] embedding { get; set; }
    public Metadata metadata { get; set; }
}

public class Metadata
{
    public string doc_id { get; set; }
    public string source_path { get; set; }
    public string original_source_path { get; set; }
    public string original_source_filename { get; set; }
    public string original_source_relative_path { get; set; }
    public string prepared_llm_path { get; set; }
    public string source_link { get; set; }
    public string retrieval_link { get; set; }
    
    public string filename { get; set; }
    public string file_stem { get; set; }
    public string file_ext { get; set; }
    public string dir_name { get; set; }

    /// <summary>
    /// These integer fields default to 0 when unset, so a page or chunk_index of 0 can mean either
    /// a real first value or a missing one.
    /// </summary>
    public int page { get; set; }
    public int chunk_index { get; set; }
    public int char_start { get; set; }
    public int char_end { get; set; }

    public string doc_type { get; set; }
    public string doc_version { get; set; }
    public string corpus { get; set; }
    public string environment { get; set; }
    public string language { get; set; }
    /// <summary>
    /// Both collections start as null, not as empty collections, until something assigns them.
    /// </summary>
    public List<string> tags { get; set; }
    public Dictionary<string, string> user_metadata { get; set; }

    public string created_at { get; set; }
    public string hash_sha256 { get; set; }
    public SecurityMeta security { get; set; }
    public int total_pages { get; set; }
    
    public string company_id { get; set; }
    public string company_name { get; set; }
    public string company_slug { get; set; }
    public string sector { get; set; }
    public string stage { get; set; }
    public string geo { get; set; }
    
    public string slide_title { get; set; }
    /// <summary>
    /// Nullable, unlike page, so an unset slide number stays null instead of reading as 0.
    /// </summary>
    public int? slide_number { get; set; }
    
    public string video_id { get; set; }
    public string video_title { get; set; }
    public string youtube_url { get; set; }
    public double? start_sec { get; set; }
    public double? end_sec { get; set; }
    public string transcript_language { get; set; }
    
    public string sponsor_name { get; set; }
    public string sponsor_url { get; set; }
    
    public string team { get; set; }
    public string opponent { get; set; }
    public string game_date { get; set; }
    public string game_id { get; set; }
}

public class SecurityMeta
{
    public string classification { get; set; }
    public List<string> allowed_roles { get; set; }
}
