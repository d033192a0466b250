namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>Which Raw Input <b>window host</b> the polling probe uses (see <see cref="RawInputHostMode"/>).</summary>
public enum ProbeHost
{
    /// <summary>Message-only window in a background worker — what the old polling probe did; the default without <c>--diag</c>.</summary>
    Message,

    /// <summary>Visible own window in the foreground (no <c>INPUTSINK</c>) — what the current Buffer+Single application does.</summary>
    Window,

    /// <summary>Both receivers at the same time — <see cref="ProbeHost.Message"/> runs in a <b>child process</b>, because Raw Input
    /// allows a single window per device class and process. The default when <c>--diag</c> is active and <c>--host</c> is missing.</summary>
    Both,
}
