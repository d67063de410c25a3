// Stands in for the app's Program.cs (FileToolsLocal.Mac/src/Program.cs) in tests: the PDF text
// worker is the first command mode there, and the only one here.
using FileToolsLocal.Core;

return PdfTextExtraction.TryRunWorker(args, out var exitCode) ? exitCode : 2;
