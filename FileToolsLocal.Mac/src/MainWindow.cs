/*
 * Builds a desktop window that lets a user pick documents, folders and table files, hand them to
 * FileToolsLocalService for conversion, chunking, embedding, publishing or collection search, and
 * write MCP config snippets to the desktop. The constructor creates every input control first,
 * then BuildLayout places them in a header, a scrolling control panel, a log pane and a status
 * footer. Each long-running action reads its inputs on the UI thread and passes a lambda to
 * RunServiceAsync. RunServiceAsync builds a fresh service from the embedding fields, runs one
 * operation at a time, and reports progress, errors and cancellation. Results are appended to the
 * read-only log, and _lastOutputPath records where the Open Output button should go next.
 */
using FileToolsLocal.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Runtime.InteropServices;
using System.Text;

namespace FileToolsLocal.Mac;

public sealed class MainWindow : Window
{
    /// <summary>
    /// The selected provider string is passed to the service unchanged, so the items here must be
    /// names the service recognises.
    /// </summary>
    private readonly ComboBox _embeddingProviderCombo;
    private readonly TextBox _embeddingUrlText;
    /// <summary>
    /// Masked with '*' on screen only; RunServiceAsync still passes the trimmed plain text to the
    /// service options.
    /// </summary>
    private readonly TextBox _embeddingKeyText;
    private readonly TextBox _selectedFileText;
    private readonly TextBox _selectedFolderText;
    /// <summary>
    /// Filled automatically when a folder is chosen or a collection is published, and read by Ask
    /// Collection and the MCP folder fallback.
    /// </summary>
    private readonly TextBox _collectionFolderText;
    private readonly TextBox _questionText;
    private readonly NumericUpDown _topKInput;
    private readonly TextBox _mcpRootText;
    private readonly TextBox _mcpServerNameText;
    private readonly TextBox _outputText;
    private readonly TextBlock _statusText;
    private readonly ProgressBar _progressBar;
    /// <summary>
    /// Holds only the buttons found inside the control panel, so SetBusy never disables the
    /// header's Open Output, Clear and Cancel buttons while an operation runs.
    /// </summary>
    private readonly List<Button> _actionButtons = [];
    /// <summary>
    /// Non-null exactly while RunServiceAsync is running an action, so it works as both the cancel
    /// handle and the busy flag that blocks a second operation.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Can be a file, a folder or empty; OpenLastOutput opens a file's containing folder, and
    /// UseCollectionForMcp uses it only when it is an existing directory.
    /// </summary>
    private string _lastOutputPath = "";

    public MainWindow()
    {
        Title = "LorraNor Central Brain - Advanced Tools";
        // Returns null when the icon asset is missing, so the window falls back to the default
        // icon instead of failing.
        Icon = LoadWindowIcon("NewLogo2.png");
        Width = 1180;
        Height = 780;
        MinWidth = 980;
        MinHeight = 480;
        Background = Solid("#0E1013");

        // This default text must match the fallback string in RunServiceAsync, which is used when
        // SelectedItem converts to null.
        _embeddingProviderCombo = new ComboBox
        {
            ItemsSource = new[] { "Local MiniLM (airgapped)", "LorraNor Cloud", "Custom" },
            SelectedItem = "Local MiniLM (airgapped)",
            MinHeight = 34
        };
        _embeddingUrlText = CreateTextBox("");
        _embeddingUrlText.PlaceholderText = "Custom embedding URL";
        _embeddingKeyText = new TextBox { PlaceholderText = "x-api-key", PasswordChar = '*', MinWidth = 220, FontSize = 13 };
        _selectedFileText = CreateTextBox("");
        _selectedFolderText = CreateTextBox("");
        _collectionFolderText = CreateTextBox("");
        _questionText = CreateTextBox("");
        _questionText.MinHeight = 72;
        _questionText.AcceptsReturn = true;
        _questionText.TextWrapping = TextWrapping.Wrap;
        // Bounds Top K to 1–20, so AskCollectionAsync gets a value in that range unless Value is
        // null.
        _topKInput = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 20,
            Value = 6,
            Width = 82,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _mcpRootText = CreateTextBox("");
        _mcpServerNameText = CreateTextBox("lorranor-central-brain");
        _outputText = CreateTextBox("");
        _outputText.AcceptsReturn = true;
        _outputText.IsReadOnly = true;
        _outputText.TextWrapping = TextWrapping.Wrap;
        _outputText.FontFamily = new FontFamily("Consolas, Menlo, Monaco, monospace");
        _outputText.FontSize = 12;
        _statusText = new TextBlock { Text = "Ready", Foreground = Solid("#CFD7DF"), VerticalAlignment = VerticalAlignment.Center };
        _progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8, Value = 0 };

