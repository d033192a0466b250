using System;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Hardware
{
    /// <summary>
    /// Pure, immutable projection of the DXGI_OUTPUT_DESC1 fields the HDR probe consumes.
    /// Lets the matching/detection logic be unit-tested without touching COM.
    /// </summary>
    internal readonly record struct DxgiOutputDesc1Data(
        string DeviceName,
        bool AttachedToDesktop,
        int ColorSpace);

    /// <summary>
    /// VRR/HDR display capability probe. Every native surface is behind the
    /// <see cref="IDxgiInterop"/> / <see cref="IDisplayConfigSource"/> seams.
    ///
    /// <para><see cref="Probe(Func&lt;string, nint&gt;, Func&lt;nint, bool&gt;)"/> returns one of two labels:
    /// <list type="bullet">
    /// <item><see cref="VrrCapableLabel"/> when <c>IDXGIFactory5.CheckFeatureSupport</c> reports
    /// <c>DXGI_FEATURE_PRESENT_ALLOW_TEARING</c> support.</item>
    /// <item><see cref="VrrNoneLabel"/> on every other path (module / factory / interface query
    /// failed, the feature flag is 0, or the interop threw).</item>
    /// </list></para>
    ///
    /// <para>HDR is not a CheckFeatureSupport axis. It is read from
    /// <c>IDXGIOutput6::GetOutputDesc1</c> via
    /// <see cref="ProbeHdrViaOutput6(nint, string, IDxgiInterop)"/> and from
    /// <see cref="IDisplayConfigSource.TryGetHdrState"/>.</para>
    /// </summary>
    public static class DxgiCapabilityProbe
    {
        /// <summary>Label reported when the system supports variable refresh (tearing allowed).</summary>
        internal const string VrrCapableLabel = "Adaptive-Sync / VRR Capable";

        /// <summary>Label reported when VRR support is absent or could not be confirmed.</summary>
        internal const string VrrNoneLabel = "None";

        /// <summary>DXGI_COLOR_SPACE_RGB_FULL_G2084_NONE_P2020 — the HDR10 colour space.</summary>
        internal const int DxgiColorSpaceRgbFullG2084NoneP2020 = 12;

        /// <summary>DXGI_ERROR_NOT_FOUND (0x887A0002) — ends adapter / output enumeration.</summary>
        private const int DxgiErrorNotFound = unchecked((int)0x887A0002);

        /// <summary>IID of the IDXGIFactory1 COM interface.</summary>
        internal static readonly Guid IidDxgiFactory1 =
            new Guid("770aae78-f26f-4dba-a829-253c83d1b387");

        /// <summary>IID of the IDXGIFactory5 COM interface.</summary>
        internal static readonly Guid IidDxgiFactory5 =
            new Guid("7632e1f5-ee65-4dca-87fd-84cd75f8838d");

        /// <summary>IID of the IDXGIOutput6 COM interface.</summary>
        internal static readonly Guid IidDxgiOutput6 =
            new Guid("068346e8-aaec-4b84-add7-137f513f77a1");

        /// <summary>
        /// Frame probe. Returns <see cref="VrrCapableLabel"/> if the display stack supports
        /// VRR, else <see cref="VrrNoneLabel"/>. The delegates let the caller supply the
        /// module loading and freeing.
        /// </summary>
        public static string Probe(
            Func<string, nint> loadLibrary,
            Func<nint, bool> freeLibrary) =>
            Probe(loadLibrary, freeLibrary, NativeDxgiInterop.Instance);

        /// <summary>
        /// Capability probe returning the HDR and VRR answers together; HDR defaults to false
        /// and VRR to <see cref="VrrNoneLabel"/> on probe failure. VRR comes from
        /// IDXGIFactory5.CheckFeatureSupport(ALLOW_TEARING); HDR from
        /// IDXGIOutput6.GetOutputDesc1 (ColorSpace == G2084/P2020) OR the display-config
        /// HDR state.
        /// </summary>
        public static (bool Hdr, string Vrr) ProbeCapabilities(
            string deviceName,
            Func<string, nint> loadLibrary,
            Func<nint, bool> freeLibrary) =>
            ProbeCapabilities(deviceName, loadLibrary, freeLibrary,
                NativeDxgiInterop.Instance, NativeDisplayConfigSource.Instance);

        /// <summary>
        /// VRR frame-probe core over the interop seam.
        /// Never returns Unknown — defaults to VrrNoneLabel on any probe failure path.
        /// </summary>
        internal static string Probe(
            Func<string, nint> loadLibrary,
            Func<nint, bool> freeLibrary,
            IDxgiInterop interop)
        {
            // Validation sits outside the try, so a null argument surfaces as
            // ArgumentNullException instead of being turned into the "None" label.
            ArgumentNullException.ThrowIfNull(loadLibrary);
            ArgumentNullException.ThrowIfNull(freeLibrary);
            ArgumentNullException.ThrowIfNull(interop);

            // Both handles start at zero so the finally block can tell what was actually acquired
            // and skip the rest.
            nint module = nint.Zero;
            nint factory1 = nint.Zero;
            try
            {
                // dxgi.dll is the canonical source of CreateDXGIFactory1.
                module = loadLibrary("dxgi.dll");
                if (module == nint.Zero ||
                    !interop.TryGetCreateDxgiFactory1(module, out nint pCreateFactory))
                {
                    return VrrNoneLabel;
                }

                // An HRESULT below zero is a failure; a success code with a null pointer is
                // treated the same way.
                int hr = interop.CreateDxgiFactory1(pCreateFactory, in IidDxgiFactory1, out factory1);
                if (hr < 0 || factory1 == nint.Zero)
                {
                    // Factory creation failed; report the sentinel rather than throwing.
                    return VrrNoneLabel;
                }

                // The factory1 reference stays owned here; ProbeAllowTearing only borrows it and
                // releases its own Factory5 query.
                return ProbeAllowTearing(factory1, interop);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Never block — return the sentinel when interop throws for non-fatal reasons.
                return VrrNoneLabel;
            }
            finally
            {
                // Release order matters: the COM factory is released before dxgi.dll is freed,
                // because the factory's code lives in that module.
                ReleaseCom(ref factory1, interop);
                ReleaseModule(module, freeLibrary);
            }
        }

        /// <summary>
        /// Unified capability probe: one CreateDXGIFactory1, one Factory5 query for VRR and one
        /// EnumAdapters1 → EnumOutputs → Output6.GetOutputDesc1 matching loop for HDR.
        ///
        /// <para>HDR is true when the DXGI output whose DeviceName matches
        /// <paramref name="deviceName"/> reports ColorSpace 12 (G2084/P2020), or when the
        /// display-config source reports HDR enabled for that device. VRR is
        /// <see cref="VrrCapableLabel"/> when the Factory5 CheckFeatureSupport result is
        /// non-zero, otherwise <see cref="VrrNoneLabel"/>.</para>
        ///
        /// <para>Every COM pointer opened here is released, also on the exception path.
        /// Non-fatal exceptions are swallowed.</para>
        /// </summary>
        internal static (bool Hdr, string Vrr) ProbeCapabilities(
            string deviceName,
            Func<string, nint> loadLibrary,
            Func<nint, bool> freeLibrary,
            IDxgiInterop dxgiInterop,
            IDisplayConfigSource displayConfig)
        {
            // Null checks run before the try, so they throw to the caller rather than degrading to
            // the default answers.
            ArgumentNullException.ThrowIfNull(loadLibrary);
            ArgumentNullException.ThrowIfNull(freeLibrary);
            ArgumentNullException.ThrowIfNull(dxgiInterop);
            ArgumentNullException.ThrowIfNull(displayConfig);

            bool hdr = false;
            string vrr = VrrNoneLabel;

            nint dxgiModule = nint.Zero;
            nint factory1 = nint.Zero;
            try
            {
                dxgiModule = loadLibrary("dxgi.dll");
                // Short-circuit chain: each step runs only if the previous one succeeded, and
                // pCreateFactory is read only after TryGetCreateDxgiFactory1 returned true.
                if (dxgiModule != nint.Zero &&
                    dxgiInterop.TryGetCreateDxgiFactory1(dxgiModule, out nint pCreateFactory) &&
                    dxgiInterop.CreateDxgiFactory1(pCreateFactory, in IidDxgiFactory1, out factory1) >= 0 &&
                    factory1 != nint.Zero)
                {
                    // Both probes share one factory; if the VRR probe fails it still returns a
                    // label, so the HDR probe always runs after it.
                    vrr = ProbeAllowTearing(factory1, dxgiInterop);
                    hdr = ProbeHdrViaOutput6(factory1, deviceName, dxgiInterop);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Keep the defaults; the finally block still releases the factory and module.
            }
            finally
            {
                // Same order as Probe: factory before module, and runs whether the block
                // succeeded, failed or threw.
                ReleaseCom(ref factory1, dxgiInterop);
                ReleaseModule(dxgiModule, freeLibrary);
            }

            // Display-config HDR state: merged with the DXGI ColorSpace answer via OR —
            // either hit is a sufficient HDR answer.
            bool hdrFromDisplayConfig = false;
            // This path runs even when DXGI loading failed, so HDR can still be reported true with
            // VRR left at "None".
            if (!string.IsNullOrWhiteSpace(deviceName))
            {
                try
                {
                    // A false return means the state is unknown and leaves the flag false; only a
                    // successful read can set it.
                    if (displayConfig.TryGetHdrState(deviceName, out bool isHdrEnabled))
                    {
                        hdrFromDisplayConfig = isHdrEnabled;
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // The DXGI desc1.ColorSpace check above remains the only HDR signal.
                }
            }

            // Either source alone is enough: DXGI colour space 12 or display-config enabled yields
            // true.
            return (hdr || hdrFromDisplayConfig, vrr);
        }

        /// <summary>
        /// CheckFeatureSupport(DXGI_FEATURE_PRESENT_ALLOW_TEARING) via the interop seam.
        /// Returns <see cref="VrrCapableLabel"/> on a non-zero allowTearing result;
        /// <see cref="VrrNoneLabel"/> on any miss (query failure, 0 result, exception).
        /// </summary>
        private static string ProbeAllowTearing(nint factory1, IDxgiInterop interop)
        {
            // Factory5 is a separate COM reference from factory1 and is released here in the
            // finally, not by the caller.
            nint factory5 = nint.Zero;
            try
            {
                // Query IDXGIFactory5 from the IDXGIFactory1 base; ALLOW_TEARING lives on Factory5.
                if (interop.QueryInterface(factory1, in IidDxgiFactory5, out factory5) < 0 ||
                    factory5 == nint.Zero)
                {
                    return VrrNoneLabel;
                }

                // A failed HRESULT or a zero result both count as "not supported".
                return interop.CheckFeatureSupportAllowTearing(factory5, out int allowTearing) >= 0 &&
                       allowTearing != 0
                    ? VrrCapableLabel
                    : VrrNoneLabel;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Never block — return the sentinel when interop throws for non-fatal reasons.
                return VrrNoneLabel;
            }
            finally
            {
                // Runs on every return path, including the early "None" return when the query
                // fails.
                ReleaseCom(ref factory5, interop);
            }
        }

        /// <summary>
        /// IDXGIOutput6::GetOutputDesc1 over every adapter/output pair, matching
        /// DeviceName == <paramref name="deviceName"/> (ignoring case) on outputs attached to
        /// the desktop. The first matching output decides: ColorSpace ==
        /// DXGI_COLOR_SPACE_RGB_FULL_G2084_NONE_P2020 (12) → true, otherwise false.
        /// No match → false. Every queried interface is released in per-iteration finally
        /// blocks.
        /// </summary>
        private static bool ProbeHdrViaOutput6(nint factory1, string deviceName, IDxgiInterop interop)
        {
            // An empty or whitespace name cannot match any output, so enumeration is skipped
            // entirely.
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                return false;
            }

            // Both sides are trimmed and compared ignoring case, so " \\.\DISPLAY1" matches
            // "\\.\display1".
            string normalised = deviceName.Trim();
            uint index = 0;
            while (true)
            {
                nint adapter1 = nint.Zero;
                try
                {
                    int hr = interop.EnumAdapters1(factory1, index, out adapter1);
                    // Not-found is the normal end of the adapter list; any other failure also
                    // stops the search, so later adapters go unexamined.
                    if (hr == DxgiErrorNotFound || hr < 0 || adapter1 == nint.Zero)
                    {
                        break;
                    }

                    // No end condition: the loop only leaves through break on the end of outputs
                    // or through a return on a name match.
                    for (uint outputIndex = 0; ; outputIndex++)
                    {
                        nint output = nint.Zero;
                        nint output6 = nint.Zero;
                        try
                        {
                            // Each enumerated output is a new COM reference, released in this
                            // iteration's finally even on break, continue or return.
                            int outputHr = interop.EnumOutputs(adapter1, outputIndex, out output);
                            if (outputHr == DxgiErrorNotFound || outputHr < 0 || output == nint.Zero)
                            {
                                break;
                            }

                            // Outputs without IDXGIOutput6 are skipped, not treated as an answer;
                            // later outputs are still checked.
                            if (interop.QueryInterface(output, in IidDxgiOutput6, out output6) < 0 ||
                                output6 == nint.Zero)
                            {
                                continue;
                            }

                            // Outputs not attached to the desktop are skipped before the name
                            // comparison, so a detached output with the same name never decides.
                            if (interop.GetOutputDesc1(output6, out DxgiOutputDesc1Data desc) < 0 ||
                                !desc.AttachedToDesktop)
                            {
                                continue;
                            }

                            if (string.Equals(desc.DeviceName.Trim(), normalised,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                // The first matching output decides; a match with any other colour
                                // space returns false without checking further outputs.
                                return desc.ColorSpace == DxgiColorSpaceRgbFullG2084NoneP2020;
                            }
                        }
                        finally
                        {
                            // Output6 is released before the output it was queried from, then the
                            // adapter in the outer finally.
                            ReleaseCom(ref output6, interop);
                            ReleaseCom(ref output, interop);
                        }
                    }
                }
                finally
                {
                    ReleaseCom(ref adapter1, interop);
                }

                // Reached only after every output of this adapter was seen without a match.
                index++;
            }

            return false;
        }

        /// <summary>Releases a COM pointer through the interop seam and zeroes the
        /// reference in place. Best-effort: any non-fatal interop exception is swallowed.</summary>
        private static void ReleaseCom(ref nint ptr, IDxgiInterop interop)
        {
            // The field is cleared before Release, so a later call with the same ref, or a
            // throwing Release, can never free the pointer twice.
            nint local = ptr;
            ptr = nint.Zero;
            if (local == nint.Zero)
            {
                return;
            }

            try
            {
                interop.Release(local);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Best-effort release.
            }
        }

        /// <summary>Frees the dxgi module through the seam on the success and failure paths.
        /// Best-effort: any non-fatal freeLibrary exception is swallowed.</summary>
        private static void ReleaseModule(nint module, Func<nint, bool> freeLibrary)
        {
            if (module == nint.Zero)
            {
                return;
            }

            try
            {
                // The return value is ignored; a failed free leaves the module loaded without
                // changing the probe's answer.
                freeLibrary(module);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Tolerant of environments where FreeLibrary is blocked — the OS reclaims the mapping at process exit anyway.
            }
        }
    }
}
