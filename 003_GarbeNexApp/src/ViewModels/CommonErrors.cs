namespace GarbeNex.App.ViewModels;

/// <summary>Error texts recorded for items a run did not process.</summary>
internal static class CommonErrors
{
    /// <summary>The item was skipped because the run was cancelled (the runtime's own wording).</summary>
    public static readonly string OperationCancelled = new OperationCanceledException().Message;
}
