namespace FileToolsLocal.Core;

/// <summary>
/// Signs snapshot payloads for OwnerId.
/// </summary>
public interface IPortableSnapshotSigner
{
    string OwnerId { get; }
    string PublicKey { get; }
    byte[] Sign(byte[] payload);
}

/// <summary>
/// Unknown is the default value.
/// </summary>
public enum ChatArchiveMembership
{
    Unknown,
    Standalone,
    Project,
    // The review screen's names: a chat not placed in a project needs review; a chat marked as
    // outside any project is a confirmed one-off.
    NeedsReview = Unknown,
    ConfirmedOneOff = Standalone
}
