/*
 * Builds a tabular inventory of a project's assets, processing records and not-yet-indexed source
 * files, and writes it as CSV. CaptureProject and CaptureApplication pass shared row and
 * diagnostic lists to Capture. Capture reads the asset catalog once and joins each asset to a
 * record from the SQLite file_state table. It then adds rows for state records no asset claimed,
 * and for supported files found under source roots that no earlier row covered. Snapshot stamps
 * one capture time and orders the columns. ExportCsv checks the destination against registered
 * project and watch folders, then AtomicWrite writes a temp file and swaps it into place.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Microsoft.Data.Sqlite;

namespace FileToolsLocal.Core;

/// <summary>
/// The registry service is used here only for its RegistryPath, which is read by
/// ReadRegisteredProjects.
/// </summary>
public sealed class InventoryExportService(FenviTiaRegistryService registry)
{
    /// <summary>
    /// Matches the literal "1" that BaseRow and Diagnostic write into each row's schema_version
    /// cell.
    /// </summary>
    public const string SchemaVersion="1";
    private readonly FenviTiaRegistryService _registry=registry;
    /// <summary>
    /// The order of this list fixes the leading CSV columns. Snapshot appends any other row keys,
    /// such as the metadata.* keys from AddMetadata, after these.
    /// </summary>
    private static readonly string[] FixedColumns=("schema_version,captured_utc,row_kind,project_id,project_name,project_folder,"+
        "asset_id,current_revision_id,active_revision_id,filename,relative_path,file_type,storage_mode,source_path,original_source_path,original_device,stored_path,size_bytes,content_sha256,"+
        "added_utc,source_modified_utc,revision_created_utc,last_processed_utc,last_indexed_utc,status,processing_status,error,source_available,source_unavailable_recorded,suggested_source_path,stored_available,watch_root,removed,tags_json,asset_metadata_json,extracted_metadata_json,user_metadata_json,asset_json,revision_json,file_state_json,"+
        "prepared_text_path,markdown_path,metadata_json_path,ocr_text_path,ocr_json_path,ocr_status,ocr_average_confidence,ocr_page_count,embedding_provider,embedding_model,embedding_dimensions,chunk_count,diagnostic").Split(',');
    /// <summary>
    /// Catalog JSON is matched to ProjectAssetCatalog properties without regard to case, both in
    /// Capture and in ValidateDestination.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true};

    /// <summary>
    /// Capture turns failures inside a project into Diagnostic rows, so a snapshot is usually
    /// returned even for a broken project; cancellation still propagates.
    /// </summary>
    public InventorySnapshot CaptureProject(FenviTiaProject project,CancellationToken cancellationToken=default)
    {
        var rows=new List<Dictionary<string,string>>();
        var diagnostics=new List<string>();
        Capture(project,rows,diagnostics,cancellationToken);
        return Snapshot(rows,diagnostics);
    }

    /// <summary>
    /// Projects are visited in the registry's ordinal ProjectId order. A failure to load one
    /// project file becomes a diagnostic row and the loop goes on, while OperationCanceledException
    /// is rethrown so cancelling is never recorded as a diagnostic.
    /// </summary>
    public InventorySnapshot CaptureApplication(CancellationToken cancellationToken=default)
    {
        var rows=new List<Dictionary<string,string>>();
        var diagnostics=new List<string>();
        foreach(var item in ReadRegisteredProjects())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try{Capture(ReadProject(item.ProjectFilePath),rows,diagnostics,cancellationToken);}
            catch(OperationCanceledException){throw;}
            catch(Exception error)
            {
                // A single corrupt project remains visible as a diagnostic,
                // unless its metadata is protected.
                if(LocalRedactionVisibility.IsProtected(item.ProjectFolder))
                    throw new InvalidDataException("Inventory export paused because protected metadata could not be sanitized.");
                Diagnostic(rows,diagnostics,item.ProjectId,item.Name,item.ProjectFolder,"Project unavailable: "+error.Message);
            }
        }
        return Snapshot(rows,diagnostics);
    }

    /// <summary>
    /// A missing registry file yields an empty list. A file whose JSON is the literal null throws.
    /// Sorting by ProjectId makes repeated exports list projects in the same order.
    /// </summary>
    public IReadOnlyList<ProjectRegistryItem> ReadRegisteredProjects()
    {
        if(!File.Exists(_registry.RegistryPath))return[];
        RejectLinks(_registry.RegistryPath);
        return (JsonConvert.DeserializeObject<ProjectRegistry>(File.ReadAllText(_registry.RegistryPath))??throw new InvalidDataException("Project registry is empty.")).Projects.OrderBy(p=>p.ProjectId,StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The path is checked for redirected ancestors before it is read; a null deserialization
    /// result throws InvalidDataException.
    /// </summary>
    public FenviTiaProject ReadProject(string path)
    {
        RejectLinks(path);
        return JsonConvert.DeserializeObject<FenviTiaProject>(File.ReadAllText(path))??throw new InvalidDataException("Project file is empty.");
    }

    /// <summary>
    /// Rows are appended to the caller's list, and beforeProject marks where this project's rows
    /// begin. The empty-project marker and the finally-block sanitization therefore only touch rows
    /// added by this call. There are three passes: catalog assets, leftover state records as
    /// "Legacy file", and a file-system scan as "Unindexed file". The covered set of full paths
    /// keeps a file from appearing in more than one pass.
    /// </summary>
    private void Capture(FenviTiaProject project,List<Dictionary<string,string>> rows,List<string> diagnostics,CancellationToken token)
    {
        var beforeProject=rows.Count;
        // This return happens before the try, so the finally block's sanitization is not applied
        // to this diagnostic row.
        if(string.IsNullOrWhiteSpace(project.ProjectFolder)||!Directory.Exists(project.ProjectFolder))
        {Diagnostic(rows,diagnostics,project.ProjectId,project.Name,project.ProjectFolder,"Project folder is unavailable.");return;}
        try
        {
            // The link check runs even when the catalog does not exist, so a redirected .lorranor
            // or assets folder still fails here.
            var catalogPath=Path.Combine(project.ProjectFolder,".lorranor","assets","catalog.json");RejectLinks(catalogPath);
            // Use one catalog snapshot for every output row.
            byte[]? catalogBytes=File.Exists(catalogPath)?File.ReadAllBytes(catalogPath):null;var catalog=catalogBytes is null?new ProjectAssetCatalog():System.Text.Json.JsonSerializer.Deserialize<ProjectAssetCatalog>(catalogBytes,Json)??throw new InvalidDataException("Asset catalog is empty.");
            // Any version other than 1 throws, and the outer catch records it as an "Inventory
            // incomplete" diagnostic for the whole project.
            if(catalog.SchemaVersion!=1)throw new InvalidDataException("Asset catalog version is unsupported.");
            List<Dictionary<string,string>> states=[];
            // A failed state read is not fatal. It leaves states empty, so assets are still
            // listed, but without their processing fields.
            try{states=ReadStates(project);}catch(Exception error){Diagnostic(rows,diagnostics,project.ProjectId,project.Name,project.ProjectFolder,"Processing records unavailable: "+error.Message);}
            // The same bytes are parsed a second time as a raw document, so asset_json can carry
            // the asset's JSON as stored and SuggestedSourcePath can be read from it.
            using var catalogDocument=catalogBytes is null?null:System.Text.Json.JsonDocument.Parse(catalogBytes);
            // usedStates compares dictionaries by reference, which is correct because each state
            // row is a distinct object from ReadStates. covered compares paths with
            // ProjectAssetService.PathComparer.
            var usedStates=new HashSet<Dictionary<string,string>>(); var covered=new HashSet<string>(ProjectAssetService.PathComparer);
            foreach(var asset in catalog.Assets.OrderBy(a=>a.Id,StringComparer.Ordinal))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                covered.Add(FullPath(asset.SourcePath));
                // This is null when CurrentRevisionId names no revision in the list; the else
                // branch below then reports the record as missing.
                var revision=asset.Revisions.FirstOrDefault(r=>r.Id==asset.CurrentRevisionId);
                foreach(var oldRevision in asset.Revisions)if(!string.IsNullOrWhiteSpace(oldRevision.SourcePath))covered.Add(FullPath(oldRevision.SourcePath));
                // An exact asset and revision match is preferred. Otherwise the first record with
                // the same asset_id or the same source_path is used. For example, a record for
                // asset A at revision r1 still attaches to A when A's current revision is r2. The
                // same record can be attached to more than one asset.
                var state=states.FirstOrDefault(s=>Value(s,"asset_id")==asset.Id&&Value(s,"asset_revision_id")==asset.CurrentRevisionId)??states.FirstOrDefault(s=>Value(s,"asset_id")==asset.Id||ProjectAssetService.PathComparer.Equals(Value(s,"source_path"),asset.SourcePath));if(state!=null)usedStates.Add(state);
                var row=BaseRow(project);row["row_kind"]="Asset";row["asset_id"]=asset.Id;row["current_revision_id"]=asset.CurrentRevisionId??"";row["active_revision_id"]=asset.ActiveRevisionId??"";
                row["filename"]=asset.Name;row["source_path"]=asset.SourcePath;row["original_source_path"]=revision?.SourcePath??asset.SourcePath;row["original_device"]=revision?.DeviceName??asset.DeviceName;row["storage_mode"]=asset.StorageMode.ToString();
                row["added_utc"]=Utc(asset.AddedUtc);row["watch_root"]=asset.WatchRoot??"";row["removed"]=asset.IsRemoved.ToString();row["source_unavailable_recorded"]=asset.SourceUnavailable.ToString();
                // Availability is tested on original_source_path, which is the current revision's
                // path when that revision exists, not on asset.SourcePath.
                row["source_available"]=File.Exists(row["original_source_path"]).ToString();
                row["tags_json"]=System.Text.Json.JsonSerializer.Serialize(asset.Tags);row["asset_metadata_json"]=System.Text.Json.JsonSerializer.Serialize(asset.Metadata);row["asset_json"]=System.Text.Json.JsonSerializer.Serialize(asset);
                // The matching element's raw text replaces the serialized asset_json. The Assets
                // array is scanned linearly for each asset and stops at the first Id match.
                if(catalogDocument!=null&&catalogDocument.RootElement.TryGetProperty("Assets",out var liveAssets))foreach(var element in liveAssets.EnumerateArray())if(element.TryGetProperty("Id",out var id)&&id.GetString()==asset.Id){row["asset_json"]=element.GetRawText();if(element.TryGetProperty("SuggestedSourcePath",out var suggested))row["suggested_source_path"]=suggested.GetString()??"";break;}
                // ApplyState overwrites processing_status with the state's status when a state
                // record was matched.
                row["processing_status"]=revision?.Status.ToString()??"Unknown";row["revision_json"]=revision==null?"":System.Text.Json.JsonSerializer.Serialize(revision);
                row["file_type"]=Path.GetExtension(asset.Name).TrimStart('.');
                if(revision!=null)
                {
                    var stored=new ProjectAssetService(project.ProjectFolder).GetContentPath(asset,revision);
                    row["stored_path"]=stored;row["stored_available"]=File.Exists(stored).ToString();row["size_bytes"]=revision.Size.ToString(CultureInfo.InvariantCulture);row["content_sha256"]=revision.ContentHash;row["source_modified_utc"]=Utc(revision.SourceModifiedUtc);row["revision_created_utc"]=Utc(revision.CreatedUtc);
                    // Precedence is Removed, then "Missing stored content", then the revision
                    // status, and otherwise "Source unavailable". The revision status is used only
                    // when SourceUnavailable is false and either the mode is not TrackedOriginal
                    // or the original file still exists. For example, a TrackedOriginal asset
                    // whose original was deleted reports "Source unavailable" even when its stored
                    // copy exists.
                    row["status"]=asset.IsRemoved?"Removed":!File.Exists(stored)?"Missing stored content":(asset.SourceUnavailable==false&&(asset.StorageMode!=ProjectAssetStorageMode.TrackedOriginal||File.Exists(row["original_source_path"])))?revision.Status.ToString():"Source unavailable";
                    row["error"]=revision.Error??"";
                }
                else {row["status"]=asset.IsRemoved?"Removed":"Unknown";row["error"]="Current revision record is missing.";}
                // ApplyState runs before the asset metadata is flattened. Catalog values already
                // set for identity, size and hash are kept, because ApplyState fills those only
                // when they are empty.
                ApplyState(row,state);AddMetadata(row,"asset",row["asset_metadata_json"]);
                rows.Add(row);
                }
                catch(OperationCanceledException){throw;}
                catch(Exception error)
                {Diagnostic(rows,diagnostics,project.ProjectId,project.Name,project.ProjectFolder,"Asset "+asset.Id+" could not be fully read: "+error.Message);}
            }
            // State records that no asset claimed are emitted in the database's source_path order.
            // Their paths join covered, so the scan below does not list them again.
            foreach(var state in states.Where(s=>!usedStates.Contains(s)))
            {
                token.ThrowIfCancellationRequested();
                var source=Value(state,"source_path");
                covered.Add(FullPath(source));
                var row=BaseRow(project);row["row_kind"]="Legacy file";row["source_path"]=source;row["original_source_path"]=source;row["filename"]=Path.GetFileName(source);row["storage_mode"]="Legacy source";
                row["source_available"]=File.Exists(source).ToString();
                // A recorded status mentioning "Removed" in any case is kept even when the file is
                // gone; any other status is replaced when the source is missing.
                row["status"]=Value(state,"status");if(!File.Exists(source)&&!row["status"].Contains("Removed",StringComparison.OrdinalIgnoreCase))row["status"]="Source unavailable";
                ApplyState(row,state);rows.Add(row);
            }
            // Exclusions are matched by exact full path, so an excluded entry hides only a path
            // that equals it after normalization.
            var excluded=new HashSet<string>(catalog.Exclusions.Select(FullPath),ProjectAssetService.PathComparer);
            // The roots are the project's configured sources, the project's cloud-sources folder
            // and every catalog watch folder. Duplicates are removed with the platform path
            // comparer.
            var roots=FenviTiaProjectSources.Get(project).Concat([Path.Combine(project.ProjectFolder,"cloud-sources")]).Concat(catalog.Watches.Select(w=>w.SourcePath)).Distinct(ProjectAssetService.PathComparer);
            // Use the default project's historical source folder only when it
            // still exists.
            foreach(var root in roots)
            {
                // Only this root may yield entries inside the project folder, since it lives there
                // itself; every other root skips project-internal paths.
                bool isLegacyHistoricalRoot=ProjectAssetService.PathComparer.Equals(root,Path.Combine(project.ProjectFolder,"cloud-sources"));
                if(isLegacyHistoricalRoot&&!Directory.Exists(root))continue;
                foreach(var path in EnumerateSources(root,project,isLegacyHistoricalRoot,diagnostics,rows,token))
                {
                    // Skips files already reported from the catalog, from state records or from an
                    // earlier root, and files listed as exclusions.
                    if(covered.Contains(path)||excluded.Contains(path))continue;
                    // Honor the current import filters.
                    if(!Supported(project.Processing??new(),path))continue;
                    // Adding to covered here stops overlapping roots, such as a watch folder
                    // inside a source folder, from emitting the same file twice.
                    covered.Add(path);var row=BaseRow(project);row["row_kind"]="Unindexed file";row["source_path"]=path;row["original_source_path"]=path;row["filename"]=Path.GetFileName(path);
                    // relative_path is relative to whichever root found the file first, and
                    // original_device records the machine running the export.
                    row["relative_path"]=Path.GetRelativePath(root,path);row["file_type"]=Path.GetExtension(path).TrimStart('.');row["storage_mode"]="Legacy source";row["status"]="Pending";row["source_available"]="True";row["original_device"]=Environment.MachineName;
                    // If size or timestamp cannot be read, the row is kept but marked unavailable
                    // with the exception message.
                    try{var info=new FileInfo(path);row["size_bytes"]=info.Length.ToString(CultureInfo.InvariantCulture);row["source_modified_utc"]=Utc(info.LastWriteTimeUtc);}
                    catch(Exception error){row["status"]="Source unavailable";row["source_available"]="False";row["error"]=error.Message;}
                    rows.Add(row);
                }
            }
            // Include a schema marker for an otherwise empty project without
            // pretending there is an asset or diagnostics-only failure.
            if(rows.Count==beforeProject){var row=BaseRow(project);row["row_kind"]="Empty project";row["status"]="No assets";rows.Add(row);}
        }
        catch(OperationCanceledException){throw;}
        catch(Exception error){Diagnostic(rows,diagnostics,project.ProjectId,project.Name,project.ProjectFolder,"Inventory incomplete: "+error.Message);}
        finally{
            // Sanitize each newly emitted row of a protected project.
            if(LocalRedactionVisibility.IsProtected(project.ProjectFolder))
                for(int i=beforeProject;i<rows.Count;i++)
                    rows[i]=LocalRedactionVisibility.SanitizeMetadata(project.ProjectFolder,rows[i]);
        }
    }

    /// <summary>
    /// Opens the database read-only with pooling off and a three-second busy timeout. A missing
    /// file or a missing file_state table yields an empty list. Each row becomes an ordinally keyed
    /// dictionary of column name to invariant-culture text, with NULL stored as "".
    /// </summary>
    private List<Dictionary<string,string>> ReadStates(FenviTiaProject project)
    {
        // The existence check comes first, so a project without a state database needs no link
        // check.
        var path=Path.Combine(project.ProjectFolder,".lorranor","project-state.db");if(!File.Exists(path))return[];RejectLinks(path);
        var connection=new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly,DefaultTimeout=3,Pooling=false}.ToString();using var db=new SqliteConnection(connection);db.Open();
        // One read transaction gives a coherent table-schema and row snapshot
        // against concurrent background processing.
        using var tx=db.BeginTransaction(true);using var check=db.CreateCommand();check.Transaction=tx;check.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='file_state'";if(Convert.ToInt32(check.ExecuteScalar(),CultureInfo.InvariantCulture)==0)return[];
        // Ordering by source_path makes the "Legacy file" rows come out in a stable order.
        using var command=db.CreateCommand();command.Transaction=tx;command.CommandText="SELECT * FROM file_state ORDER BY source_path";using var reader=command.ExecuteReader();var result=new List<Dictionary<string,string>>();
        while(reader.Read()){var row=new Dictionary<string,string>(StringComparer.Ordinal);for(int i=0;i<reader.FieldCount;i++)row[reader.GetName(i)]=reader.IsDBNull(i)?"":Convert.ToString(reader.GetValue(i),CultureInfo.InvariantCulture)??"";result.Add(row);}return result;
    }

    /// <summary>
    /// Overlays a file_state record onto a row. The shared keys are always overwritten, with ""
    /// when the record lacks them. Identity, size, hash, modification time and file type are filled
    /// only where the row is still empty. Errors are combined: a row error "Current revision record
    /// is missing." and a state error "x" become "Current revision record is missing. | x", and
    /// equal texts appear once.
    /// </summary>
    private static void ApplyState(Dictionary<string,string> row,Dictionary<string,string>? state)
    {
        if(state==null)return;row["file_state_json"]=System.Text.Json.JsonSerializer.Serialize(state);
        string[] shared={"relative_path","prepared_text_path","markdown_path","metadata_json_path","ocr_text_path","ocr_json_path","ocr_status","ocr_average_confidence","ocr_page_count","embedding_provider","embedding_model","embedding_dimensions","chunk_count","extracted_metadata_json","user_metadata_json"};
        foreach(var key in shared)row[key]=Value(state,key);
        // The CSV's last_indexed_utc column is taken from the state's last_embedded_utc field.
        row["processing_status"]=Value(state,"status");row["last_processed_utc"]=Value(state,"last_processed_utc");row["last_indexed_utc"]=Value(state,"last_embedded_utc");
        if(string.IsNullOrEmpty(Value(row,"asset_id")))row["asset_id"]=Value(state,"asset_id");if(string.IsNullOrEmpty(Value(row,"current_revision_id")))row["current_revision_id"]=Value(state,"asset_revision_id");
        if(string.IsNullOrEmpty(Value(row,"size_bytes")))row["size_bytes"]=Value(state,"source_bytes");if(string.IsNullOrEmpty(Value(row,"content_sha256")))row["content_sha256"]=Value(state,"source_sha256");if(string.IsNullOrEmpty(Value(row,"source_modified_utc")))row["source_modified_utc"]=Value(state,"modified_utc");
        if(string.IsNullOrEmpty(Value(row,"file_type")))row["file_type"]=Value(state,"file_type");
        if(!string.IsNullOrWhiteSpace(Value(state,"error")))row["error"]=string.Join(" | ",new[]{Value(row,"error"),Value(state,"error")}.Where(v=>v.Length>0).Distinct());
        AddMetadata(row,"extracted",Value(state,"extracted_metadata_json"));AddMetadata(row,"user",Value(state,"user_metadata_json"));
    }

    /// <summary>
    /// Flattens one JSON object into keys metadata.{space}.{name}. String values are unwrapped and
    /// other values keep their raw JSON. For example, {"pages":3,"title":"A"} with space
    /// "extracted" gives metadata.extracted.pages = 3 and metadata.extracted.title = A. Blank
    /// input, non-object roots and invalid JSON add nothing, and a repeated key overwrites the
    /// earlier value.
    /// </summary>
    private static void AddMetadata(Dictionary<string,string> row,string space,string json)
    {
        if(string.IsNullOrWhiteSpace(json))return;try{using var document=System.Text.Json.JsonDocument.Parse(json);if(document.RootElement.ValueKind!=System.Text.Json.JsonValueKind.Object)return;foreach(var property in document.RootElement.EnumerateObject())row[$"metadata.{space}.{property.Name}"]=property.Value.ValueKind==System.Text.Json.JsonValueKind.String?property.Value.GetString()??"":property.Value.GetRawText();}catch(System.Text.Json.JsonException){}
    }

    /// <summary>
    /// Walks a tree depth-first with an explicit stack and yields full file paths lazily.
    /// Diagnostic rows are added to the shared lists while the caller is still consuming results.
    /// Files in a directory are yielded in ordinal order, and subdirectories are pushed in that
    /// order but popped in reverse.
    /// </summary>
    private static IEnumerable<string> EnumerateSources(string root,FenviTiaProject project,bool allowProjectRoot,List<string> diagnostics,List<Dictionary<string,string>> rows,CancellationToken token)
    {
        var stack=new Stack<string>();stack.Push(root);
        while(stack.Count>0)
        {
            // A directory that cannot be listed, or that sits under a redirected link, becomes a
            // diagnostic, and its whole subtree is skipped.
            token.ThrowIfCancellationRequested();var path=stack.Pop();string[] entries;
            // A redirected directory would make inventory walk an unrelated tree.
            try{RejectLinks(path);entries=Directory.GetFileSystemEntries(path);}catch(Exception error){Diagnostic(rows,diagnostics,project.ProjectId,project.Name,project.ProjectFolder,"Source listing incomplete: "+path+": "+error.Message);continue;}
            foreach(var entry in entries.OrderBy(p=>p,StringComparer.Ordinal))
            {
                token.ThrowIfCancellationRequested();FileAttributes attributes;
                try{RejectLinks(entry);attributes=File.GetAttributes(entry);}catch(Exception error){Diagnostic(rows,diagnostics,project.ProjectId,project.Name,project.ProjectFolder,"Source entry unavailable: "+entry+": "+error.Message);continue;}
                // Files inside the project folder and any .lorranor folder are skipped so
                // internal storage is never listed as source.
                if(!allowProjectRoot&&IsInside(project.ProjectFolder,entry)||Path.GetFileName(entry)==".lorranor")continue;
                // Subdirectories are descended into unless Processing.Recursive is explicitly
                // false; a missing Processing counts as recursive.
                if((attributes&FileAttributes.Directory)!=0){if(project.Processing?.Recursive??true)stack.Push(entry);}else yield return FullPath(entry);
            }
        }
    }

    /// <summary>
    /// Normalizes the path, rejects links and non-.csv extensions, then checks each registered
    /// project. The path may not lie in its project folder, its SourceFolder, any configured source
    /// root or any catalog watch folder. The project's reports subfolder is exempt from all but the
    /// watch-folder check.
    /// </summary>
    public void ValidateDestination(string path)
    {
        path=FullPath(path);RejectLinks(path);
        // Accept CSV destinations only.
        if(!string.Equals(Path.GetExtension(path),".csv",StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a CSV destination.");
        foreach(var item in ReadRegisteredProjects())
        {
            // A project's reports folder is a closed output tree. This allows a
            // normal default export while rejecting source and database roots.
            bool projectReport=IsInside(Path.Combine(item.ProjectFolder??"", "reports"),path)&&!string.IsNullOrWhiteSpace(item.ProjectFolder);
            // With project folder C:\P, the path C:\P\reports\inv.csv passes as a report path,
            // while C:\P\inv.csv is rejected.
            if((IsInside(item.ProjectFolder,path)||IsInside(item.SourceFolder,path))&&!projectReport)throw new InvalidOperationException("Save inventory outside project storage and watched source folders to prevent indexing loops.");
            // Only InvalidOperationException escapes this block. Any other error reading the
            // project or catalog is ignored, so for such a project only its ProjectFolder and
            // SourceFolder are enforced.
            try{var project=ReadProject(item.ProjectFilePath);if(!projectReport&&FenviTiaProjectSources.Get(project).Any(root=>IsInside(root,path)))throw new InvalidOperationException("Save inventory outside watched source folders to prevent indexing loops.");var catalog=Path.Combine(project.ProjectFolder,".lorranor","assets","catalog.json");if(File.Exists(catalog)){var c=System.Text.Json.JsonSerializer.Deserialize<ProjectAssetCatalog>(File.ReadAllBytes(catalog),Json);if(c!=null&&c.Watches.Any(w=>IsInside(w.SourcePath,path)))throw new InvalidOperationException("Save inventory outside asset watch folders to prevent indexing loops.");}}catch(InvalidOperationException){throw;}catch(Exception){}
        }
    }

    /// <summary>
    /// Validation comes before writing, and with overwrite false an existing destination makes
    /// AtomicWrite throw.
    /// </summary>
    public void ExportCsv(InventorySnapshot snapshot,string path,bool overwrite=false)
    {
        ValidateDestination(path);
        WriteCsvAtomic(snapshot,path,overwrite);
    }
    /// <summary>
    /// Returns the same bytes ExportCsv would write, including the UTF-8 byte order mark.
    /// </summary>
    public static byte[] EncodeCsv(InventorySnapshot snapshot)
    {
        using var stream=new MemoryStream();
        WriteCsv(snapshot,stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes a UTF-8 byte order mark, CRLF line ends and a header of column names, then one line
    /// per row in snapshot column order. Every cell is quoted, and keys a row lacks become empty
    /// cells. Columns ending in _id or sha256 are treated as identities. The stream is left open so
    /// callers can rewind and hash it.
    /// </summary>
    private static void WriteCsv(InventorySnapshot snapshot,Stream stream)
    {
        using var writer=new StreamWriter(stream,new UTF8Encoding(true),4096,true);writer.NewLine="\r\n";writer.WriteLine(string.Join(",",snapshot.Columns.Select(c=>Quote(SafeCell(c,false)))));
        foreach(var row in snapshot.Rows)writer.WriteLine(string.Join(",",snapshot.Columns.Select(column=>Quote(SafeCell(Value(row,column),column.EndsWith("_id",StringComparison.Ordinal)||column.EndsWith("sha256",StringComparison.Ordinal))))));
    }

    internal static string WriteCsvAtomic(InventorySnapshot snapshot,string path,bool overwrite,string? expectedExistingHash=null)
    {
        string hash="";
        // Flushing to disk and rewinding lets the hash cover exactly the bytes that will replace
        // the destination; the method returns it as uppercase hex.
        AtomicWrite(path,overwrite,stream=>{WriteCsv(snapshot,stream);stream.Flush(true);stream.Position=0;hash=Convert.ToHexString(SHA256.HashData(stream));},expectedExistingHash);
        return hash;
    }
    /// <summary>
    /// Prefixes an apostrophe so spreadsheets show the text as written. "=SUM(A1)" and "  -5"
    /// become formulas-guarded because the first non-space character is one of =+-@. "007", and any
    /// run of more than 15 digits, would lose digits as numbers. An empty value stays empty even
    /// for identity columns, and the header is never treated as an identity.
    /// </summary>
    private static string SafeCell(string value,bool identity)
    {
        if(value.Length==0)return value;
        // TrimStart drops a leading tab or line break, so value[0] is checked separately to catch
        // those.
        var trimmed=value.TrimStart();bool formula=trimmed.Length>0&&"=+-@".Contains(trimmed[0])||value[0]is '\t' or '\n' or '\r';
        bool longNumber=value.Length>1&&value.All(char.IsDigit)&&(value[0]=='0'||value.Length>15);
        return !formula&&!longNumber&&!identity?value:"'"+value;
    }
    /// <summary>
    /// Doubles embedded quotes, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string value) =>"\""+value.Replace("\"","\"\"")+"\"";
    /// <summary>
    /// Writes raw bytes through the same temp-and-swap path, with no hash check of the existing
    /// destination.
    /// </summary>
    internal static void WriteAtomic(string path,byte[] bytes,bool overwrite)
    {
        AtomicWrite(path,overwrite,stream=>{stream.Write(bytes);stream.Flush(true);});
    }
    /// <summary>
    /// The temp file is created with CreateNew in the destination's own folder under a random name,
    /// so the final Replace or Move stays in one directory. The finally block deletes the temp file
    /// whenever the swap did not consume it.
    /// </summary>
    private static void AtomicWrite(string path,bool overwrite,Action<FileStream> write,string? expectedExistingHash=null)
    {
        path=FullPath(path);RejectLinks(path);
        // The parent folder must already exist; nothing is created.
        if(!Directory.Exists(Path.GetDirectoryName(path)))throw new DirectoryNotFoundException("Export folder does not exist.");
        var directory=Path.GetDirectoryName(path)!;var temp=Path.Combine(directory,".inventory-"+Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            // The using block closes the temp file before the swap, since Replace and Move need it
            // released.
            using(var source=new FileStream(temp,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None))write(source);
            // The existing file stays open with Read and Delete sharing during the hash check and
            // the replacement.
            using var old=File.Exists(path)?new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete):null;
            // This check runs after the temp file is written; the finally block removes that temp
            // file when it throws.
            if(old!=null&&!overwrite)throw new IOException("The destination already exists. Choose Replace explicitly or use another filename.");
            // Keep this inside the atomic write. Checking before writing would
            // still allow a last-moment external edit between check and replace.
            if(expectedExistingHash!=null)
            {
                // The comparison is ordinal on Convert.ToHexString output, so expectedExistingHash
                // must be uppercase hex, such as the value returned by WriteCsvAtomic or Hash.
                if(old==null||Convert.ToHexString(SHA256.HashData(old))!=expectedExistingHash)
                    throw new InventoryDestinationChangedException("Generated inventory changed while export was being written. Updates stopped to preserve external edits.");
            }
            // Replace keeps no backup copy, and Move with overwrite false fails if a file appeared
            // after the existence check.
            if(old!=null)File.Replace(temp,path,null);else File.Move(temp,path,false);
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Uppercase hex SHA-256, in the same format used by WriteCsvAtomic and the hash check in
    /// AtomicWrite.
    /// </summary>
    internal static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// A missing key and a null value both read as "", which is why callers test with IsNullOrEmpty
    /// rather than for null.
    /// </summary>
    internal static string Value(IReadOnlyDictionary<string,string> row,string key)=>row.TryGetValue(key,out var value)?value??"":"";
    /// <summary>
    /// Blank input maps to "" instead of letting GetFullPath throw.
    /// </summary>
    internal static string FullPath(string path)=>!string.IsNullOrWhiteSpace(path)?Path.GetFullPath(path):"";
    /// <summary>
    /// True when path equals root or lies below it. The trailing separator stops C:\Data2 from
    /// counting as inside C:\Data. The prefix test ignores case on Windows only, and blank inputs
    /// are never inside anything.
    /// </summary>
    internal static bool IsInside(string root,string path)=>!string.IsNullOrWhiteSpace(root)&&!string.IsNullOrWhiteSpace(path)&&(ProjectAssetService.PathComparer.Equals(FullPath(root),FullPath(path))||FullPath(path).StartsWith(FullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal));
    internal static void RejectLinks(string path)=>FileSystemPathSafety.RejectRedirectedAncestors(FullPath(path),"Inventory does not follow symbolic links");
    /// <summary>
    /// An unset DateTime becomes an empty cell. Any other value is converted to UTC and written in
    /// round-trip "O" form, such as 2024-01-02T03:04:05.0000000Z.
    /// </summary>
    private static string Utc(DateTime value)=>value==default?"":value.ToUniversalTime().ToString("O",CultureInfo.InvariantCulture);
    private static Dictionary<string,string>BaseRow(FenviTiaProject project)=>new(StringComparer.Ordinal){["schema_version"]="1",["project_id"]=project.ProjectId,["project_name"]=project.Name,["project_folder"]=project.ProjectFolder};
    /// <summary>
    /// Each failure is recorded twice: as "name: error" in the diagnostics list, and as a
    /// Diagnostic row with status Unavailable so it appears in the CSV.
    /// </summary>
    private static void Diagnostic(List<Dictionary<string,string>>rows,List<string>diagnostics,string id,string name,string folder,string error)
    {diagnostics.Add(name+": "+error);rows.Add(new(StringComparer.Ordinal){["schema_version"]="1",["row_kind"]="Diagnostic",["project_id"]=id,["project_name"]=name,["project_folder"]=folder,["status"]="Unavailable",["diagnostic"]=error});}
    /// <summary>
    /// All rows share one capture timestamp written into their dictionaries. Extra keys follow the
    /// fixed columns in ordinal order. For example, metadata.user.b and metadata.asset.a come out
    /// as metadata.asset.a, then metadata.user.b.
    /// </summary>
    private static InventorySnapshot Snapshot(List<Dictionary<string,string>>rows,List<string>diagnostics){var captured=DateTime.UtcNow;foreach(var row in rows)row["captured_utc"]=Utc(captured);var columns=FixedColumns.Concat(rows.SelectMany(r=>r.Keys).Except(FixedColumns,StringComparer.Ordinal).OrderBy(c=>c,StringComparer.Ordinal)).ToArray();return new(){CapturedUtc=captured,Columns=columns,Rows=rows.Cast<IReadOnlyDictionary<string,string>>().ToArray(),Diagnostics=diagnostics.ToArray()};}
    /// <summary>
    /// Hashes the CSV form without the captured_utc column, so two captures of an unchanged
    /// inventory give the same uppercase hex value. The byte order mark and quoting are included
    /// because the hash runs through WriteCsv.
    /// </summary>
    internal static string StableFingerprint(InventorySnapshot snapshot)
    {
        using var hash=SHA256.Create();using var stream=new CryptoStream(Stream.Null,hash,CryptoStreamMode.Write);
        var stable=new InventorySnapshot{Columns=snapshot.Columns.Where(c=>c!="captured_utc").ToArray(),Rows=snapshot.Rows};
        WriteCsv(stable,stream);stream.FlushFinalBlock();return Convert.ToHexString(hash.Hash!);
    }
    /// <summary>
    /// Matches the lowercased extension against the kinds enabled in the settings. For example, .MD
    /// counts only when IncludeMarkdown is set, and .heic only when IncludeMediaMetadata is set.
    /// </summary>
    private static bool Supported(ProcessingSettings settings,string path){var e=Path.GetExtension(path).ToLowerInvariant();bool document=settings.IncludePdf&&e==".pdf"||settings.IncludeDocx&&e==".docx"||settings.IncludeText&&e==".txt"||settings.IncludeMarkdown&&(e==".md"||e==".markdown")||settings.IncludeTables&&(e==".csv"||e==".xlsx");bool media=settings.IncludeMediaMetadata&&new[]{".jpg",".jpeg",".png",".webp",".bmp",".gif",".tiff",".tif",".svg",".heic",".mp4",".mov",".mkv",".webm",".avi",".m4v",".wmv",".mpg",".mpeg",".3gp",".mp3",".wav",".m4a",".aac",".flac",".ogg",".wma"}.Contains(e);return document||media;}

    /// <summary>
    /// Derives from IOException, so handlers for IOException also catch it, while its own type lets
    /// callers tell an external edit of the destination apart from other write failures.
    /// </summary>
    internal sealed class InventoryDestinationChangedException(string message) : IOException(message) { }
}
