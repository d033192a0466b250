/*
 * Holds fixed Spanish texts for the two processor-temperature notices and for the sensor-driver
 * help dialog, and builds the dialog body. The title and notices are constants. Build returns the
 * same explanation each time and only adds an opening step about running as administrator when
 * asked.
 */
namespace JaldeZo.Ui.ViewModels;

/// <summary>Textos del aviso del sensor de temperatura de CPU y de las instrucciones
/// del cuadro de diálogo (título y cuerpo).</summary>
public static class CpuSensorHelpText
{
    public const string DialogTitle = "Cómo instalar el controlador PawnIO";
    public const string PawnIoNotice =
        "No disponible: tu equipo necesita el controlador de sensores PawnIO "
        + "(lo instalas tú, es opcional; JaldeZo no lo instala)";
    public const string AdminNotice =
        "No disponible: abre JaldeZo como administrador para leer la temperatura del procesador.";

    /// <summary>
    /// With notElevated true, an administrator paragraph ending in a blank line is placed first;
    /// with false the body starts directly at "Qué es".
    /// </summary>
    public static string Build(bool notElevated) =>
        (notElevated
            ? "Primero: ahora JaldeZo no se ejecuta como administrador. Ciérralo y ábrelo con " +
              "«Ejecutar como administrador»; sin eso Windows no deja leer la temperatura del procesador.\n\n"
            : string.Empty)
        + "Qué es: PawnIO es un controlador de sensores de código abierto que usa la biblioteca " +
          "LibreHardwareMonitor para leer la temperatura del procesador.\n\n" +
          "De dónde se descarga: busca «PawnIO» de sensordev en GitHub y descárgalo solo de esa página oficial del proyecto.\n\n" +
          "Después de instalarlo: reinicia JaldeZo como administrador.\n\n" +
          "Es opcional: sin él JaldeZo funciona igual, pero sin la temperatura del procesador. " +
          "JaldeZo no lo descarga ni lo instala; la decisión es tuya.\n\n" +
          "HWiNFO sí muestra esa temperatura porque trae su propio controlador.";
}
