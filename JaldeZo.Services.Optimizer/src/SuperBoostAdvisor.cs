/*
 * Turns the Super Boost choices a user ticks into a SuperBoostGamerOptions object, and builds the
 * Spanish-language preview shown before anything is applied. BuildPreview pairs each choice's
 * current value, taken from the caller-supplied SuperBoostCurrentValues, with the value Super
 * Boost would set. ToOptions then reads back whichever ids stayed selected. Choice ids are plain
 * strings, so the constants here are the shared vocabulary between the preview, AllIds and the
 * options mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JaldeZo.Core.Models;
namespace JaldeZo.Services.Optimizer
{
    /// <summary>
    /// Registry is called as (key path, value name) and must return display text for that value.
    /// The other three strings are shown as they are, as the current power plan, timer and priority
    /// state.
    /// </summary>
    public sealed record SuperBoostCurrentValues(System.Func<string, string, string> Registry, string PowerPlan, string Timer, string Lasso);
    public static class SuperBoostChoices
    {
        public const string RestorePoint = "restorepoint";
        public const string Timer = "timer";
        public const string Power = "power";
        public const string Lasso = "lasso";
        public const string GameMode = "gamemode";
        public const string Dvr = "dvr";
        public const string Network = "network";
        public const string Standby = "standby";

        // Warning appended to the reversible choices: Super Boost always reverts as a whole block
        // (its own "Revertir Super Boost" button), never choice by choice.
        private const string RevertAll =
            "Se devuelve a su valor anterior con «Revertir Super Boost» (en bloque, no ajuste por ajuste).";

        /// <summary>
        /// These key paths are read only to fill the Game Mode and capture previews. They hold the
        /// same text as the matching SuperBoostRegistryPolicy constants.
        /// </summary>
        private const string GameBar = "HKCU\\Software\\Microsoft\\GameBar";
        private const string GameConfigStore = "HKCU\\System\\GameConfigStore";
        private const string GameDvr = "HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\GameDVR";

        public static SuperBoostGamerOptions ToOptions(IReadOnlyCollection<string> selectedIds, IReadOnlyList<string> gameProcessNames)
        {
            // Matching ignores case, so "TIMER" selects the timer. Unknown ids are ignored and
            // duplicates change nothing.
            bool On(string id) => selectedIds.Contains(id, StringComparer.OrdinalIgnoreCase);
            // All eight arguments are bools passed by position, in an order that differs from
            // AllIds (timer first, restore point last). Reordering the record's parameters would
            // therefore silently swap flags. Example: selecting {"dvr","Standby"} sets only the
            // sixth and seventh positions to true.
            return new SuperBoostGamerOptions(On(Timer), On(Power), On(Lasso), On(Network), On(GameMode), On(Dvr), On(Standby), On(RestorePoint)) { GameProcessNames = gameProcessNames };
        }

        public static GameProfilePreview BuildPreview(SuperBoostCurrentValues now)
        {
            // The network choice covers four values, so their current readings are joined with ";
            // " into one line. They appear in the same order as that choice's proposed-value text.
            string network = string.Join("; ", new[]
            {
                "NetworkThrottlingIndex = " + now.Registry(SuperBoostRegistryPolicy.SystemProfile, "NetworkThrottlingIndex"),
                "SystemResponsiveness = " + now.Registry(SuperBoostRegistryPolicy.SystemProfile, "SystemResponsiveness"),
                "TcpAckFrequency = " + now.Registry(SuperBoostRegistryPolicy.Tcpip, "TcpAckFrequency"),
                "TCPNoDelay = " + now.Registry(SuperBoostRegistryPolicy.Tcpip, "TCPNoDelay"),
            });

            // Entries follow AllIds order. The sixth argument is false exactly for the four
            // choices that also pass a caution text as the seventh. Standby is the only entry
            // whose ninth argument is false, matching its note that it cannot be undone.
            // RestorePoint and Standby show fixed current-value text, since there is nothing to
            // read for them.
            var choices = new List<GameProfileChoice>
            {
                new(RestorePoint, "Crear un punto de restauración de Windows primero", "Guarda un punto de restauración antes de tocar nada.", "No se ha creado", "Se crea un punto de restauración", true, null, "Tarda unos segundos.", true, "El punto queda en Windows; no se borra al revertir."),
                new(Timer, "Temporizador de Windows a 0,5 ms", "Pide a Windows una resolución de reloj más fina.", now.Timer, "0,5 ms mientras Super Boost esté activo", false, "Desde Windows 10 2004 el temporizador es por proceso y Windows 11 lo ignora en ventanas minimizadas; su efecto en juegos no está demostrado.", "Más consumo de CPU y de batería.", true, RevertAll),
                new(Power, "Plan de energía de máximo rendimiento", "Activa el plan Gamer Ultimate: núcleos sin aparcar y sin bajar la frecuencia.", now.PowerPlan, "Gamer Ultimate", true, null, "Más calor, ruido y consumo; en portátiles baja la autonomía.", true, RevertAll),
                new(Lasso, "Prioridad alta y núcleos de rendimiento para el juego", "Sube la prioridad del juego y lo manda a los núcleos de rendimiento.", now.Lasso, "Prioridad Alta y núcleos P activos", false, "Cambiar prioridad y afinidad puede perjudicar a otros programas y la ganancia no está demostrada.", "Puede dar problemas con algunos anticheat o dejar sin recursos a programas en segundo plano.", true, RevertAll),
                new(GameMode, "Modo Juego de Windows activado", "Marca el Modo Juego como activo; en versiones recientes de Windows ya suele estarlo.", "AllowAutoGameMode = " + now.Registry(GameBar, "AllowAutoGameMode"), "AllowAutoGameMode = 1", true, null, null, true, RevertAll),
                new(Dvr, "Apagar la grabación en segundo plano de Xbox Game Bar", "Desactiva la captura automática de clips.", "GameDVR_Enabled = " + now.Registry(GameConfigStore, "GameDVR_Enabled") + "; AppCaptureEnabled = " + now.Registry(GameDvr, "AppCaptureEnabled"), "GameDVR_Enabled = 0; AppCaptureEnabled = 0", true, null, "Pierdes la grabación de clips con Win+G.", true, RevertAll),
                new(Network, "Ajustes de red para juegos", "Cambia 4 valores globales de red y multimedia (y el de cada adaptador).", network, "NetworkThrottlingIndex = 4294967295; SystemResponsiveness = 0; TcpAckFrequency = 1; TCPNoDelay = 1", false, "NetworkThrottlingIndex y SystemResponsiveness no tienen efecto demostrado en juegos, y TcpAckFrequency y TCPNoDelay no afectan a los juegos que usan UDP, que son la mayoría.", "Cambia el comportamiento de todas las conexiones del equipo.", true, RevertAll),
                new(Standby, "Vaciar la memoria en espera", "Libera la lista de espera de la RAM justo al activar.", "No aplica (acción de un solo uso)", "Se vacía la memoria en espera", false, "Esa memoria es el caché que Windows usa para leer más rápido; vaciarla puede causar más lecturas del disco y el beneficio no está demostrado.", "El juego y otros programas pueden tardar más en volver a leer datos del disco.", false, "No se puede deshacer: la memoria liberada no se devuelve."),
            };

            // The closing note restates the block-revert rule and singles out the standby flush as
            // the exception.
            return new GameProfilePreview("Super Boost Gamer", "Estos son los ajustes que Super Boost cambiaría en el equipo. No se aplica nada hasta que confirmes, y solo se aplican los que dejes marcados.", choices, "Super Boost se revierte en bloque con «Revertir Super Boost»: devuelve el plan de energía, el temporizador, el registro y la prioridad a como estaban. Vaciar la memoria en espera no se puede deshacer.");
        }

        /// <summary>
        /// Built once when the type initialises, listing every id in preview order.
        /// </summary>
        public static IReadOnlyList<string> AllIds { get; } = new[] { RestorePoint, Timer, Power, Lasso, GameMode, Dvr, Network, Standby };
    }
}
