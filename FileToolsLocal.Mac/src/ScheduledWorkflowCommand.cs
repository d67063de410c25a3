/*
 * Runs the workflow stages that are due for one project file as a command-line command.
 * IsRequested only checks the first argument. RunAsync checks the license once, builds the core
 * services, and hands ScheduledWorkflowService a callback that runs each stage by name. Every
 * stage call first rejects an unlicensed run with an attention exception. The exit code is 0 on
 * success or when work is suspended, and 1 for any exception, whose message goes to standard
 * error.
 */
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

internal static class ScheduledWorkflowCommand
{
    internal const string Switch = "--run-scheduled-workflow";

    /// <summary>
    /// The switch counts only as the first argument and is compared case-sensitively.
    /// </summary>
    internal static bool IsRequested(IReadOnlyList<string> args) => args.Count > 0 && args[0] == Switch;

    internal static async Task<int> RunAsync(IReadOnlyList<string> args)
    {
        try
        {
            // When background work is suspended, the command exits with success before it checks
            // the license or reads any argument.
            if (FileToolsLocal.Core.BackgroundRuntimeState.Read().WorkSuspended) return 0;
            // The license result is captured by the stage callback, so the unlicensed case is
            // raised only inside a stage call, not here.
            var license = await LicenseGate.CheckAsync(CancellationToken.None).ConfigureAwait(false);
            // The flag must be followed by a value. For example,
            // ["--run-scheduled-workflow","--project-file","p.json"] gives index 1 and the path
            // args[2]. If the flag is the last argument, index+1 equals Count and the run fails.
            var projectFileIndex = args.ToList().IndexOf("--project-file");
            if (projectFileIndex < 0 || projectFileIndex + 1 >= args.Count)
            {
                throw new ArgumentException("A project file is required.");
            }

            // One instance of each service is shared by all stages of this run, and the registry
            // is also used by the scheduler and the MCP deployment.
            var registry = new FileToolsLocal.Core.FenviTiaRegistryService("");
            var workflow = new FileToolsLocal.Core.FenviTiaWorkflowService(registry);
            var secretsStore = new FileToolsLocal.Core.ProjectSecretsStore();
            var cloud = new FileToolsLocal.Core.CloudConnectorService();
            var progress = new Progress<FileToolsLocal.Core.FileToolsProgress>(p => Console.WriteLine(p.Message));
            var service = new FileToolsLocal.Core.ScheduledWorkflowService(registry);
            // The project path is made absolute and the current time is passed in UTC.
            var attempt = await service.ExecuteDueAsync(
                Path.GetFullPath(args[projectFileIndex + 1]), DateTime.UtcNow,
                async (project, stage, token) =>
                {
                    if (!license.Licensed)
                    {
                        throw new FileToolsLocal.Core.ScheduledWorkflowAttentionException(LicenseGate.BlockedMessage(license));
                    }
                    Console.WriteLine(stage);
                    // Stage names must match exactly, and a name that matches no case does
                    // nothing.
                    switch (stage)
                    {
                        case "Prepare":
                            await workflow.PrepareProjectAsync(project, progress, token).ConfigureAwait(false);
                            break;
                        case "Chunk and embed":
                            await workflow.ChunkAndEmbedProjectAsync(project, secretsStore.LoadSecrets(project), progress, token).ConfigureAwait(false);
                            break;
                        case "Cloud sync":
                            var secrets = secretsStore.LoadSecrets(project);
                            // Every enabled connector is previewed before any one is synced, so a
                            // single oversized connector stops the stage before anything
                            // downloads. A preview trips the check when it is partial, has at
                            // least 2000 new plus changed files (1500 new and 600 changed makes
                            // 2100), has at least 5000 remote files, or totals at least 2 GiB
                            // (2,147,483,648 bytes).
                            foreach (var connector in project.CloudSources.Connectors.Where(x => x.Enabled))
                            {
                                var preview = await cloud.PreviewConnectorAsync(project, connector, secrets, new(), token).ConfigureAwait(false);
                                if (preview.IsPartial || preview.NewFiles + preview.ChangedFiles >= 2000
                                    || preview.RemoteFiles >= 5000 || preview.TotalBytes >= 2L * 1024 * 1024 * 1024)
                                {
                                    throw new FileToolsLocal.Core.ScheduledWorkflowAttentionException(
                                        $"Cloud sync needs review for {connector.Name}. Open the project and review the sync size before downloading.");
                                }
                            }
                            foreach (var connector in project.CloudSources.Connectors.Where(x => x.Enabled))
                            {
                                await cloud.SyncConnectorAsync(project, connector, secrets, progress, token).ConfigureAwait(false);
                            }
                            // The same secrets object passed to each sync is saved, and then the
                            // project is saved through the registry.
                            secretsStore.SaveSecrets(project, secrets);
                            registry.SaveProject(project);
                            break;
                        case "Publish":
                            // Each publish target flag in the request comes straight from the
                            // project's publish settings.
                            var publish = project.Publish;
                            var publishRun = await workflow.PublishProjectAsync(project, secretsStore.LoadSecrets(project), new FileToolsLocal.Core.PublishRequest
                            {
                                LocalJsonl = publish.LocalJsonlEnabled,
                                Pinecone = publish.PineconeEnabled,
                                PostgresPgVector = publish.PostgresPgVectorEnabled,
                                PostgresJsonb = publish.PostgresJsonbEnabled,
                                RedisStructured = publish.RedisStructuredEnabled,
                                RetrievalTags = publish.RetrievalMetadata
                            }, progress, token).ConfigureAwait(false);
                            // A target whose status is "Failed", in any letter case, fails the
                            // stage with a plain InvalidOperationException instead of an attention
                            // exception.
                            if (publishRun.Targets.Any(x => string.Equals(x.Status, "Failed", StringComparison.OrdinalIgnoreCase)))
                            {
                                throw new InvalidOperationException("One or more publish targets failed. Review project publish results.");
                            }
                            break;
                        case "Refresh MCP files":
                            await ScheduledMcpDeployment.DeployAsync(project, registry, token).ConfigureAwait(false);
                            break;
                    }
                }).ConfigureAwait(false);
            // The state is printed only when the scheduler returns an attempt, and a null attempt
            // still exits with 0.
            if (attempt is not null) Console.WriteLine($"Scheduled workflow: {attempt.State}");
            return 0;
        }
        catch (Exception ex)
        {
            // Missing-argument errors and every other failure all end here with only the message
            // and exit code 1.
            await Console.Error.WriteLineAsync(ex.Message);
            return 1;
        }
    }
}