        // All fields must already exist at this point, because BuildLayout and BuildControlPanel
        // place those same instances into the visual tree.
        Content = BuildLayout();
    }

    private Control BuildLayout()
    {
        // Three rows (header, content, footer) over a fixed 420-pixel control column and a
        // stretching output column; the header and footer span both columns.
        var root = new Grid
        {
            Margin = new Thickness(18),
            RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"),
            ColumnDefinitions = ColumnDefinitions.Parse("420,*")
        };

        var header = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
            Margin = new Thickness(0, 0, 0, 14)
        };
        Grid.SetColumnSpan(header, 2);
        var titleStack = new StackPanel { Spacing = 2 };
        titleStack.Children.Add(new TextBlock
        {
            Text = "Advanced Tools",
            FontSize = 26,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = "Sandbox utilities for power users",
            FontSize = 13,
            Foreground = Solid("#95A1AB")
        });
        header.Children.Add(titleStack);

        var headerActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        headerActions.Children.Add(CreateButton("Open Output", (_, _) => OpenLastOutput()));
        headerActions.Children.Add(CreateButton("Clear", (_, _) => _outputText.Text = ""));
        // Only signals the token; RunServiceAsync's catch and finally handle the canceled state
        // and clear _cancellation.
        headerActions.Children.Add(CreateButton("Cancel", (_, _) => _cancellation?.Cancel()));
        Grid.SetColumn(headerActions, 1);
        header.Children.Add(headerActions);
        root.Children.Add(header);

        // Scrolls vertically only, so the sections must wrap or fit inside the fixed 420-pixel
        // column width.
        var controls = new ScrollViewer
        {
            Content = BuildControlPanel(),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        Grid.SetRow(controls, 1);
        root.Children.Add(controls);

        Control output = BuildOutputPanel();
        Grid.SetRow(output, 1);
        Grid.SetColumn(output, 1);
        root.Children.Add(output);

        var footer = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,220"),
            Margin = new Thickness(0, 14, 0, 0)
        };
        Grid.SetRow(footer, 2);
        Grid.SetColumnSpan(footer, 2);
        footer.Children.Add(_statusText);
        Grid.SetColumn(_progressBar, 1);
        footer.Children.Add(_progressBar);
        root.Children.Add(footer);

        return root;
    }

    /// <summary>
    /// Stacks the four bordered sections, then walks the built tree and records every button so
    /// SetBusy can disable them together during an operation.
    /// </summary>
    private Control BuildControlPanel()
    {
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(Section("Embedding", [
            Label("Provider"),
            _embeddingProviderCombo,
            Label("Custom URL"),
            _embeddingUrlText,
            Label("API Key"),
            _embeddingKeyText
        ]));

        panel.Children.Add(Section("Inputs", [
            Row(
                CreateButton("Choose File", async (_, _) => await ChooseDocumentFileAsync()),
                CreateButton("Convert File", async (_, _) => await ConvertFileAsync())),
            _selectedFileText,
            Row(
                CreateButton("Choose Folder", async (_, _) => await ChooseFolderAsync()),
                CreateButton("Convert Folder", async (_, _) => await ConvertFolderAsync())),
            _selectedFolderText,
            Row(
                CreateButton("Choose Tables", async (_, _) => await ConvertTablesAsync()),
                CreateButton("Folder Status", async (_, _) => await ShowFolderStatusAsync()))
        ]));

        panel.Children.Add(Section("Local Knowledge", [
            Row(
                CreateButton("Chunk && Embed", async (_, _) => await ChunkAndEmbedAsync()),
                CreateButton("Publish", async (_, _) => await PublishAsync())),
            Label("Collection"),
            _collectionFolderText,
            Label("Question"),
            _questionText,
            Row(
                Label("Top K"),
                _topKInput,
                CreateButton("Ask Collection", async (_, _) => await AskCollectionAsync()))
        ]));

        panel.Children.Add(Section("Local MCP Export", [
            new TextBlock
            {
                Text = "Write local MCP config snippets for Claude Desktop or ChatGPT desktop / Codex. This keeps AI access local and avoids external tunnel tooling. ChatGPT web does not read local MCP configuration.",
                Foreground = Solid("#95A1AB"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            },
            Label("Local MCP Folder"),
            _mcpRootText,
            Label("MCP Server Name"),
            _mcpServerNameText,
            Row(
                CreateButton("Use Collection For MCP", (_, _) => UseCollectionForMcp()),
                CreateButton("Write Claude MCP Config", async (_, _) => await WriteClaudeMcpConfigAsync()),
                CreateButton("Write ChatGPT MCP Config", async (_, _) => await WriteChatGptMcpConfigAsync()))
        ]));

        // FindButtons is called on the StackPanel itself, not on the ScrollViewer, so its Panel
        // and Border handling is enough to reach every button in the sections.
        foreach (Button button in FindButtons(panel))
        {
            _actionButtons.Add(button);
        }

        return panel;
    }

    private Control BuildOutputPanel()
    {
        var border = new Border
        {
            BorderBrush = Solid("#2A3037"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Background = Solid("#0C0F13"),
            Padding = new Thickness(12),
            Child = _outputText
        };
        return border;
    }

    /// <summary>
    /// Wraps a bold title and the given controls in a rounded border; the children stay in order,
    /// so each label should come just before the control it describes.
    /// </summary>
    private Border Section(string title, IReadOnlyCollection<Control> children)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid("#E8EDF2")
        });
        foreach (Control child in children)
        {
            stack.Children.Add(child);
        }

        return new Border
        {
            BorderBrush = Solid("#3B2638"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Background = Solid("#171419"),
            Padding = new Thickness(12),
            Child = stack
        };
    }

    private static TextBlock Label(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = Solid("#AEB8C2"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static StackPanel Row(params Control[] controls)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (Control control in controls)
        {
            row.Children.Add(control);
        }

        return row;
    }

    private static TextBox CreateTextBox(string value)
    {
        return new TextBox
        {
            Text = value,
            FontSize = 13,
            MinHeight = 34,
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }

    private static TextBox CreateMultiLineText(string value)
    {
        return new TextBox
        {
            Text = value,
            FontSize = 13,
            MinHeight = 94,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top
        };
    }

    /// <summary>
    /// Every button gets the same styling, a tooltip looked up from its caption, and the handler
    /// attached to Click; async lambdas become async void handlers, which is why RunServiceAsync
    /// catches all exceptions itself.
    /// </summary>
    private Button CreateButton(string text, EventHandler<RoutedEventArgs> handler)
    {
        var button = new Button
        {
            Content = text,
            Background = Solid("#B81F70"),
            Foreground = Brushes.White,
            MinHeight = 34,
            Padding = new Thickness(12, 6),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(button, ButtonTip(text));
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Maps each exact button caption to a tooltip; an unknown caption falls through to the caption
    /// itself, so renaming a button without updating this switch loses its tooltip.
    /// </summary>
    private static string ButtonTip(string text)
    {
        return text switch
        {
            "Open Output" => "Open the most recent output or collection folder.",
            "Clear" => "Clear the Advanced Tools activity log.",
            "Cancel" => "Stop the active conversion, chunking, or search task.",
            "Choose File" => "Pick one source document to prepare.",
            "Convert File" => "Prepare the selected file into LLM-ready output.",
            "Choose Folder" => "Pick a folder of source files to process.",
            "Convert Folder" => "Prepare every supported file in the selected folder.",
            "Choose Tables" => "Pick table files and convert them into markdown-friendly output.",
            "Folder Status" => "Scan the folder and show what can be processed.",
            "Chunk && Embed" => "Chunk prepared files and create local or cloud embeddings.",
            "Publish" => "Publish the selected collection to configured destinations.",
            "Ask Collection" => "Search the local vector collection with the current question.",
            "Use Collection For MCP" => "Use the current collection folder as the local MCP folder.",
            "Write Claude MCP Config" => "Write a Claude Desktop MCP config snippet for this local folder.",
            "Write ChatGPT MCP Config" => "Write a config.toml MCP snippet shared by ChatGPT desktop and Codex.",
            _ => text
        };
    }

    /// <summary>
    /// Walks the control tree depth-first through Panel children and Border content only, in visual
    /// order; a button's own content is not searched, and other containers such as ScrollViewer are
    /// not entered.
    /// </summary>
    private static IEnumerable<Button> FindButtons(Control control)
    {
        if (control is Button button)
        {
            yield return button;
            yield break;
        }

        if (control is Panel panel)
        {
            foreach (Control child in panel.Children)
            {
                foreach (Button childButton in FindButtons(child))
                {
                    yield return childButton;
                }
            }

            yield break;
        }

        if (control is Border border && border.Child is Control borderChild)
        {
            foreach (Button childButton in FindButtons(borderChild))
            {
                yield return childButton;
            }
        }
    }

    /// <summary>
    /// Only updates the file box when the picker returns a local path, so canceling the picker or
    /// choosing a non-local item leaves the previous selection untouched.
    /// </summary>
    private async Task ChooseDocumentFileAsync()
    {
        IStorageProvider provider = StorageProvider;
        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose PDF or DOCX",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Documents")
                {
                    Patterns = ["*.pdf", "*.docx"]
                }
            ]
        });
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            _selectedFileText.Text = path;
        }
    }

    private async Task ChooseFolderAsync()
    {
        IStorageProvider provider = StorageProvider;
        IReadOnlyList<IStorageFolder> folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose Folder",
            AllowMultiple = false
        });
        string? path = folders.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            _selectedFolderText.Text = path;
            // Picking a folder also replaces the collection folder with the one the service
            // derives from it, overwriting any path typed there earlier.
            _collectionFolderText.Text = FileToolsLocalService.ResolveCollectionFolder(path);
        }
    }

    private async Task ConvertFileAsync()
    {
        // Text is read before RunServiceAsync, so the value used is the one present when the
        // button was pressed; a null becomes an empty string for the service.
        string? filePath = _selectedFileText.Text?.Trim();
        await RunServiceAsync(async (service, progress, token) =>
        {
            OperationSummary summary = await service.ConvertSingleAsync(filePath ?? "", progress, token);
            // The lambda's code after its await resumes on the UI context, which is what makes
            // updating fields and the log here valid.
            _lastOutputPath = summary.OutputPath;
            AppendSummary(summary);
        });
    }

    private async Task ConvertFolderAsync()
    {
        string? folder = _selectedFolderText.Text?.Trim();
        await RunServiceAsync(async (service, progress, token) =>
        {
            OperationSummary summary = await service.ConvertFolderAsync(folder ?? "", progress, token);
            _lastOutputPath = summary.OutputPath;
            AppendSummary(summary);
        });
    }

    /// <summary>
    /// Unlike the other conversions, the table paths come from a multi-select picker opened here
    /// rather than from a text box, and nothing runs if the picker yields no local paths.
    /// </summary>
    private async Task ConvertTablesAsync()
    {
        IStorageProvider provider = StorageProvider;
        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose XLSX or CSV",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Tables")
                {
                    Patterns = ["*.xlsx", "*.csv"]
                }
            ]
        });
        // OfType<string> drops items whose local path is null before the whitespace filter runs.
        List<string> paths = files.Select(file => file.TryGetLocalPath()).OfType<string>().Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        if (paths.Count == 0)
        {
            return;
        }

        await RunServiceAsync(async (service, progress, token) =>
        {
            OperationSummary summary = await service.ConvertTablesToMarkdownAsync(paths, progress, token);
            // Table conversion records the first written file as the last output instead of an
            // output folder; OpenLastOutput then opens that file's folder.
            _lastOutputPath = summary.Files.FirstOrDefault() ?? "";
            AppendSummary(summary);
        });
    }

    private async Task ChunkAndEmbedAsync()
    {
        // Chunking reads the selected source folder, not the collection folder box.
        string folder = _selectedFolderText.Text?.Trim() ?? "";
        await RunServiceAsync(async (service, progress, token) =>
        {
            OperationSummary summary = await service.ChunkAndEmbedAsync(folder, progress, token);
            _lastOutputPath = summary.OutputPath;
            AppendSummary(summary);
        });
    }

    /// <summary>
    /// The publish call is synchronous and ignores the progress and token arguments, so Cancel has
    /// no effect once it starts and the UI waits for it to finish.
    /// </summary>
    private async Task PublishAsync()
    {
        string folder = _selectedFolderText.Text?.Trim() ?? "";
        await RunServiceAsync((service, _, _) =>
        {
            OperationSummary summary = service.PublishKnowledgeCollection(folder);
            _lastOutputPath = summary.OutputPath;
            // The published collection path becomes the collection folder, so a following Ask
            // Collection or MCP export uses it.
            _collectionFolderText.Text = summary.OutputPath;
            AppendSummary(summary);
            return Task.CompletedTask;
        });
    }

    private async Task ShowFolderStatusAsync()
    {
        string folder = _selectedFolderText.Text?.Trim() ?? "";
        await RunServiceAsync((service, _, _) =>
        {
            // Status is built synchronously and written to the log as one timestamped block.
            string status = service.BuildFolderStatus(folder);
            AppendBlock(status);
            _lastOutputPath = folder;
            return Task.CompletedTask;
        });
    }

    private async Task AskCollectionAsync()
    {
        string collectionFolder = _collectionFolderText.Text?.Trim() ?? "";
        string question = _questionText.Text?.Trim() ?? "";
        // NumericUpDown.Value is a nullable decimal; a null falls back to 6, and Convert.ToInt32
        // rounds any fractional value, for example 4.5 becomes 4 and 5.5 becomes 6.
        int topK = Convert.ToInt32(_topKInput.Value ?? 6);
        await RunServiceAsync(async (service, _, token) =>
        {
            // The final null argument is passed through as is to the service.
            IReadOnlyList<LocalSearchResult> results = await service.AskCollectionAsync(collectionFolder, question, topK, token, null);
            AppendSearchResults(question, results);
            _lastOutputPath = collectionFolder;
        });
    }

    /// <summary>
    /// Picks the MCP folder from the first non-blank source: the collection box, then the selected
    /// folder, then the last output path only if that is an existing directory; for example, with
    /// both boxes empty and a last output that is a written config file, the root stays empty.
    /// </summary>
    private void UseCollectionForMcp()
    {
        string root = _collectionFolderText.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(root))
        {
            root = _selectedFolderText.Text?.Trim() ?? "";
        }
        if (string.IsNullOrWhiteSpace(root) && Directory.Exists(_lastOutputPath))
        {
            root = _lastOutputPath;
        }

        _mcpRootText.Text = root;
        AppendBlock(string.IsNullOrWhiteSpace(root)
            ? "Pick or create a collection folder before exporting an MCP config."
            : "MCP folder set to: " + root);
    }

    /// <summary>
    /// Each check returns early with a log message, so no file is written unless the MCP folder
    /// exists and the server script is present.
    /// </summary>
    private async Task WriteClaudeMcpConfigAsync()
    {
        string root = _mcpRootText.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(root))
        {
            // An empty MCP folder box is filled from the collection and folder fallbacks before
            // the folder's existence is checked.
            UseCollectionForMcp();
            root = _mcpRootText.Text?.Trim() ?? "";
        }

        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            AppendBlock("Claude MCP config was not written because the MCP folder does not exist.");
            return;
        }

        string scriptPath = GetMcpServerScriptPath();
        if (!File.Exists(scriptPath))
        {
            AppendBlock("Claude MCP config was not written because the local MCP server script was not found: " + scriptPath);
            return;
        }

        // Falls back to the user profile when the desktop folder cannot be resolved, so the
        // snippet still has a place to be written.
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(desktop))
        {
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        string outputPath = Path.Combine(desktop, "LorraNor-Claude-Desktop-MCP-config.json");
        // UTF8Encoding(false) writes no byte-order mark, so the snippet starts directly with the
        // opening brace; an existing file with this name is overwritten.
        await File.WriteAllTextAsync(outputPath, BuildClaudeMcpConfigJson(scriptPath, root), new UTF8Encoding(false));
        _lastOutputPath = outputPath;
        AppendBlock("Claude Desktop MCP config snippet written to: " + outputPath + Environment.NewLine +
                    "Add this mcpServers entry to Claude Desktop's config, then restart Claude Desktop.");
    }

    /// <summary>
    /// Builds the JSON text by hand: one mcpServers entry whose key is the server name and whose
    /// value holds the node command plus the args script path, "--root" and the MCP folder; every
    /// string value is passed through EscapeJson first.
    /// </summary>
    private string BuildClaudeMcpConfigJson(string scriptPath, string root)
    {
        string serverName = _mcpServerNameText.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(serverName))
        {
            // A blank server name is replaced by the same default the text box starts with.
            serverName = "lorranor-central-brain";
        }

        var json = new System.Text.StringBuilder();
        json.AppendLine("{");
        json.AppendLine("  \"mcpServers\": {");
        json.AppendLine("    \"" + EscapeJson(serverName) + "\": {");
        json.AppendLine("      \"command\": \"" + EscapeJson(ResolveNodeCommand()) + "\",");
        json.AppendLine("      \"args\": [");
        json.AppendLine("        \"" + EscapeJson(scriptPath) + "\",");
        json.AppendLine("        \"--root\",");
        json.AppendLine("        \"" + EscapeJson(root) + "\"");
        json.AppendLine("      ]");
        json.AppendLine("    }");
        json.AppendLine("  }");
        json.AppendLine("}");
        return json.ToString();
    }

    /// <summary>
    /// Follows the same checks and desktop fallback as the JSON export, but the file content comes
    /// from CodexMcpConfig.BuildServerSection as a TOML table.
    /// </summary>
    private async Task WriteChatGptMcpConfigAsync()
    {
        string root = _mcpRootText.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(root))
        {
            UseCollectionForMcp();
            root = _mcpRootText.Text?.Trim() ?? "";
        }

        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            AppendBlock("ChatGPT / Codex MCP config was not written because the MCP folder does not exist.");
            return;
        }

        string scriptPath = GetMcpServerScriptPath();
        if (!File.Exists(scriptPath))
        {
            AppendBlock("ChatGPT / Codex MCP config was not written because the local MCP server script was not found: " + scriptPath);
            return;
        }

        string serverName = _mcpServerNameText.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(serverName))
        {
            serverName = "lorranor-central-brain";
        }

        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(desktop))
        {
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        string outputPath = Path.Combine(desktop, "LorraNor-ChatGPT-Codex-MCP-config.toml");
        // The working directory is the script's folder, or the application base directory when the
        // script path has no directory part.
        string toml = FileToolsLocal.Core.CodexMcpConfig.BuildServerSection(serverName, ResolveNodeCommand(), [
            scriptPath,
            "--root",
            root
        ], Path.GetDirectoryName(scriptPath) ?? AppRuntimePaths.BaseDirectory, null);
        await File.WriteAllTextAsync(outputPath, toml, new UTF8Encoding(false));
        _lastOutputPath = outputPath;
        AppendBlock("ChatGPT Desktop / Codex MCP config snippet written to: " + outputPath + Environment.NewLine +
                    "Use Add To ChatGPT Desktop in the Project Hub for automatic backup and installation, or add this table to ~/.codex/config.toml and restart ChatGPT Desktop / Codex.");
    }

    private static string GetMcpServerScriptPath()
    {
        return AppRuntimePaths.GetSupportFile("mcp", "central-brain-mcp-server.js");
    }

    /// <summary>
    /// Returns the first candidate that exists, checked in order: on Windows the Program Files and
    /// Program Files (x86) nodejs folders, otherwise a bundled support copy and then fixed install
    /// paths, and finally each PATH entry joined with the executable name.
    /// </summary>
    private static string ResolveNodeCommand()
    {
        string executable = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "node.exe" : "node";
        var candidates = new List<string>();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "nodejs", "node.exe"));
        }
        else
        {
            candidates.Add(AppRuntimePaths.GetSupportFile(Path.Combine("node", "bin"), "node"));
            candidates.Add("/opt/homebrew/bin/node");
            candidates.Add("/usr/local/bin/node");
            candidates.Add("/usr/bin/node");
        }

        string pathValue = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH is split on the platform separator, with blank entries dropped and entries trimmed,
        // so "/a: :/b" yields only "/a/node" and "/b/node" on macOS.
        candidates.AddRange(pathValue
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(folder => Path.Combine(folder, executable)));

        foreach (string candidate in candidates)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
                // Try the next candidate. MCP config generation will still work through PATH lookup.
            }
        }

        // When no candidate exists, the bare executable name is returned, so the written config
        // relies on the consuming app's own PATH lookup.
        return executable;
    }

    /// <summary>
    /// Runs one service operation at a time: it creates the cancellation source, disables the panel
    /// buttons, builds a service from the current embedding fields and awaits the action, always
    /// clearing the busy state at the end.
    /// </summary>
    private async Task RunServiceAsync(Func<FileToolsLocalService, IProgress<FileToolsProgress>, CancellationToken, Task> action)
    {
        // A second request while one is running is dropped without any message; the panel buttons
        // are disabled then, so this mainly guards calls that slip through.
        if (_cancellation is not null)
        {
            return;
        }

        _cancellation = new CancellationTokenSource();
        SetBusy(true);
        // Progress<T> captures the UI synchronization context here, so UpdateProgress runs on the
        // UI thread even when the service reports from a worker thread.
        var progress = new Progress<FileToolsProgress>(UpdateProgress);
        try
        {
            // A new service is created and disposed for every operation, so changes to the URL,
            // key or provider take effect on the next button press.
            using var service = new FileToolsLocalService(new FileToolsLocalOptions
            {
                EmbeddingBaseUrl = _embeddingUrlText.Text?.Trim() ?? "",
                EmbeddingApiKey = _embeddingKeyText.Text?.Trim() ?? "",
                EmbeddingProvider = Convert.ToString(_embeddingProviderCombo.SelectedItem, System.Globalization.CultureInfo.InvariantCulture)
                    ?? "Local MiniLM (airgapped)"
            });
            await action(service, progress, _cancellation.Token);
            // Success resets the bar to 0 and the status to Ready, replacing the last progress
            // message.
            SetStatus("Ready", 0);
        }
        catch (OperationCanceledException)
        {
            AppendBlock("Canceled.");
            SetStatus("Canceled", 0);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Advanced Tools operation failed.", ex);
            AppendBlock("Error: " + ex.Message);
            SetStatus("Error", 0);
        }
        finally
        {
            // The null-conditional is needed because the field is typed nullable, and resetting it
            // to null is what allows the next operation to start.
            _cancellation?.Dispose();
            _cancellation = null;
            SetBusy(false);
        }
    }

    private void UpdateProgress(FileToolsProgress progress)
    {
        // Converts current/total to a whole percent clamped to 0–100; for example, 3 of 8 gives
        // 37.5, which Math.Round takes to the even value 38, and a total of 0 shows 0 instead of
        // dividing by zero.
        int percent = progress.Total > 0 ? Math.Clamp((int)Math.Round((double)progress.Current / progress.Total * 100d), 0, 100) : 0;
        SetStatus(progress.Message, percent);
    }

    private void SetStatus(string message, int percent)
    {
        _statusText.Text = message;
        _progressBar.Value = percent;
    }

    private void SetBusy(bool busy)
    {
        foreach (Button button in _actionButtons)
        {
            button.IsEnabled = !busy;
        }
    }

    /// <summary>
    /// Formats a summary as message, optional output path, written and skipped counts, then at most
    /// 12 files and 12 warnings; for example, 15 files prints 12 names followed by "...and 3 more".
    /// </summary>
    private void AppendSummary(OperationSummary summary)
    {
        StringBuilder text = new();
        text.AppendLine(summary.Message);
        if (!string.IsNullOrWhiteSpace(summary.OutputPath))
        {
            text.AppendLine("Output: " + summary.OutputPath);
        }
        // Counts use the invariant culture so the log looks the same under any system locale.
        text.AppendLine("Written: " + summary.Written.ToString(System.Globalization.CultureInfo.InvariantCulture));
        text.AppendLine("Skipped: " + summary.Skipped.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (summary.Files.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("Files:");
            foreach (string file in summary.Files.Take(12))
            {
                text.AppendLine("- " + file);
            }
            if (summary.Files.Count > 12)
            {
                text.AppendLine("- ...and " + (summary.Files.Count - 12).ToString(System.Globalization.CultureInfo.InvariantCulture) + " more");
            }
        }
        if (summary.Warnings.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("Warnings:");
            foreach (string warning in summary.Warnings.Take(12))
            {
                text.AppendLine("- " + warning);
            }
            if (summary.Warnings.Count > 12)
            {
                text.AppendLine("- ...and " + (summary.Warnings.Count - 12).ToString(System.Globalization.CultureInfo.InvariantCulture) + " more");
            }
        }
        AppendBlock(text.ToString());
    }

    /// <summary>
    /// Writes the question, then for each result its rank, its score to three decimals, the file,
    /// page and chunk line when a file name exists, the source path when present, and the text cut
    /// by TrimResult.
    /// </summary>
    private void AppendSearchResults(string question, IReadOnlyList<LocalSearchResult> results)
    {
        StringBuilder text = new();
        text.AppendLine("Ask Collection");
        text.AppendLine("Question: " + question);
        text.AppendLine();

        // An empty result list still logs the question, followed by a no-match line, so the log
        // shows that the search ran.
        if (results.Count == 0)
        {
            text.AppendLine("No matches found.");
            AppendBlock(text.ToString());
            return;
        }

        foreach (LocalSearchResult result in results)
        {
            text.AppendLine("#" + result.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture) + "  Score " + result.Score.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(result.FileName))
            {
                text.AppendLine(result.FileName + " | page " + result.Page.ToString(System.Globalization.CultureInfo.InvariantCulture) + " | chunk " + result.ChunkIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrWhiteSpace(result.SourcePath))
            {
                text.AppendLine(result.SourcePath);
            }
            text.AppendLine();
            text.AppendLine(TrimResult(result.Text));
            text.AppendLine();
        }

        AppendBlock(text.ToString());
    }

    /// <summary>
    /// Rebuilds the entire log text with a timestamped block, adding a separating newline only when
    /// the log already has content and trimming the block's trailing whitespace so entries are
    /// separated evenly.
    /// </summary>
    private void AppendBlock(string text)
    {
        string current = _outputText.Text ?? "";
        string stamp = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        _outputText.Text = current + (current.Length == 0 ? "" : Environment.NewLine) +
                           "[" + stamp + "] " + text.TrimEnd() + Environment.NewLine;
        // Moving the caret to the end keeps the newest entry in view.
        _outputText.CaretIndex = _outputText.Text.Length;
    }

    /// <summary>
    /// Caps each search result at 1600 characters and adds an ellipsis line, so a 2000-character
    /// chunk shows its first 1600 characters followed by "...".
    /// </summary>
    private static string TrimResult(string text)
    {
        if (text.Length <= 1600)
        {
            return text;
        }

        return text[..1600] + Environment.NewLine + "...";
    }

    /// <summary>
    /// Opens the last output through the shell; a path to an existing file is replaced by its
    /// folder, while a folder path or a path that no longer exists is passed on as is.
    /// </summary>
    private void OpenLastOutput()
    {
        if (string.IsNullOrWhiteSpace(_lastOutputPath))
        {
            return;
        }

        string target = _lastOutputPath;
        if (!Directory.Exists(target) && File.Exists(target))
        {
            target = Path.GetDirectoryName(target) ?? target;
        }
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        try
        {
            // UseShellExecute hands the path to the operating system's default handler, which
            // opens folders in the file browser; any failure is logged and reported in the log
            // pane rather than thrown.
            _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Open output failed.", ex);
            AppendBlock("Open failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Color.Parse throws on a malformed string, so every hex literal passed here must be a valid
    /// color.
    /// </summary>
    private static IBrush Solid(string color)
    {
        return new SolidColorBrush(Color.Parse(color));
    }

    /// <summary>
    /// Escapes backslashes first so the backslashes added for quotes and line breaks are not
    /// doubled again; for example, a path with a backslash and a quote becomes two backslashes and
    /// a backslash-quote.
    /// </summary>
    private static string EscapeJson(string value)
    {
        return value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n");
    }

    /// <summary>
    /// The icon is looked up among the application's support assets; a missing file yields null
    /// rather than an exception.
    /// </summary>
    private static WindowIcon? LoadWindowIcon(string fileName)
    {
        string iconPath = AppRuntimePaths.GetSupportFile("assets", fileName);
        if (!File.Exists(iconPath))
        {
            return null;
        }

        return new WindowIcon(iconPath);
    }

    /// <summary>
    /// Signals any running operation so its service call can stop; RunServiceAsync's finally block
    /// then disposes the cancellation source.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _cancellation?.Cancel();
        base.OnClosed(e);
    }
}
