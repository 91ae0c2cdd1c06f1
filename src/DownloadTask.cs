using System.Runtime.CompilerServices;

namespace QuestCastingTool
{
    /// <summary>
    /// Waiting is 0, the value of an unassigned DownloadStatus.
    /// </summary>
    public enum DownloadStatus
    {
        Waiting,
        Downloading,
        Paused,
        Completed,
        Error,
    }

    public enum InstallStatus
    {
        None,
        Extracting,
        Installing,
        InstallCompleted,
        InstallFailed,
    }
}
