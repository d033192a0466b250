namespace JaldeZo.Services.Hardware;

/// <summary>
/// How the polling probe hosts its <c>WM_INPUT</c> receiver:
/// <list type="bullet">
/// <item><description><see cref="MessageOnlySink"/> — message-only window <i>without owner and without show</i> on a
/// background worker (the old layout).</description></item>
/// <item><description><see cref="VisibleWindow"/> — <b>visible</b> own window in the foreground (the model of the current
/// Buffer+Single application).</description></item>
/// </list>
/// </summary>
public enum RawInputHostMode
{
    /// <summary>
    /// MessageOnlySink and VisibleWindow map to the probe hosts Message and Window; Both runs one
    /// of each, in separate processes.
    /// </summary>
    MessageOnlySink,
    VisibleWindow,
}
