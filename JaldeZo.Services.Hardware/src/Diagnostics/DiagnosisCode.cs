namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>Stable code of one diagnostic verdict rule — independent of its wording.</summary>
public enum DiagnosisCode
{
    /// <summary>
    /// Values identify verdict rules by name, so renaming or reordering members changes the codes
    /// callers and stored results compare against.
    /// </summary>
    NoData,
    BufferLoss,
    ThreadOverload,
    DeliveryAround1kHz,
    BelowExpected,
    MeetsExpectation,
    XInputProtocolLimit,
    Informative,
    MotionInsufficient,
    DeviceLowRate,

    /// <summary><c>MotionAmbiguous</c>: movement occurred, but the measurement of it is ambiguous.</summary>
    MotionAmbiguous,

    /// <summary><c>AbsolutePosition</c>: an absolute-position source (tablet/touch) reported motion.</summary>
    AbsolutePosition,

    /// <summary><c>MultipleInterfaces</c>: more than one interface of the same VID/PID.</summary>
    MultipleInterfaces,

    /// <summary><c>BackgroundInputLimited</c>: the background message-only receiver is limited in what it receives.</summary>
    BackgroundInputLimited,

    /// <summary><c>CursorPositionMatters</c>: the cursor position affected the measurement.</summary>
    CursorPositionMatters,

    /// <summary><c>HostsAgree</c>: both receivers counted the device alike.</summary>
    HostsAgree,

    /// <summary><c>HostComparisonInconclusive</c>: the comparison between both receivers gives no clear conclusion.</summary>
    HostComparisonInconclusive,
}
