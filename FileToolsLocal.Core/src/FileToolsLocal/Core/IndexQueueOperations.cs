/*
 * String names for index queue operations; each value is spelled like its own member name.
 */
namespace FileToolsLocal.Core;

public static class IndexQueueOperations
{
    public const string Reconcile = "Reconcile";
    public const string Upsert = "Upsert";
    public const string Delete = "Delete";
    public const string FullRebuild = "FullRebuild";
}
