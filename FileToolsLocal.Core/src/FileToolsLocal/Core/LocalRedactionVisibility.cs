/*
 * Reads a project's configuration and stored redaction policy from the project folder, and uses
 * them to decide what outside callers may see: whether a path is visible, plain text redacted, and
 * JSON or metadata redacted. Each public entry point re-reads the project through ReadProject, so
 * every call reflects the files on disk at that moment. Under protection, metadata leaves,
 * including JSON embedded inside strings, are joined into one text with a boundary marker,
 * redacted in a single call, then split and written back by position. When reading fails,
 * IsProtected answers true and IsVisible answers false.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FileToolsLocal.Core;

/// <summary>Enforces the convenient-access boundary for clients and automation.</summary>
public static class LocalRedactionVisibility
{
  /// <summary>Parses JSON with ISO date strings kept as text, so they are redacted and written back as they came.</summary>
  private static readonly JsonSerializerSettings DateTextSettings = new() { DateParseHandling = DateParseHandling.None };

  /// <summary>
  /// With no project.json, a bare project rooted at root is returned, unless a policy file exists,
  /// which is an error. When the stored policy is enabled, the configuration must also enable
  /// redaction and produce the stored fingerprint, or reading throws so callers cannot act on
  /// changed settings.
  /// </summary>
  public static FenviTiaProject ReadProject(string root)
  {
    // Sizes are checked through FileInfo.Length before reading: 4 MiB for project.json and 1 MiB
    // for the policy.
    const int materialMetadataLimit = 4 * 1024 * 1024;
    const int policyMetadataLimit = 1024 * 1024;
    var configPath = Path.Combine(root, FenviTiaDefaults.ProjectFolderName, "project.json");
    if (!File.Exists(configPath))
    {
      if (File.Exists(Path.Combine(root, FenviTiaDefaults.ProjectFolderName, "redaction-policy.json")))
        throw new InvalidDataException("Protected project configuration is unavailable. Open the project in Central Brain before sharing it.");
      return new FenviTiaProject { ProjectFolder = root };
    }
    if (new FileInfo(configPath).Length > materialMetadataLimit) throw new InvalidDataException("Project configuration exceeds its size limit.");
    var project = JsonConvert.DeserializeObject<FenviTiaProject>(File.ReadAllText(configPath))
      ?? throw new InvalidDataException("Project configuration is unavailable.");
    project.ProjectFolder = root;
    var policyPath = Path.Combine(root, FenviTiaDefaults.ProjectFolderName, "redaction-policy.json");
    if (File.Exists(policyPath))
    {
      if (new FileInfo(policyPath).Length > policyMetadataLimit) throw new InvalidDataException("Protected project policy exceeds its safety limit.");
      var stored = JObject.Parse(File.ReadAllText(policyPath));
      // The stored flag must be a JSON boolean; a missing value or the string "true" makes the
      // policy unreadable instead of defaulting.
      if (stored["Enabled"] is not JValue { Type: JTokenType.Boolean }) throw new InvalidDataException("Protected project policy is unavailable.");
      if ((bool)stored["Enabled"]!
        && (project.Redaction?.Enabled != true || (string?)stored["PolicyFingerprint"] != LocalRedactionProtection.PolicyFingerprint(project)))
        throw new InvalidDataException("The protection setting changed. Open the project in Central Brain before sharing it.");
    }
    project.ProjectFolder = root;
    return project;
  }

  /// <summary>
  /// The fingerprint comes from a fresh read, so this throws whenever ReadProject throws.
  /// </summary>
  public static string PolicyVersion(string root) => LocalRedactionProtection.PolicyFingerprint(ReadProject(root));

  /// <summary>Protects material preparation from settings changing during model work.</summary>
  public static void RequireUnchangedPolicy(string root, string version)
  {
    // Callers capture PolicyVersion before long work and pass it back afterward; any difference,
    // compared ordinally, stops the work.
    if (!string.Equals(PolicyVersion(root), version, StringComparison.Ordinal))
      throw new InvalidOperationException("Sensitive-information protection needs to finish processing this asset before it can be used.");
  }

  public static bool IsProtected(string root)
  {
    // Any read failure counts as protected, so callers redact when the configuration cannot be
    // read.
    try { return ReadProject(root).Redaction?.Enabled ?? false; }
    catch { return true; }
  }

  public static bool IsVisible(string root, string path)
  {
    try
    {
      var project = ReadProject(root);
      if (project.Redaction?.Enabled != true) return true;
      // A result of "..", a "../" prefix or a fully qualified path, such as one on another drive,
      // lies outside root and is hidden; any segment matching the project folder name, ignoring
      // case, is hidden as well.
      var rel = Path.GetRelativePath(root, path).Replace('\\', '/');
      if (rel == ".." || rel.StartsWith("../", StringComparison.Ordinal) || Path.IsPathFullyQualified(rel)) return false;
      if (rel.Split('/').Any(p => p.Equals(FenviTiaDefaults.ProjectFolderName, StringComparison.OrdinalIgnoreCase))) return false;
      // Directories inside root stay visible; files show only when the protection layer reports
      // them as current output.
      if (Directory.Exists(path)) return true;
      return File.Exists(path) && LocalRedactionProtection.IsCurrentOutput(project, path);
    }
    catch { return false; }
  }

  public static void RequireCurrentIndex(string root)
  {
    var project = ReadProject(root);
    if (project.Redaction?.Enabled ?? false) LocalRedactionProtection.RequireCurrentIndex(project);
  }

  public static string SanitizeText(string root, string value)
  {
    var project = ReadProject(root);
    // ReadProject runs first, so a broken configuration still throws even for empty text.
    if (project.Redaction?.Enabled != true || string.IsNullOrEmpty(value)) return value;
    return new LocalRedactionEngine().RedactAsync(value, project.Redaction, new HashSet<string>(StringComparer.Ordinal), LocalRedactionReviewEvidence.GetProtectedTerms(project))
      .GetAwaiter().GetResult().Text;
  }

  /// <summary>Handles successful JSON bodies and error envelopes embedded as text (including JSON string values).</summary>
  public static string SanitizeResponseText(string root, string value)
  {
    // Text that does not parse as JSON is redacted as plain text; parsed JSON comes back
    // unindented, so input formatting is not kept.
    if (!IsProtected(root) || string.IsNullOrWhiteSpace(value)) return value;
    JToken stored;
    try { stored = JsonConvert.DeserializeObject<JToken>(value, DateTextSettings)!; }
    catch (JsonException) { return SanitizeText(root, value); }
    return SanitizeMetadata(root, stored).ToString(Formatting.None);
  }

  public static T SanitizeMetadata<T>(string root, T value)
  {
    var project = ReadProject(root);
    if (project.Redaction?.Enabled != true) return value;
    var tree = JToken.FromObject(value!)!;
    var trees = new List<JToken> { tree };
    var embedded = new List<(JValue Leaf, JToken Tree)>();
    // Expand parses string leaves that start with "[" or "{", adds each parsed tree to trees and
    // recurses up to depth 8. Pairs are recorded after recursion, so inner pairs precede their
    // hosts.
    void Expand(JToken tree, int depth)
    {
      if (depth > 8) throw new InvalidDataException("Protected metadata nesting exceeds its safety limit.");
      foreach (var leaf in (tree is JContainer container ? container.Descendants().OfType<JValue>() : new[] { tree as JValue }).OfType<JValue>().ToArray())
      {
        if (leaf.Type != JTokenType.String) continue;
        var text = (string?)leaf.Value;
        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith("[", StringComparison.Ordinal) && !text.StartsWith("{", StringComparison.Ordinal)) continue;
        JToken nested;
        try { nested = JsonConvert.DeserializeObject<JToken>(text, DateTextSettings)!; }
        catch (JsonException) { continue; }
        trees.Add(nested);
        Expand(nested, depth + 1);
        embedded.Add((leaf, nested));
      }
    }
    Expand(tree, 0);
    var texts = new List<(JValue Leaf, JProperty? Property, string Name, string Text)>();
    foreach (var metadataTree in trees)
    {
      foreach (var leaf in (metadataTree is JContainer container ? container.Descendants().OfType<JValue>() : new[] { metadataTree as JValue }).OfType<JValue>())
      {
        // Leaves hosting embedded JSON are skipped; their content is redacted through the nested
        // tree instead.
        if (embedded.Any(item => ReferenceEquals(item.Leaf, leaf))) continue;
        if (leaf.Type is not (JTokenType.String or JTokenType.Integer or JTokenType.Float)) continue;
        var property = leaf.Parent as JProperty;
        // Array elements take the name of the enclosing property; a bare root value is labelled
        // "value".
        var name = property?.Name ?? leaf.Ancestors().OfType<JProperty>().FirstOrDefault()?.Name ?? "value";
        // Protected outward identifiers stay exact across project/device/share metadata,
        // including the field's human name.
        if (StructuralMetadataKey(new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray()))) continue;
        var raw = Convert.ToString(leaf.Value, CultureInfo.InvariantCulture) ?? "";
        // A marker anywhere, or " = " in a name, would shift the split below or the first " = "
        // found per row, so such input throws. A value may contain " = " because IndexOf stops at
        // the separator after the name.
        if (raw.Contains("\n\nCBPROTECTEDOUTWARDMETADATABOUNDARY\n\n", StringComparison.Ordinal)
          || name.Contains("\n\nCBPROTECTEDOUTWARDMETADATABOUNDARY\n\n", StringComparison.Ordinal)
          || name.Contains(" = ", StringComparison.Ordinal))
          throw new InvalidDataException("Protected metadata could not be prepared safely.");
        texts.Add((leaf, property, name, raw));
      }
    }
    if (texts.Count > 0)
    {
      // Rows look like "title = draft notes" joined by the marker, so field names give the engine
      // context and names and values are redacted together.
      var sanitized = new LocalRedactionEngine().RedactAsync(
        string.Join("\n\nCBPROTECTEDOUTWARDMETADATABOUNDARY\n\n", texts.Select(row => row.Name + " = " + row.Text)),
        project.Redaction, new HashSet<string>(StringComparer.Ordinal), LocalRedactionReviewEvidence.GetProtectedTerms(project)).GetAwaiter().GetResult().Text.Split(
        "\n\nCBPROTECTEDOUTWARDMETADATABOUNDARY\n\n");
      // If redaction altered a marker, the piece count no longer matches the rows; throwing avoids
      // pairing values with the wrong leaves.
      if (sanitized.Length != texts.Count) throw new InvalidDataException("Protected metadata could not be prepared safely.");
      for (var i = 0; i < texts.Count; i++)
      {
        var (leaf, property, _, _) = texts[i];
        var separator = sanitized[i].IndexOf(" = ", StringComparison.Ordinal); if (separator < 0) throw new InvalidDataException("Protected metadata could not be prepared safely.");
        var label = sanitized[i][..separator]; var restored = sanitized[i][(separator + 3)..];
        // Changed values become string leaves, so a redacted number turns into a string. A root
        // that is itself a value has no parent to replace it in, so tree is reassigned.
        if (restored != texts[i].Text) { if (ReferenceEquals(leaf, tree)) tree = new JValue(restored); else leaf.Replace(new JValue(restored)); }
        // A redacted label renames the property and keeps its value, already replaced above. A
        // clash with an existing sibling name throws.
        if (property is not null && label != texts[i].Name)
        {
          if (property.Parent is not JObject obj || obj.Property(label) is not null) throw new InvalidDataException("Protected metadata contains conflicting protected labels.");
          property.Replace(new JProperty(label, property.Value));
        }
      }
    }
    // Inner pairs come first, so the deepest embedded JSON is serialized before the strings that
    // host it.
    foreach (var (leaf, nested) in embedded) leaf.Value = nested.ToString(Formatting.None);
    // Conversion back to T can fail when a redacted number became a string; that surfaces as
    // InvalidDataException.
    try { return tree.ToObject<T>() ?? throw new InvalidDataException("Protected metadata could not be prepared."); }
    catch (JsonException) { throw new InvalidDataException("Protected metadata could not be represented safely."); }
  }

  /// <summary>
  /// Keys arrive lowercased with only letters and digits, so "Project_Id" matches "projectid";
  /// matching fields pass through unredacted.
  /// </summary>
  private static bool StructuralMetadataKey(string key) => key is
    "id" or "projectid" or "requestid" or "sizebytes" or "assetid" or "ownerid" or "created" or "jobid" or "bytes" or "score" or "deviceid" or "addedutc" or "modified"
    or "requesterdeviceid" or "currentrevisionid" or "documentversionid" or "policyfingerprint" or "sourcemodifiedutc" or "fileid" or "sha256" or "length"
    or "revisionid" or "snapshotid" or "hashsha256" or "chunkindex" or "chunkcount" or "dimensions" or "createdutc" or "updatedutc" or "activerevisionid"
    or "lastprocessedutc" or "contentsha256" or "progresstotal" or "sourcesha256" or "ocrpagecount" or "notbeforeutc" or "contenthash" or "sourcebytes"
    or "capturedutc" or "modifiedutc" or "deadlineutc" or "requestfingerprint" or "revisioncreatedutc" or "revisionfingerprint" or "ownerkeyfingerprint"
    or "embeddingdimensions" or "projectrootfingerprint" or "size" or "rank" or "page" or "progresscurrent" or "lastindexedutc";

}
