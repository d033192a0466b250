using System.Net;
using System.Runtime.InteropServices;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Security;

/// <summary>
/// Conexiones TCP IPv4 de cada proceso, leídas de la tabla del sistema con GetExtendedTcpTable
/// (solo Windows; en otro sistema o si la consulta falla, la tabla queda vacía).
/// </summary>
internal static class TcpConnectionTable
{
    private const int AddressFamilyInet = 2;
    private const int TcpTableOwnerPidAll = 5;
    private const int RowSize = 24;

    private static readonly string[] States =
    [
        "UNKNOWN", "CLOSED", "LISTEN", "SYN_SENT", "SYN_RCVD", "ESTABLISHED", "FIN_WAIT1",
        "FIN_WAIT2", "CLOSE_WAIT", "CLOSING", "LAST_ACK", "TIME_WAIT", "DELETE_TCB",
    ];

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, [MarshalAs(UnmanagedType.Bool)] bool bOrder, int ulAf, int tableClass, uint reserved);

    /// <summary>Conexiones agrupadas por PID propietario.</summary>
    public static Dictionary<int, List<NetworkConnectionInfo>> ByProcess()
    {
        var byProcess = new Dictionary<int, List<NetworkConnectionInfo>>();
        if (!OperatingSystem.IsWindows())
        {
            return byProcess;
        }

        int size = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AddressFamilyInet, TcpTableOwnerPidAll, 0);
        // Margen por si la tabla crece entre la consulta del tamaño y la lectura.
        size += 64 * RowSize;
        IntPtr buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(buffer, ref size, false, AddressFamilyInet, TcpTableOwnerPidAll, 0) != 0)
            {
                return byProcess;
            }

            int count = Marshal.ReadInt32(buffer);
            for (int i = 0; i < count; i++)
            {
                IntPtr row = buffer + 4 + (i * RowSize);
                int state = Marshal.ReadInt32(row);
                int processId = Marshal.ReadInt32(row, 20);
                var connection = new NetworkConnectionInfo(
                    Address(row, 4), Port(row, 8), Address(row, 12), Port(row, 16), "TCP",
                    state > 0 && state < States.Length ? States[state] : States[0]);

                if (!byProcess.TryGetValue(processId, out List<NetworkConnectionInfo>? list))
                {
                    byProcess[processId] = list = [];
                }

                list.Add(connection);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return byProcess;
    }

    private static string Address(IntPtr row, int offset)
        => new IPAddress((uint)Marshal.ReadInt32(row, offset)).ToString();

    /// <summary>El puerto ocupa los 16 bits bajos en orden de red.</summary>
    private static int Port(IntPtr row, int offset)
    {
        int value = Marshal.ReadInt32(row, offset);
        return ((value & 0xFF) << 8) | ((value >> 8) & 0xFF);
    }
}
