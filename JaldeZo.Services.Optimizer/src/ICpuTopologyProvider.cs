using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>Topología de cores de la CPU (rendimiento/eficiencia).</summary>
public interface ICpuTopologyProvider
{
    /// <summary>Topología actual; plana si el equipo no es híbrido o no se pudo leer.</summary>
    CpuTopologyInfo GetCpuTopology();
}
