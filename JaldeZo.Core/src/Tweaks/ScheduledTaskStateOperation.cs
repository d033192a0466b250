namespace JaldeZo.Core.Tweaks;

/// <summary>
/// Enables or disables one scheduled task, named by its full task path.
/// </summary>
public sealed record ScheduledTaskStateOperation : TweakOperation
{
    public ScheduledTaskStateOperation(string taskPath, bool enabled)
    {
        TaskPath = taskPath;
        Enabled = enabled;
    }

    public string TaskPath { get; }

    public bool Enabled { get; }
}
