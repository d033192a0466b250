/*
 * Reads the processor-core records from Windows into an unmanaged buffer and splits their affinity
 * masks into performance and efficiency sets by each record's efficiency class. A first call gets
 * the buffer size, a second call fills the buffer, and the loop then walks the records using the
 * size each one reports. A non-Windows host, a zero size, a failed call, an exception, a single
 * efficiency class or zero performance cores each produce a flat topology in which every logical
 * processor counts as performance.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Lee la topología real de cores desde Windows (GetLogicalProcessorInformationEx) para separar cores de
/// rendimiento y eficiencia en equipos híbridos.
/// Si la consulta no está disponible o el sistema es homogéneo, devuelve topología plana.
/// </summary>
public sealed class WindowsCpuTopologyProvider : ICpuTopologyProvider
{
    private const int RelationProcessorCore = 0;

    [DllImport("kernel32.dll", EntryPoint = "GetLogicalProcessorInformationEx", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationshipType, IntPtr buffer, ref uint returnedLength);

    /// <inheritdoc />
    public CpuTopologyInfo GetCpuTopology()
    {
        var logical = Math.Max(1, Environment.ProcessorCount);
        // With 8 logical processors this gives (1L << 8) - 1 = 255. At 64 or more, C# masks the
        // shift count to 6 bits, so 1L << 64 would give 1 and the mask would become 0; that is why
        // all bits are set (-1) instead.
        var allMask = logical >= 64 ? -1L : (1L << logical) - 1L;

        if (!OperatingSystem.IsWindows())
        {
            return new CpuTopologyInfo
            {
                TotalLogicalCores = logical,
                PerformanceCoreCount = logical,
                EfficiencyCoreCount = 0,
                PerformanceCoreMask = allMask,
                EfficiencyCoreMask = 0,
                AllCoresMask = allMask
            };
        }

        try
        {
            uint length = 0;
            // With a null buffer and a zero length, the call fails by design and only writes the
            // required byte count into length, so its return value is ignored.
            GetLogicalProcessorInformationEx(RelationProcessorCore, IntPtr.Zero, ref length);
            if (length == 0)
            {
                return CreateHomogeneousTopology(logical, allMask);
            }

            // The finally block frees this buffer on every exit path, including the early return
            // after a failed second call.
            var buffer = Marshal.AllocHGlobal((int)length);
            try
            {
                if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length))
                {
                    return CreateHomogeneousTopology(logical, allMask);
                }

                long performanceMask = 0;
                long efficiencyMask = 0;
                var performanceCores = 0;
                var efficiencyCores = 0;
                var distinctClasses = new HashSet<byte>();

                // SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX por registro:
                //   +0   Relationship            (int32)
                //   +4   Size                    (uint32)
                //   +8   Processor.Flags         (uint8)
                //   +9   Processor.EfficiencyClass (uint8)   -> la especifica Windows en cada entrada
                //   +32  Processor.GroupMask[0].Mask (KAFFINITY, 64 bits)
                var offset = 0;
                while (offset < (long)length)
                {
                    // The records vary in length, so each step advances by the record's own Size
                    // field. A size of zero or less stops the loop, because otherwise the offset
                    // would never move forward.
                    var recordSize = Marshal.ReadInt32(buffer, offset + 4);
                    if (recordSize <= 0) { break; }

                    var efficiencyClass = Marshal.ReadByte(buffer, offset + 9);
                    distinctClasses.Add(efficiencyClass);

                    // Only the first group's affinity mask is read. PopCount turns it into the
                    // number of logical processors, so a mask of 0b1100 counts as 2.
                    var mask = Marshal.ReadInt64(buffer, offset + 32);
                    var logicalCount = BitOperations.PopCount((ulong)mask);

                    // Any class above 0 counts as performance. For example, a record with class 1
                    // and mask 0b11 adds 3 to performanceMask and 2 to performanceCores, while
                    // class 0 goes to efficiency.
                    if (efficiencyClass > 0)
                    {
                        performanceMask |= mask;
                        performanceCores += logicalCount;
                    }
                    else
                    {
                        efficiencyMask |= mask;
                        efficiencyCores += logicalCount;
                    }

                    offset += recordSize;
                }

                // A single distinct class means every core is the same kind. Zero performance
                // cores would leave no cores to prefer.
                if (distinctClasses.Count <= 1 || performanceCores == 0)
                {
                    return CreateHomogeneousTopology(logical, allMask);
                }

                return new CpuTopologyInfo
                {
                    TotalLogicalCores = logical,
                    PerformanceCoreCount = performanceCores,
                    EfficiencyCoreCount = efficiencyCores,
                    PerformanceCoreMask = performanceMask,
                    EfficiencyCoreMask = efficiencyMask,
                    AllCoresMask = allMask
                };
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            return CreateHomogeneousTopology(logical, allMask);
        }
    }

    /// <summary>
    /// Topología homogénea por defecto: todos los cores se tratan como rendimiento (fallback conservador y seguro).
    /// </summary>
    private static CpuTopologyInfo CreateHomogeneousTopology(int logicalProcessors, long allCoresMask)
    {
        return new CpuTopologyInfo
        {
            TotalLogicalCores = logicalProcessors,
            PerformanceCoreCount = logicalProcessors,
            EfficiencyCoreCount = 0,
            PerformanceCoreMask = allCoresMask,
            EfficiencyCoreMask = 0,
            AllCoresMask = allCoresMask
        };
    }
}
