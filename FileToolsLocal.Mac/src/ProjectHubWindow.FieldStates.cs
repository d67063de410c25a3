using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

/// <summary>Reads and writes the KEY=value text used by the environment and secret boxes.</summary>
internal static class EnvironmentTextParser
{
    /// <summary>
    /// Blank lines, # comments, lines without '=' and keys whose value is empty are skipped, so the
    /// blank template lines save nothing. A repeated key keeps the later value.
    /// </summary>
    public static Dictionary<string, string> ParseKeyValueLines(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in (text ?? "").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                continue;
            var separator = line.IndexOf('=');
            if (separator <= 0)
                continue;
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key.Length > 0 && value.Length > 0)
                values[key] = value;
        }
        return values;
    }

    public static string ToKeyValueText(IReadOnlyDictionary<string, string>? values)
        => values == null ? "" : string.Join(Environment.NewLine, values.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => pair.Key + "=" + pair.Value));
}

// The notes and enabled states of the project settings fields, redrawn as their choices change.
public sealed partial class ProjectHubWindow
{
    private void UpdateMcpStatus(FenviTiaProject project)
    {
        UpdateMcpButtonStates(project);
        var mcp = project.Mcp;
        if (mcp.LastDeployedUtc is not { } deployed)
        {
            _mcpStatusText.Text = "MCP has not been deployed for this project yet.";
            return;
        }
        var text = new StringBuilder("MCP server " + mcp.ServerName + " deployed " + FormatLocalTime(deployed) + ".");
        if (!string.IsNullOrWhiteSpace(mcp.LastConfigPath))
            text.Append(" Config: " + mcp.LastConfigPath + (File.Exists(mcp.LastConfigPath) ? "" : " (missing; use Connect To AI again)"));
        if (!string.IsNullOrWhiteSpace(mcp.LastConfigBackupFolder))
            text.Append(" Backups: " + mcp.LastConfigBackupFolder);
        _mcpStatusText.Text = text.ToString();
    }

    /// <summary>The cron box is used only by the Custom schedule; the note says when runs happen.</summary>
    private void UpdateScheduleNote()
    {
        var mode = _scheduleMode.SelectedItem as string ?? "Manual";
        _cronText.IsEnabled = mode == "Custom";
        _scheduleNote.Text = mode switch
        {
            "Hourly" => "Runs every hour while Central Brain is open or running in the background.",
            "Daily" => "Runs once a day while Central Brain is open or running in the background.",
            "Weekly" => "Runs once a week while Central Brain is open or running in the background.",
            "Custom" => "Runs on the five-field cron schedule (minute hour day month weekday), for example 0 8 * * * for 08:00 daily.",
            _ => "Runs only when you press Run."
        };
    }

    /// <summary>Each target's fields are editable only while that target is ticked.</summary>
    private void UpdatePublishFieldStates()
    {
        _localVectorFolderText.IsEnabled = _targetLocal.IsChecked == true;
        var pinecone = _targetPinecone.IsChecked == true;
        _pineconeHostText.IsEnabled = _pineconeNamespaceText.IsEnabled = _pineconeApiKeyText.IsEnabled = pinecone;
        var postgres = _targetPgVector.IsChecked == true || _targetPgJsonb.IsChecked == true;
        _postgresSchemaText.IsEnabled = postgres;
        _postgresVectorTableText.IsEnabled = _targetPgVector.IsChecked == true;
        _postgresJsonbTableText.IsEnabled = _targetPgJsonb.IsChecked == true;
        var redis = _targetRedis.IsChecked == true;
        var rest = (_redisModeCombo.SelectedItem as string ?? "Upstash REST") == "Upstash REST";
        _redisModeCombo.IsEnabled = _redisPrefixText.IsEnabled = redis;
        _redisConnectionText.IsEnabled = redis && !rest;
        _redisRestUrlText.IsEnabled = _redisRestTokenText.IsEnabled = redis && rest;
    }

    /// <summary>
    /// The advanced panel follows its toggle. Tenant applies to Microsoft providers and the site
    /// fields to SharePoint only.
    /// </summary>
    private void UpdateConnectorFieldStates()
    {
        var provider = _connectorProviderCombo.SelectedItem as string ?? "OneDrive";
        var microsoft = provider is "OneDrive" or "SharePoint";
        _connectorAdvancedPanel.IsVisible = _connectorAdvancedToggle.IsChecked == true;
        _connectorTenantText.IsEnabled = microsoft;
        _connectorSiteHostText.IsEnabled = _connectorSitePathText.IsEnabled = _connectorSiteIdText.IsEnabled = provider == "SharePoint";
        _connectorDriveIdText.IsEnabled = microsoft;
    }

    /// <summary>Only the Custom provider takes a service address.</summary>
    private void UpdateEmbeddingProviderUi()
    {
        var custom = (_embeddingProviderCombo.SelectedItem as string) == "Custom";
        _embeddingUrlText.IsEnabled = custom;
        if (!custom)
            _embeddingUrlText.PlaceholderText = (_embeddingProviderCombo.SelectedItem as string) == "LorraNor Cloud"
                ? "Uses the LorraNor Cloud service"
                : "Not needed: embeddings are made on this computer";
        else
            _embeddingUrlText.PlaceholderText = "https://your-embedding-service";
    }

    private static string BuildOcrRuntimeStatusText()
    {
        if (OcrService.GetRuntimeInfo().IsAvailable)
            return "OCR runtime: available. Scanned PDFs and photos can be read when OCR is on.";
        return IsLocalPreDeployRun()
            ? "OCR runtime: not packaged in this development run; packaged builds include it."
            : "OCR runtime: missing. Scanned PDFs and photos cannot be read until the packaged OCR runtime is available.";
    }

    /// <summary>True when the app runs from a build output folder (bin) rather than an installed package.</summary>
    private static bool IsLocalPreDeployRun()
    {
        var separator = Path.DirectorySeparatorChar;
        return AppRuntimePaths.BaseDirectory.Contains(separator + "bin" + separator, StringComparison.OrdinalIgnoreCase);
    }
}
