/*
 * Keeps a durable, HMAC-signed ledger of processing jobs that devices request against locally
 * owned projects, and runs those jobs one at a time under a device-wide heavy-work lease and a
 * per-project lock. SubmitAsync validates a request, checks authorization and records a
 * fingerprint of the project's retained asset revisions. RunJobAsync later picks the oldest due
 * job, marks it Running, re-checks permission and fingerprints, executes it, and turns any failure
 * into a terminal or retry state. Every ledger access goes through LockAsync, and Read and Write
 * verify or produce the HMAC envelope using a 32-byte key file stored beside the ledger. While a
 * job runs, a one-second monitor cancels it when permission, revisions, cancellation or the
 * deadline change.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PDFExtractor;

namespace FileToolsLocal.Core;
public sealed class DeviceJobService {
 public const string LocalRequesterId="local-owner";
 /// <summary>
 /// Payload holds the serialized job list as text and Mac holds the uppercase hex HMAC-SHA256 of
 /// that exact text, so the signature covers the same string that is later deserialized.
 /// </summary>
 private sealed class Envelope { public string Payload {get;set;}="";public string Mac {get;set;}=""; }
 /// <summary>
 /// Unknown members are rejected and nesting is capped at 16, so a ledger with extra or deeply
 /// nested fields fails deserialization and Read reports it as an integrity error.
 /// </summary>
 private static readonly JsonSerializerOptions Json=new(){WriteIndented=true,MaxDepth=16,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
 /// <summary>
 /// 8 * 1024 * 1024 = 8,388,608 bytes; this bounds the ledger file and the project catalog before
 /// they are read, and the serialized envelope before it is written.
 /// </summary>
 private const int MaxStoreBytes=8*1024*1024;
 private readonly FenviTiaRegistryService _registry;private readonly DeviceJobServiceOptions _options;private readonly string _root,_file,_keyFile;
 /// <summary>
 /// The peek cache pairs the ledger's "ticks:length" signature with the earliest due time computed
 /// for it; both are guarded by _peekSync, and Write resets the signature to empty so the next peek
 /// recomputes.
 /// </summary>
 private readonly object _peekSync=new();private string _peekSignature="";private DateTime _nextDueUtc=DateTime.MaxValue;
 public DeviceJobService(FenviTiaRegistryService registry,DeviceJobServiceOptions options){_registry=registry??throw new ArgumentNullException(nameof(registry));_options=options??throw new ArgumentNullException(nameof(options));_root=ProjectAssetService.NormalizePath(options.StorageRoot??Path.Combine(registry.AppDataFolder,"device-jobs"));_file=Path.Combine(_root,"jobs.json");_keyFile=Path.Combine(_root,"integrity.key");}
 /// <summary>
 /// A project object whose folder is the storage root, so FenviTiaProjectWorkLock can serialize
 /// ledger access with the same mechanism it uses for projects.
 /// </summary>
 private FenviTiaProject StoreKey=>new(){ProjectFolder=_root};
 /// <summary>
 /// Accepts 1 to 128 letters, digits, dots, underscores, colons or hyphens, anchored with \A and \z
 /// so a trailing newline cannot slip through; null fails. "req-42" passes, "a b" fails.
 /// </summary>
 private static bool SafeId(string? value)=>value is not null && System.Text.RegularExpressions.Regex.IsMatch(value,@"\A[A-Za-z0-9._:-]{1,128}\z");
 /// <summary>
 /// SingleOrDefault throws if two registered items share the ID; a registered project that is not
 /// locally owned is refused instead of returned.
 /// </summary>
 private FenviTiaProject Resolve(string projectId){var item=_registry.ListProjects().SingleOrDefault(i=>i.ProjectId==projectId)??throw new DeviceJobException("project_unavailable","The project is not registered on this device.");var project=_registry.LoadProject(item.ProjectFilePath);if(!DeviceProjectOwnership.IsLocallyOwned(project))throw new DeviceJobException("owner_processing_required","This imported project must be processed on its owning device. Returning worker results is not supported yet.");return project;}
 /// <summary>
 /// An exception from the Authorize callback becomes a grant carrying only an explanatory Reason,
 /// so the catch handler and the monitor can evaluate permission without throwing.
 /// </summary>
 private DeviceJobAuthorization EvaluateAuthorization(string device,string project,DeviceJobKind kind){try{return _options.Authorize?.Invoke(device,project,kind)??new();}catch(Exception){return new(){Reason="Current device permission could not be verified. Restore the project or review device access."};}}
 /// <summary>
 /// Rejects a grant that is not allowed, has a blank epoch, or differs from an expected epoch; with
 /// expected null any non-blank epoch passes. The message separates an epoch change (grant allowed)
 /// from a denial (grant's own reason).
 /// </summary>
 private DeviceJobAuthorization Authorize(string device,string project,DeviceJobKind kind,string? expected=null){var grant=EvaluateAuthorization(device,project,kind);if(!grant.Allowed||string.IsNullOrWhiteSpace(grant.Epoch)||(expected is not null&&grant.Epoch!=expected))throw new DeviceJobException("processing_not_allowed",grant.Allowed?"The processing grant or ownership epoch changed.":grant.Reason);return grant;}
    /// <summary>
    /// A missing catalog yields an empty catalog; the size is checked before the whole file is read
    /// into memory.
    /// </summary>
    private static ProjectAssetCatalog ReadCatalog(FenviTiaProject project){var path=Path.Combine(project.ProjectFolder,".lorranor","assets","catalog.json");if(!File.Exists(path))return new();if(new FileInfo(path).Length>MaxStoreBytes)throw new DeviceJobException("inventory_too_large","Project inventory exceeds the job safety limit.");return JsonSerializer.Deserialize<ProjectAssetCatalog>(File.ReadAllText(path))??new();}
 /// <summary>
 /// Maps each non-removed asset ID to "currentRevisionId:contentHash". Single throws if the current
 /// revision is absent or duplicated, and ToDictionary throws on duplicate asset IDs. Example:
 /// asset "a1" at revision "r3" with hash "AB" gives "a1" -&gt; "r3:AB".
 /// </summary>
 private static Dictionary<string,string> Manifest(FenviTiaProject project)=>ReadCatalog(project).Assets.Where(asset=>!asset.IsRemoved).ToDictionary(asset=>asset.Id,asset=>asset.CurrentRevisionId+":"+asset.Revisions.Single(revision=>revision.Id==asset.CurrentRevisionId).ContentHash,StringComparer.Ordinal);
 /// <summary>
 /// Every non-portable project yields "local"; a portable one yields the digest of its owner public
 /// key, with a missing key hashed as the empty string.
 /// </summary>
 private static string OwnerKey(FenviTiaProject project){if(project.Portable?.Enabled!=true)return "local";return Digest(project.Portable.OwnerPublicKey??"");}
 /// <summary>
 /// Produces 64 uppercase hex characters of the SHA-256 of the UTF-8 text.
 /// </summary>
 private static string Digest(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
 /// <summary>
 /// Entries are sorted ordinally before joining, so dictionary order cannot change the result: {b:
 /// r2:H2, a: r1:H1} hashes "a:r1:H1\nb:r2:H2".
 /// </summary>
 private static string Fingerprint(Dictionary<string,string> manifest)=>Digest(string.Join("\n",manifest.OrderBy(item=>item.Key,StringComparer.Ordinal).Select(item=>item.Key+":"+item.Value)));
 /// <summary>
 /// Project resolution and authorization happen before the ledger lock. An Unspecified-kind
 /// deadline is rejected; an absent deadline becomes now plus 24 hours, and the result must fall
 /// after now and within seven days. The request fingerprint covers project, kind, expected epoch
 /// and the deadline as given ("default" when absent), so resubmitting the same requester and
 /// RequestId with identical fields returns the stored job, while differing fields conflict.
 /// Capacity is clamped to 1..500 jobs, and NotBeforeUtc = now makes the new job due at once.
 /// </summary>
 public async Task<DeviceJob> SubmitAsync(DeviceJobRequest request,string verifiedRequesterDeviceId,CancellationToken token=default){ArgumentNullException.ThrowIfNull(request);if(!SafeId(request.RequestId)||!SafeId(request.ProjectId)||!SafeId(verifiedRequesterDeviceId)||!Enum.IsDefined(request.Kind))throw new DeviceJobException("invalid_job_request","A valid request ID, project, requester, and supported job kind are required.");var project=Resolve(request.ProjectId);var grant=Authorize(verifiedRequesterDeviceId,request.ProjectId,request.Kind,request.ExpectedOwnerEpoch);if(request.DeadlineUtc is DateTime unspecified&&unspecified.Kind==DateTimeKind.Unspecified)throw new DeviceJobException("invalid_deadline","Explicit deadlines require a UTC offset.");var now=DateTime.UtcNow;var deadline=(request.DeadlineUtc ?? now.AddHours(24)).ToUniversalTime();if(deadline<=now||deadline>now.AddDays(7))throw new DeviceJobException("invalid_deadline","Job deadline must be within the next seven days.");var requestFingerprint=Digest(string.Join("\n",request.ProjectId,request.Kind,request.ExpectedOwnerEpoch,request.DeadlineUtc?.ToUniversalTime().ToString("O")??"default"));using var guard=await LockAsync(token).ConfigureAwait(false);var jobs=Read();var existing=jobs.SingleOrDefault(job=>job.RequesterDeviceId==verifiedRequesterDeviceId&&job.RequestId==request.RequestId);if(existing is not null){if(existing.RequestFingerprint!=requestFingerprint)throw new DeviceJobException("request_id_conflict","This request ID was already used for a different request.");return existing;}var manifest=Manifest(project);if(manifest.Count==0)throw new DeviceJobException("no_retained_assets","Add retained project assets before requesting processing. This job does not scan arbitrary source folders.");var mx=Math.Clamp(_options.MaxJobs,1,500);if(jobs.Count>=mx)throw new DeviceJobException("job_capacity_reached","The durable job ledger is full. Export or manage job history before accepting more work.");var job=new DeviceJob{JobId=Guid.NewGuid().ToString("N"),RequestId=request.RequestId,RequesterDeviceId=verifiedRequesterDeviceId,ProjectId=project.ProjectId,OwnerEpoch=grant.Epoch,OwnerKeyFingerprint=OwnerKey(project),ProjectRootFingerprint=Digest(ProjectAssetService.NormalizePath(project.ProjectFolder)),Kind=request.Kind,State=DeviceJobState.Queued,RevisionManifest=manifest,RevisionFingerprint=Fingerprint(manifest),RequestFingerprint=requestFingerprint,CreatedUtc=now,UpdatedUtc=now,DeadlineUtc=deadline,NotBeforeUtc=now};jobs.Add(job);Write(jobs);return job;}
 /// <summary>
 /// A null filter matches every job; results are newest first.
 /// </summary>
 public async Task<IReadOnlyList<DeviceJob>> ListAsync(string? requesterDeviceId=null,string? projectId=null,CancellationToken token=default){using var guard=await LockAsync(token).ConfigureAwait(false);return Read().Where(job=>requesterDeviceId is null||job.RequesterDeviceId==requesterDeviceId).Where(job=>projectId is null||job.ProjectId==projectId).OrderByDescending(job=>job.CreatedUtc).ToArray();}
 public async Task<DeviceJob?> GetAsync(string jobId,string? requesterDeviceId=null,CancellationToken token=default)=>(await ListAsync(requesterDeviceId,null,token).ConfigureAwait(false)).SingleOrDefault(job=>job.JobId==jobId);
 /// <summary>
 /// The file signature is compared before any ledger read, so an unchanged file only re-compares
 /// the cached due time with the clock. Running jobs count as due immediately; other live jobs are
 /// due at the earlier of NotBeforeUtc and DeadlineUtc, because an expired job must still be picked
 /// up to be marked Expired. With no live jobs, MaxValue makes the answer false.
 /// </summary>
 public async Task<bool> HasRunnableJobsAsync(CancellationToken token=default){token.ThrowIfCancellationRequested();var info=new FileInfo(_file);if(!info.Exists)return false;var signature=info.LastWriteTimeUtc.Ticks+":"+info.Length;lock(_peekSync)if(_peekSignature==signature)return _nextDueUtc<=DateTime.UtcNow;var due=(await ListAsync(token:token).ConfigureAwait(false)).Where(job=>!job.IsTerminal).Select(job=>job.State==DeviceJobState.Running?DateTime.MinValue:(job.NotBeforeUtc<job.DeadlineUtc?job.NotBeforeUtc:job.DeadlineUtc)).DefaultIfEmpty(DateTime.MaxValue).Min();lock(_peekSync){_peekSignature=signature;_nextDueUtc=due;}return due<=DateTime.UtcNow;}
 /// <summary>
 /// Only the requesting device's own job is found. A Queued job becomes Cancelled at once; a
 /// Running job keeps its state with CancellationRequested set, which the monitor and
 /// ThrowIfInvalid turn into a stop. Terminal jobs are returned without a write.
 /// </summary>
 public async Task<DeviceJob> CancelAsync(string jobId,string verifiedRequesterDeviceId,CancellationToken token=default){using var guard=await LockAsync(token).ConfigureAwait(false);var jobs=Read();var job=jobs.SingleOrDefault(item=>item.JobId==jobId&&item.RequesterDeviceId==verifiedRequesterDeviceId)??throw new DeviceJobException("job_unavailable","This job is unavailable to this requester.");if(!job.IsTerminal){job.CancellationRequested=true;if(job.State==DeviceJobState.Queued)job.State=DeviceJobState.Cancelled;job.Message=job.State==DeviceJobState.Running?"Cancellation requested":"Cancelled";job.UpdatedUtc=DateTime.UtcNow;Write(jobs);}return job;}
 /// <summary>
 /// Looks the job up across all requesters, uses Resolve to require that its project is still
 /// registered and locally owned, then cancels on behalf of the job's requester.
 /// </summary>
 public async Task<DeviceJob> CancelAsOwnerAsync(string jobId,CancellationToken token=default){var job=await GetAsync(jobId,null,token).ConfigureAwait(false)??throw new DeviceJobException("job_unavailable","This job is unavailable.");Resolve(job.ProjectId);return await CancelAsync(jobId,job.RequesterDeviceId,token).ConfigureAwait(false);}
 public Task<DeviceJob?> RunNextAsync(CancellationToken token=default)=>RunJobAsync(null,token);
 /// <summary>
 /// Returns null when background work is suspended, the device heavy-work lease is taken, or
 /// nothing is due. A Running job left behind is resumed first among due jobs by creation order.
 /// Cancelled or expired jobs are finalized without running. Attempts are clamped to 1..6 and
 /// counted before execution, so a crash mid-run still uses one: with MaxAttempts 3, a job already
 /// at 3 attempts becomes Failed.
 /// </summary>
 public async Task<DeviceJob?> RunJobAsync(string? jobId,CancellationToken token=default){if(BackgroundRuntimeState.Read().WorkSuspended)return null;using var heavy=await DeviceHeavyWorkLease.TryAcquireAsync(_registry,token).ConfigureAwait(false);if(heavy is null)return null;DeviceJob? job;using(await LockAsync(token).ConfigureAwait(false)){var jobs=Read();job=jobs.Where(item=>!item.IsTerminal&&(jobId is null||item.JobId==jobId)).Where(item=>item.State==DeviceJobState.Running||item.NotBeforeUtc<=DateTime.UtcNow||item.DeadlineUtc<=DateTime.UtcNow).OrderBy(item=>item.CreatedUtc).FirstOrDefault();if(job is null)return null;if(job.CancellationRequested||job.DeadlineUtc<=DateTime.UtcNow){job.State=job.CancellationRequested?DeviceJobState.Cancelled:DeviceJobState.Expired;job.Message=job.State.ToString();job.UpdatedUtc=DateTime.UtcNow;Write(jobs);return job;}if(job.Attempts>=Math.Clamp(_options.MaxAttempts,1,6)){job.State=DeviceJobState.Failed;job.Error="Interrupted work exceeded the retry limit.";job.Message="Failed";Write(jobs);return job;}job.State=DeviceJobState.Running;job.Attempts++;job.Message="Starting";job.Error="";job.UpdatedUtc=DateTime.UtcNow;Write(jobs);}
   // stopping follows the caller's token and is cancelled by the monitor; the monitor's own token
   // lets the finally block stop it without cancelling the job. CompareExchange keeps only the
   // first DeviceJobException the monitor reports, so the failure is classified by that cause
   // rather than the resulting OperationCanceledException.
   using var stopping=CancellationTokenSource.CreateLinkedTokenSource(token);using var monitorStopping=new CancellationTokenSource();DeviceJobException? interruption=null;var monitor=MonitorAsync(job!,stopping,fault=>Interlocked.CompareExchange(ref interruption,fault,null),monitorStopping.Token);
   // The project is resolved again after the project lock is acquired, since it may have changed
   // while waiting, and snapshot hashes are checked before work starts. Progress writes are
   // throttled to one per second and run synchronously through UpdateAsync; a cancelled token
   // throws from inside the report. A configured Execute delegate replaces ExecuteAsync. Revisions
   // are re-checked after execution, and completion sets ProgressCurrent to ProgressTotal.
   try{ThrowIfInvalid(job!);var project=Resolve(job!.ProjectId);using var projectGuard=await FenviTiaProjectWorkLock.AcquireAsync(project,stopping.Token).ConfigureAwait(false);project=Resolve(job.ProjectId);if(OwnerKey(project)!=job.OwnerKeyFingerprint||Fingerprint(Manifest(project))!=job.RevisionFingerprint)throw new DeviceJobException("stale_revision","Project assets changed after this job was requested. Submit a new request.");VerifySnapshots(project,job);ThrowIfInvalid(job);DateTime lastProgress=DateTime.MinValue;var progress=new DirectProgress(value=>{stopping.Token.ThrowIfCancellationRequested();if(DateTime.UtcNow-lastProgress<TimeSpan.FromSeconds(1))return;lastProgress=DateTime.UtcNow;UpdateAsync(job.JobId,current=>{current.ProgressCurrent=Math.Max(0,value.Current);current.ProgressTotal=Math.Max(0,value.Total);current.Message=Bound(value.Message,256);},CancellationToken.None).GetAwaiter().GetResult();});if(_options.Execute is not null)await _options.Execute(project,job,progress,stopping.Token).ConfigureAwait(false);else await ExecuteAsync(project,job,progress,stopping.Token).ConfigureAwait(false);ThrowIfInvalid(job);if(OwnerKey(project)!=job.OwnerKeyFingerprint||Fingerprint(Manifest(project))!=job.RevisionFingerprint)throw new DeviceJobException("stale_revision","Project revision changed during processing.");await UpdateAsync(job.JobId,current=>{current.State=DeviceJobState.Completed;current.Message="Completed";current.Error="";current.ProgressCurrent=current.ProgressTotal;},CancellationToken.None).ConfigureAwait(false);}
   catch(Exception ex){var failure=interruption??ex;await UpdateAsync(job!.JobId,current=>{var code=failure is DeviceJobException j?j.ErrorCode:"processing_failed";var authorization=EvaluateAuthorization(current.RequesterDeviceId,current.ProjectId,current.Kind);if(current.CancellationRequested)current.State=DeviceJobState.Cancelled;else if(code=="processing_not_allowed"||!authorization.Allowed||authorization.Epoch!=current.OwnerEpoch)current.State=DeviceJobState.PermissionRevoked;else if(code=="stale_revision"||code=="snapshot_changed")current.State=DeviceJobState.Stale;else if(DateTime.UtcNow>=current.DeadlineUtc)current.State=DeviceJobState.Expired;else if(ex is OperationCanceledException and not null&&(token.IsCancellationRequested||BackgroundRuntimeState.Read().WorkSuspended)){current.State=DeviceJobState.Queued;current.Attempts=Math.Max(0,current.Attempts-1);}else if(current.Attempts<Math.Clamp(_options.MaxAttempts,1,6)&&(ex is System.IO.IOException or HttpRequestException or TimeoutException)){current.State=DeviceJobState.Queued;current.NotBeforeUtc=DateTime.UtcNow.AddSeconds(30*current.Attempts);}else current.State=DeviceJobState.Failed;current.Error=Bound(failure.Message,1024);current.Message=current.State.ToString();},CancellationToken.None).ConfigureAwait(false);}
   finally{monitorStopping.Cancel();try{await monitor.ConfigureAwait(false);}catch(OperationCanceledException){}}
   // Returns the ledger copy. On failure, the handler above picks a state in this order: requested
   // cancellation, revoked permission or changed epoch, stale revisions or snapshots, passed
   // deadline, caller cancellation or suspension (requeued with the attempt refunded), then IO,
   // HTTP or timeout errors under the attempt limit (requeued after 30 seconds times attempts, so
   // attempt 2 waits 60 seconds), otherwise Failed.
   return await GetAsync(job!.JobId,token:CancellationToken.None).ConfigureAwait(false);
 }
 /// <summary>
 /// Only catalog assets still listed in the job's manifest are processed. BeforeIndexCommit repeats
 /// the cancellation, permission and revision checks just before results are promoted. A count
 /// mismatch or any file not "Processed" raises IOException, which the failure handler may retry.
 /// IndexProject jobs additionally re-embed those sources using the project's stored secrets.
 /// </summary>
 private async Task ExecuteAsync(FenviTiaProject project,DeviceJob job,IProgress<FileToolsProgress> progress,CancellationToken token){var catalog=ReadCatalog(project);var sources=catalog.Assets.Where(asset=>!asset.IsRemoved&&job.RevisionManifest.ContainsKey(asset.Id)).Select(asset=>asset.SourcePath).ToArray();var workflow=new FenviTiaWorkflowService(_registry){BeforeIndexCommit=()=>{token.ThrowIfCancellationRequested();ThrowIfInvalid(job);if(OwnerKey(project)!=job.OwnerKeyFingerprint||Fingerprint(Manifest(project))!=job.RevisionFingerprint)throw new DeviceJobException("stale_revision","Project assets changed before result promotion.");}};var prepared=await workflow.PrepareSpecificFilesAsync(project,sources,progress,token,copyReportsToDesktop:false,retainedSnapshotsOnly:true).ConfigureAwait(false);token.ThrowIfCancellationRequested();ThrowIfInvalid(job);if(prepared.Files.Count!=sources.Length||prepared.Files.Any(file=>file.Status!="Processed"))throw new IOException("One or more retained assets could not be prepared.");if(job.Kind==DeviceJobKind.IndexProject){var secrets=new ProjectSecretsStore().LoadSecrets(project);await workflow.ReEmbedDocumentsAsync(project,secrets,sources,progress,token).ConfigureAwait(false);}}
 /// <summary>
 /// Compares the stored epoch, project-folder digest, owner key and manifest fingerprint with
 /// current values, then reads the ledger: a job that is gone or marked for cancellation raises
 /// OperationCanceledException, as does suspended background work.
 /// </summary>
 private void ThrowIfInvalid(DeviceJob job){Authorize(job.RequesterDeviceId,job.ProjectId,job.Kind,job.OwnerEpoch);var project=Resolve(job.ProjectId);if(Digest(ProjectAssetService.NormalizePath(project.ProjectFolder))!=job.ProjectRootFingerprint||OwnerKey(project)!=job.OwnerKeyFingerprint||Fingerprint(Manifest(project))!=job.RevisionFingerprint)throw new DeviceJobException("stale_revision","Project ownership, location, or retained assets changed after the job was requested.");var current=GetAsync(job.JobId,token:CancellationToken.None).GetAwaiter().GetResult();if(current is null||current.CancellationRequested)throw new OperationCanceledException("Job cancellation was requested.");if(DateTime.UtcNow>=job.DeadlineUtc)throw new DeviceJobException("job_expired","The processing deadline has expired.");if(BackgroundRuntimeState.Read().WorkSuspended)throw new OperationCanceledException("Background work is paused or the app was quit.");}
 /// <summary>
 /// Polls once per second. A missing job or a cancellation request cancels stopping; a
 /// DeviceJobException is reported first and then cancels; any other exception cancels without a
 /// reported cause. It returns quietly when its own token is cancelled.
 /// </summary>
 private async Task MonitorAsync(DeviceJob job,CancellationTokenSource stopping,Action<DeviceJobException> interrupted,CancellationToken token){using var timer=new PeriodicTimer(TimeSpan.FromSeconds(1));while(await timer.WaitForNextTickAsync(token).ConfigureAwait(false))try{ThrowIfInvalid(job);var current=await GetAsync(job.JobId,token:token).ConfigureAwait(false);if(current?.CancellationRequested!=false){stopping.Cancel();return;}}catch(OperationCanceledException) when(token.IsCancellationRequested){return;}catch(DeviceJobException ex){interrupted(ex);stopping.Cancel();return;}catch{stopping.Cancel();return;}}
 /// <summary>
 /// Recomputes the SHA-256 of each retained snapshot file and compares it case-insensitively with
 /// the recorded revision hash; a missing file fails the same way.
 /// </summary>
 private static void VerifySnapshots(FenviTiaProject project,DeviceJob job){var assets=new ProjectAssetService(project.ProjectFolder);foreach(var asset in ReadCatalog(project).Assets.Where(asset=>!asset.IsRemoved&&job.RevisionManifest.ContainsKey(asset.Id))){var revision=asset.Revisions.Single(item=>item.Id==asset.CurrentRevisionId);var path=assets.GetContentPath(asset,revision);if(!File.Exists(path)||!string.Equals(HashUtils.ComputeFileSha256(path),revision.ContentHash,StringComparison.OrdinalIgnoreCase))throw new DeviceJobException("snapshot_changed","A retained snapshot is unavailable or changed. Review the project before retrying.");}}
 /// <summary>
 /// Single throws if the job has been removed. Clearing the manifest of a job that has reached a
 /// terminal state keeps only live jobs carrying asset lists.
 /// </summary>
 private async Task UpdateAsync(string jobId,Action<DeviceJob> update,CancellationToken token){using var guard=await LockAsync(token).ConfigureAwait(false);var jobs=Read();var job=jobs.Single(item=>item.JobId==jobId);update(job);job.UpdatedUtc=DateTime.UtcNow;if(job.IsTerminal)job.RevisionManifest.Clear();Write(jobs);}
    /// <summary>
    /// Links are rejected both before and after the directory is created; on non-Windows systems
    /// the directory is requested with owner-only read, write and execute.
    /// </summary>
    private async Task<IDisposable> LockAsync(CancellationToken token){RejectLinks(_root);if(!OperatingSystem.IsWindows())Directory.CreateDirectory(_root,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);else Directory.CreateDirectory(_root);RejectLinks(_root);return await FenviTiaProjectWorkLock.AcquireAsync(StoreKey,token).ConfigureAwait(false);}
 /// <summary>
 /// Only the write path passes create = true, so a ledger read with no key fails as an integrity
 /// error. CreateNew makes a concurrent creation fail instead of overwriting a key, and the length
 /// is checked both on disk and after reading.
 /// </summary>
 private byte[] Key(bool create){RejectLinks(_keyFile);if(!File.Exists(_keyFile)){if(!create)throw new DeviceJobException("job_store_integrity","The private job ledger key is missing.");using var output=new FileStream(_keyFile,new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.None,UnixCreateMode=OperatingSystem.IsWindows()?null:UnixFileMode.UserRead|UnixFileMode.UserWrite});output.Write(RandomNumberGenerator.GetBytes(32));output.Flush(true);}if(new FileInfo(_keyFile).Length!=32)throw new DeviceJobException("job_store_integrity","The private job ledger key is invalid.");var bytes=File.ReadAllBytes(_keyFile);if(bytes.Length!=32)throw new DeviceJobException("job_store_integrity","The private job ledger key is invalid.");return bytes;}
 /// <summary>
 /// The MAC is checked with a constant-time comparison before the payload is parsed into jobs.
 /// Structural limits follow: at most 500 jobs, unique N-format GUID job IDs, valid IDs and enums,
 /// at most 20,000 manifest entries and 0..100 attempts. JSON, hex-format and data errors become
 /// job_store_integrity; other exceptions such as IO errors propagate unchanged.
 /// </summary>
 private List<DeviceJob> Read(){RejectLinks(_file);if(!File.Exists(_file))return new();if(new FileInfo(_file).Length>MaxStoreBytes)throw new DeviceJobException("job_store_too_large","The job ledger exceeds its size limit.");try{var envelope=JsonSerializer.Deserialize<Envelope>(File.ReadAllText(_file),Json)??throw new InvalidDataException();var expected=Convert.FromHexString(envelope.Mac);var actual=HMACSHA256.HashData(Key(false),Encoding.UTF8.GetBytes(envelope.Payload));if(!CryptographicOperations.FixedTimeEquals(expected,actual))throw new InvalidDataException();var jobs=JsonSerializer.Deserialize<List<DeviceJob>>(envelope.Payload,Json)??throw new InvalidDataException();if(jobs.Count>500||jobs.Select(job=>job.JobId).Distinct().Count()!=jobs.Count||jobs.Any(job=>!Guid.TryParseExact(job.JobId,"N",out _)||!SafeId(job.RequestId)||!SafeId(job.ProjectId)||!SafeId(job.RequesterDeviceId)||!Enum.IsDefined(job.Kind)||!Enum.IsDefined(job.State)||job.RevisionManifest.Count>20000||job.Attempts<0||job.Attempts>100))throw new InvalidDataException();return jobs;}catch(Exception ex)when(ex is JsonException or FormatException or InvalidDataException){throw new DeviceJobException("job_store_integrity","The private job ledger is damaged or was modified. Processing is stopped.");}}
 /// <summary>
 /// Invalidates the peek cache, strips manifests from terminal jobs, and enforces the size limit on
 /// the whole envelope. The data goes to a uniquely named temp file that replaces the ledger via
 /// File.Move with overwrite; the finally block deletes the temp file if the move did not happen.
 /// </summary>
 private void Write(List<DeviceJob> jobs){lock(_peekSync)_peekSignature="";foreach(var job in jobs.Where(job=>job.IsTerminal))job.RevisionManifest.Clear();var payload=JsonSerializer.Serialize(jobs,Json);var envelope=JsonSerializer.Serialize(new Envelope{Payload=payload,Mac=Convert.ToHexString(HMACSHA256.HashData(Key(true),Encoding.UTF8.GetBytes(payload)))},Json);if(Encoding.UTF8.GetByteCount(envelope)>MaxStoreBytes)throw new DeviceJobException("job_capacity_reached","The durable job ledger is full.");var temp=_file+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var output=new FileStream(temp,new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.None,UnixCreateMode=OperatingSystem.IsWindows()?null:UnixFileMode.UserRead|UnixFileMode.UserWrite})){JsonSerializer.Serialize(output,new Envelope{Payload=payload,Mac=Convert.ToHexString(HMACSHA256.HashData(Key(false),Encoding.UTF8.GetBytes(payload)))},Json);output.Flush(true);}File.Move(temp,_file,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// Calls the callback on the reporting thread, unlike Progress&lt;T&gt;, which posts to a captured
 /// context; this lets cancellation thrown in the callback reach the reporting code.
 /// </summary>
 private sealed class DirectProgress(Action<FileToolsProgress> report):IProgress<FileToolsProgress>{public void Report(FileToolsProgress value)=>report(value);}
 /// <summary>
 /// Treats null as empty and keeps at most max characters: a 300-character message with max 256
 /// keeps its first 256.
 /// </summary>
 private static string Bound(string? value,int max)=>(value??"")[..Math.Min((value??"").Length,max)];
 /// <summary>
 /// Walks from the normalized path up through every ancestor to the root, checking both file and
 /// directory link targets, so a link anywhere in the chain fails.
 /// </summary>
 private static void RejectLinks(string path){for(var current=ProjectAssetService.NormalizePath(path);current is not null;current=Path.GetDirectoryName(current))if(new FileInfo(current).LinkTarget is not null||new DirectoryInfo(current).LinkTarget is not null)throw new DeviceJobException("unsafe_job_storage","Job storage cannot contain symbolic links.");}
}
