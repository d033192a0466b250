using System;

namespace JaldeZo.Ui.Uninstall;

/// <summary>
/// <see cref="IProgress{T}"/> whose <see cref="Report"/> runs the supplied action
/// synchronously, on the calling thread.
///
/// Why not <c>new Progress&lt;T&gt;(action)</c>: <c>Progress&lt;T&gt;</c> posts to its captured
/// <see cref="System.Threading.SynchronizationContext"/>. A WPF worker thread starts with no
/// context, so <c>Progress&lt;T&gt;</c> falls back to the ThreadPool and the UI callback may land
/// after the awaited operation has already returned — a silent race the moment the workload stops
/// being tiny. The orchestrator serializes reports, so running the handler inline is both simpler
/// and provably ordered.
/// </summary>
public sealed class ActionProgress<T> : IProgress<T> {
  private readonly Action<T> _report;

  public ActionProgress(Action<T> report) {
    // Rejecting null here means Report never has to check, and a bad wiring fails at construction
    // instead of at the first progress update.
    _report = report ?? throw new ArgumentNullException(nameof(report));
  }

  /// <summary>
  /// Runs on the reporting thread; a handler that touches WPF controls must be safe to call from
  /// that thread.
  /// </summary>
  public void Report(T value) => _report(value);
}
