/*
 * Renames files for an extension replacement and applies engine replacement results to the file
 * list. ExtensionReplaceFilesOffUiThreadAsync moves each target and any sibling .bak file. In
 * parallel mode it fills a per-index result array and applies it in candidate order afterwards; in
 * sequential mode it updates each item as it goes. ApplyReplaceResultAsync pairs each file result
 * with its list item and lets a background task fill redetection data into a shared
 * ReplaceApplyWork. It then applies items strictly in order as their slots complete, yielding to
 * the dispatcher periodically.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.App.Services;

using Avalonia;
using Avalonia.Threading;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel
{
 /// <summary>
 /// 扩展名替换的专属执行路径：只重命名文件（及关联的 .bak 备份），不改动正文与编码。
 /// </summary>
 private async Task<(int success, int fail, int bakSuccess, int bakFail)>
 ExtensionReplaceFilesOffUiThreadAsync(
  string src,
  string dst,
  CancellationToken token,
  PauseToken? pauseToken,
  IProgress<ReplaceProgress> progress,
  bool useMultiThread)
 {
  int success = 0, fail = 0, bakSuccess = 0, bakFail = 0;

  // Each target is paired with its current path and the path ComputeRenamedPath derives with
  // case-insensitive matching of src, so every new name is fixed before any file moves.
  var candidates = EnumerateExtensionRenameTargets(src)
   .Select(f => (file: f, oldPath: f.FilePath!,
    newPath: ExtensionReplacer.ComputeRenamedPath(f.FilePath!, src, dst, caseSensitive: false)))
   .ToList();
  int total = candidates.Count;
  // Cancellation before any move throws; cancellation after moving has started instead stops
  // quietly and returns the partial counts.
  token.ThrowIfCancellationRequested();

  if (useMultiThread && Environment.ProcessorCount > 1)
  {
   // Each slot is written only by the worker for its index, so no locking is needed. A slot left
   // at its default because the worker stopped for cancellation has a null file and is skipped
   // when results are applied.
   var results = new (FileItemViewModel? file, string newPath, bool ok, bool bakOk, bool bakFailed, string error)[total];
   int completed = 0;
   await Parallel.ForEachAsync(Enumerable.Range(0, total), new ParallelOptions
   {
    MaxDegreeOfParallelism = ParallelismPolicy.UiFriendlyDegree
   }, async (index, innerToken) =>
   {
    var (file, oldPath, newPath) = candidates[index];
    try
    {
     // Blocks while paused; if cancellation arrives during the wait the worker returns without
     // writing its slot.
     pauseToken?.Wait(token);
    }
    catch (OperationCanceledException)
    {
     return;
    }
    if (token.IsCancellationRequested)
     return;
    try
    {
     MoveFileWithCaseHandling(oldPath, newPath);
     string oldBak = oldPath + ".bak";
     string newBak = newPath + ".bak";
     bool bakMoved = false;
     string? bakMoveError = null;
     if (File.Exists(oldBak))
     {
      try
      {
       MoveFileWithCaseHandling(oldBak, newBak);
       bakMoved = true;
      }
      catch (Exception bakEx)
      {
       bakMoveError = ErrorLogger.SaveDebugOnly(bakEx, "ExtensionReplace_BakRename", oldBak);
      }
     }
      // bakFailed is true only when a .bak existed and its move threw, so an item with no .bak
      // counts in neither backup total: no oldBak gives bakMoved false and bakMoveError null,
      // hence bakFailed false.
      results[index] = (file, newPath, true, bakMoved, bakMoved == false && bakMoveError != null, bakMoveError ?? "");
    }
    catch (Exception ex)
    {
     results[index] = (file, newPath, false, false, false, ErrorLogger.SaveDebugOnly(ex, "ExtensionReplace", oldPath));
    }
    var doneCount = Interlocked.Increment(ref completed);
    progress?.Report(new ReplaceProgress
    {
     CompletedFiles = doneCount,
     TotalFiles = total,
     CurrentFile = oldPath
    });
   });

   // Applied in candidate order after every worker has finished, so item updates do not depend on
   // which thread finished first.
   foreach (var r in results)
   {
    var file = r.file;
    if (file is null)
     continue;
    if (r.ok)
    {
     file.FilePath = r.newPath;
     RefreshFileJudgement(file);
     RefreshPreviewIfSelected(file);
     success++;
     if (r.bakOk)
      bakSuccess++;
     else if (r.bakFailed)
     {
      bakFail++;
      // The rename still counts as a success; only the item is downgraded to Warn with its backup
      // time cleared.
      file.State = FileItemState.Warn;
      file.BackupTime = string.Empty;
     }
    }
    else
    {
     fail++;
     file.State = FileItemState.Error;
     if (!string.IsNullOrEmpty(r.error))
     {
      file.StateErrorDetail = r.error;
     }
    }
   }
   return (success, fail, bakSuccess, bakFail);
  }

  int done = 0;
  foreach (var (file, oldPath, newPath) in candidates)
  {
   try
   {
    pauseToken?.Wait(token);
   }
   catch (OperationCanceledException)
   {
    break;
   }
   if (token.IsCancellationRequested)
    break;

   try
   {
    MoveFileWithCaseHandling(oldPath, newPath);
    string oldBak = oldPath + ".bak";
    string newBak = newPath + ".bak";
    if (File.Exists(oldBak))
    {
     try
     {
      MoveFileWithCaseHandling(oldBak, newBak);
      bakSuccess++;
     }
     catch (Exception bakEx)
     {
      ErrorLogger.SaveDebugOnly(bakEx, "ExtensionReplace_BakRename", oldBak);
      bakFail++;
      file.State = FileItemState.Warn;
      file.BackupTime = string.Empty;
     }
    }
    file.FilePath = newPath;
    RefreshFileJudgement(file);
    RefreshPreviewIfSelected(file);
    success++;
   }
   catch (Exception ex)
   {
    ErrorLogger.SaveDebugOnly(ex, "ExtensionReplace", oldPath);
    fail++;
    file.State = FileItemState.Error;
    // Here the detail holds BackupService.ToFriendlyMessage of the exception, while the parallel
    // path stores what ErrorLogger.SaveDebugOnly returns.
    file.StateErrorDetail = BackupService.ToFriendlyMessage(ex);
   }

   done++;
   progress?.Report(new ReplaceProgress
   {
    CompletedFiles = done,
    TotalFiles = total,
    CurrentFile = oldPath
   });
  }
  return (success, fail, bakSuccess, bakFail);
 }

 /// <summary>
 /// 把替换结果逐个应用到文件树条目：后台预先重新检测编码，UI 线程按顺序消费，
 /// 每隔一段时间上报进度并让出 UI 线程。
 /// </summary>
 private async Task ApplyReplaceResultAsync(
  ReplaceResult? result,
  IReadOnlyList<PatternEntry> patterns,
  bool savedToDisk,
  Action<int, int>? progress,
  bool wasCancelled)
 {
  var state = new ReplaceApplyWork();
  if (result is null)
   return;

  _pendingPreviewRefresh = true;
  var filesByPath = BuildFilesByPathMap();
  state.work = new List<(FileItemViewModel file, GarbeNex.Core.Engine.FileReplaceResult fr, bool hasOrigin)>(result.FileResults.Count);
  // Results whose path has no item in the map are dropped, so total can be smaller than
  // result.FileResults.Count.
  foreach (var fr in result.FileResults)
  {
   if (filesByPath.TryGetValue(fr.FilePath, out var file))
   {
    bool hasOrigin = !string.IsNullOrEmpty(file.Encoding) || file.EncodingOrigin.HasValue;
    state.work.Add((file, fr, hasOrigin));
   }
  }

  state.total = state.work.Count;
  if (state.total > 0)
  {
   state.pre = new Nullable<PrecomputedRedetect>[state.total];
   state.done = new bool[state.total];
   state.nextIndex = -1;
   state.degree = ParallelismPolicy.UiFriendlyDegree;
   // PrecomputeRedetects works on the shared state off the UI thread; the loop below reads a slot
   // of pre only after its done flag is set.
   var precomputeTask = Task.Run(() => PrecomputeRedetects(state));
   var stopwatch = Stopwatch.StartNew();
   int applied = 0;
   while (applied < state.total)
   {
    // The volatile read makes a flag set by the background task visible here; an unfinished slot
    // is polled again after 10 ms, which keeps application in index order.
    if (!Volatile.Read(ref state.done[applied]))
    {
     await Task.Delay(10);
     continue;
    }

    var item = state.work[applied];
    ApplyOneFileResult(item.file, item.fr, patterns, savedToDisk, state.pre[applied]);
    applied++;
    // Progress and a yield happen after the last item and otherwise at most about every 30 ms, so
    // 500 quick items produce a few reports rather than 500.
    if (applied == state.total || stopwatch.ElapsedMilliseconds >= 30)
    {
     progress?.Invoke(applied, state.total);
     if (Application.Current is not null)
     {
      // An empty Background-priority dispatch lets pending rendering and input run before more
      // items are applied; it is skipped when no Application exists.
      await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
     }
     stopwatch.Restart();
    }
   }
   // Awaited so exceptions from the precompute task surface here.
   await precomputeTask;
  }

  ApplyReplaceResultTail(result, filesByPath, patterns, savedToDisk, wasCancelled);
 }

 /// <summary>
 /// Shared by ApplyReplaceResultAsync and PrecomputeRedetects; work, total, pre, done, nextIndex
 /// (starting at -1) and degree are all set before the task starts, and pre and done have one slot
 /// per work item.
 /// </summary>
 private sealed class ReplaceApplyWork
 {
  public List<(FileItemViewModel file, GarbeNex.Core.Engine.FileReplaceResult fr, bool hasOrigin)> work = null!;
  public int total;
  public Nullable<PrecomputedRedetect>[] pre = null!;
  public bool[] done = null!;
  public int nextIndex;
  public int degree;
 }

}
