/*
 * Holds an update check's outcome: whether a release is available, its ReleaseInfo and a message.
 * The constructor and Deconstruct call the release Available, while the property is named Release.
 */
namespace Licensing;

public sealed record class UpdateResult
{
    public UpdateResult(bool IsAvailable, ReleaseInfo Available, string Message)
    {
        this.IsAvailable = IsAvailable;
        Release = Available;
        this.Message = Message;
    }

    public bool IsAvailable { get; init; }

    public ReleaseInfo Release { get; init; }

    public string Message { get; init; }

    public void Deconstruct(out bool IsAvailable, out ReleaseInfo Available, out string Message)
    {
        IsAvailable = this.IsAvailable;
        Available = Release;
        Message = this.Message;
    }
}
