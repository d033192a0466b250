/*
 * Turns adapter advanced properties and a registry state into a fixed list of eight display items
 * describing network tweaks. The first five items come from the property dictionary through Off,
 * and the last three come from the nullable flags on GamingRegistryState. Each item gets a Spanish
 * label, category and description, and its status text is picked from an applied/not-applied pair.
 * The list order is the order written here.
 */
using JaldeZo.Core.Models;
namespace JaldeZo.Services.Network;
internal static class NetworkTweakReportBuilder
{
  public static IReadOnlyList<NetworkTweakItem> Build(IReadOnlyDictionary<string,string> props,GamingRegistryState state)
  {
    // Each tweak checks several alternative property names, because drivers name the same setting
    // differently. Off is true only if every key that is present has a disabled value, so
    // {"*EEE":"0","AdvancedEEE":"1"} gives eee false. If none of the keys exist, All on an empty
    // sequence returns true and the tweak is reported as applied.
    bool eee=Off(props,"*EEE","EnableGreenEthernet","AdvancedEEE"),power=Off(props,"PowerSavingMode","GigaLite"),moderation=Off(props,"*InterruptModeration"),flow=Off(props,"*FlowControl"),offload=Off(props,"*LsoV2IPv4","*LsoV2IPv6");
    return new List<NetworkTweakItem>{
      Item("Ethernet Ecológico (Green Ethernet & EEE)","Ahorro de Energía","Evita que la tarjeta reduzca la potencia o entre en micro-reposo, previniendo latencia y pérdida de paquetes.",eee,"Desactivado (Óptimo Rendimiento)","Activo (Puede causar lag)"),
      Item("Power Saving Mode & Gigabit Lite","Ahorro de Energía","Impide que el controlador baje la velocidad del puerto a 100/10 Mbps o apague el chip para ahorrar luz.",power,"Desactivado (100% Potencia)","Activo (Restringe velocidad)"),
      Item("Moderación de Interrupciones (Interrupt Moderation)","Latencia Gaming","Desactiva la cola de espera de paquetes del hardware de red para entrega inmediata a la CPU.",moderation,"Desactivado (Latencia Mínima)","Activado (Agrupa paquetes)"),
      Item("Control de Flujo (Flow Control)","Latencia Gaming","Elimina las órdenes de pausa artificiales de tráfico en routers domésticos que causan micro-tirones.",flow,"Desactivado (Sin pausas)","Activado"),
      Item("Descarga de Gran Envío (Large Send Offload - LSO)","Estabilidad de Paquetes","Previene la fragmentación de búfer en juegos que produce picos de ping (Jitter) y paquetes desordenados.",offload,"Desactivado (Anti-Jitter)","Activado"),
      RegistryItem("Pila TCP Windows & Prioridad Multimedia / Juegos","Sistema Operativo","NetworkThrottlingIndex en 0xFFFFFFFF (sin estrangulamiento de red) y SystemResponsiveness en 0.",state.TcpProfile,"Optimizado (Gaming Profile)","Valores predeterminados de Windows"),
      RegistryItem("Algoritmo de Nagle (TcpAckFrequency)","Latencia Gaming","Confirma cada paquete TCP de inmediato en el adaptador activo, sin esperar a agrupar ACKs.",state.Nagle,"Desactivado (ACK inmediato)","Activo (ACK retrasado)"),
      RegistryItem("Reserva de Ancho de Banda QoS (NonBestEffortLimit)","Ancho de Banda","Establece a 0 el límite reservado por la política QoS de Windows.",state.Qos,"0% Reservado por política","Sin política aplicada")
    };
  }
  private static bool Off(IReadOnlyDictionary<string,string> props,params string[] keywords)=>keywords.Where(props.ContainsKey).All(k=>IsDisabled(props[k]));
  /// <summary>
  /// The value is trimmed and lower-cased (invariant culture) before matching, so " OFF " counts as
  /// disabled. Null becomes empty, which matches none of the four words, so it is not disabled.
  /// </summary>
  public static bool IsDisabled(string? value)=>(value??string.Empty).Trim().ToLowerInvariant() is "0"or"off"or"disabled"or"desactivado";
  private static NetworkTweakItem Item(string name,string category,string description,bool applied,string on,string off)=>new(){Name=name,Category=category,Description=description,IsApplied=applied,StatusText=applied?on:off};
  /// <summary>
  /// A null state means the registry could not be read: IsApplied is false and the text says it
  /// cannot be verified. Only true selects the "on" text.
  /// </summary>
  private static NetworkTweakItem RegistryItem(string name,string category,string description,bool? state,string on,string off)=>new(){Name=name,Category=category,Description=description,IsApplied=state==true,StatusText=state is null?"No verificable (sin acceso al registro)":state==true?on:off};
}
