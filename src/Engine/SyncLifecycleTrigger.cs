namespace NextUI.Sync.Engine;

/// <summary>Why a sync run was started.</summary>
public enum SyncLifecycleTrigger
{
    /// <summary>
    /// Member order sets the underlying numbers, so new reasons go at the end.
    /// </summary>
    Startup,
    UserLogin,
    AutoSyncTimer,
    AppResume,
    AppBackground,
    AppUnload,
}
