using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware
{
    /// <summary>
    /// Immutable raw display snapshot captured from native monitor-enumeration calls. Lets
    /// every downstream derivation (device-name / resolution / Hz / HDR / output aggregation)
    /// be unit-tested without any Win32 dependency.
    /// </summary>
    public record RawDisplayDeviceMode(
        string DeviceName,
        string FriendlyName,
        int Width,
        int Height,
        double CurrentHz,
        double MaxHz,
        int BitsPerPixel,
        bool IsPrimary,
        bool IsHdr,
        string VrrTech);

    /// <summary>
    /// Async <see cref="IDisplayTelemetryService"/> implementation that delegates monitor
    /// enumeration to an <see cref="IDisplayNativeSource"/> (by default
    /// <see cref="Win32DisplayNativeSource"/>). Async query methods run the synchronous native
    /// enumeration on a background <see cref="Task.Run(Action, CancellationToken)"/> thread,
    /// with a cancellation check before it starts.
    /// </summary>
    public sealed class DisplayTelemetryService : IDisplayTelemetryService
    {
        private readonly IDisplayNativeSource _nativeSource;

        /// <summary>
        /// A null source falls back to the Win32 implementation, so callers and tests may pass
        /// their own source or nothing.
        /// </summary>
        public DisplayTelemetryService(IDisplayNativeSource? nativeSource = null)
        {
            _nativeSource = nativeSource ?? new Win32DisplayNativeSource();
        }

        public async Task<IReadOnlyList<DisplayTelemetryInfo>> GetActiveDisplaysAsync(CancellationToken ct = default)
        {
            // Checked before Task.Run so an already-cancelled token throws without queuing work;
            // once enumeration starts it runs to completion.
            ct.ThrowIfCancellationRequested();

            // The native enumeration is synchronous and blocking, so it runs on a pool thread;
            // ConfigureAwait(false) avoids returning to the caller's context.
            IReadOnlyList<RawDisplayDeviceMode> raw = await Task.Run(() => _nativeSource.EnumerateDisplays(), ct).ConfigureAwait(false);

            var result = new List<DisplayTelemetryInfo>(raw.Count);
            for (int i = 0; i < raw.Count; i++)
            {
                RawDisplayDeviceMode snapshot = raw[i];
                // Field order differs between the two types: IsPrimary moves from before IsHdr to
                // last, so a positional swap here would misassign the booleans silently.
                result.Add(new DisplayTelemetryInfo(
                    snapshot.DeviceName,
                    snapshot.FriendlyName,
                    snapshot.Width,
                    snapshot.Height,
                    snapshot.CurrentHz,
                    snapshot.MaxHz,
                    snapshot.BitsPerPixel,
                    snapshot.IsHdr,
                    snapshot.VrrTech,
                    snapshot.IsPrimary));
            }

            return result;
        }

        /// <summary>
        /// Returns null only when no display is enumerated; otherwise always returns some display,
        /// even if none is marked primary.
        /// </summary>
        public async Task<DisplayTelemetryInfo?> GetPrimaryDisplayAsync(CancellationToken ct = default)
        {
            IReadOnlyList<DisplayTelemetryInfo> displays = await GetActiveDisplaysAsync(ct).ConfigureAwait(false);
            if (displays.Count == 0)
            {
                return null;
            }

            for (int i = 0; i < displays.Count; i++)
            {
                if (displays[i].IsPrimary)
                {
                    return displays[i];
                }
            }

            // No display flagged primary: the first enumerated one stands in, so callers get a
            // monitor whenever any exists.
            return displays[0];
        }
    }
}
