using System.IO;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// Agrupa los procesos en programas (union-find), para que cada programa se decida y se cierre como UNO:
///
///   1. Árbol de procesos (PPID): un hijo se une a su padre si el padre está en la lista, no es un
///      componente de plataforma y no arrancó después del hijo (un tiempo desconocido no impide la unión).
///   2. Carpeta de instalación: los procesos con la misma clave de carpeta (o, sin ella, con el mismo
///      ProgramKey) se unen.
///   3. Componentes huérfanos: un componente de plataforma sin padre en la lista se une al programa
///      que nombra en su línea de órdenes (`--webview-exe-name=` o la familia de su carpeta o paquete).
///
/// El nombre del programa sale de su proceso principal.
/// </summary>
internal static class ZeroModeAppGrouper
{
    /// <summary>
    /// Categorías cuya decisión (conservar o cerrar) se puede elegir y recordar. La usan la vista y el motor.
    /// </summary>
    public static bool AcceptsChoice(ZeroModeCategory category)
        => Array.IndexOf(ChoiceCategories, category) >= 0;

    /// <summary>Un programa está protegido si lo está alguno de sus miembros que no son componentes de
    /// plataforma, o si solo tiene componentes de plataforma.</summary>
    public static bool IsAppProtected(IEnumerable<ClassifiedProcess> members)
    {
        // Platform components are left out so that a helper like a web view host never decides for
        // the program; a group made only of them counts as protected and is kept.
        var relevant = members.Where(c => c.Category != ZeroModeCategory.PlatformComponent).ToList();
        return relevant.Count == 0 || relevant.Any(c => c.IsProtected);
    }

    /// <summary>
    /// Devuelve la lista en el mismo orden, con la clave y el nombre del programa de cada proceso y
    /// la decisión del programa (elección guardada o protección) aplicada a sus miembros.
    /// </summary>
    public static IReadOnlyList<ClassifiedProcess> Assign(
        IReadOnlyList<ClassifiedProcess> list,
        IReadOnlyDictionary<string, bool>? overrides)
    {
        // Each index starts as its own set; the three passes below only merge sets, so their order
        // changes which processes end up together, never which are dropped.
        int[] root = Enumerable.Range(0, list.Count).ToArray();
        UnionByTree(list, root);
        UnionByFolder(list, root);
        // Runs last because it only takes components that are still alone after the tree and
        // folder passes.
        UnionOrphanComponents(list, root);

        var result = new ClassifiedProcess[list.Count];
        // Grouping by Find also flattens paths, and because Union keeps the smaller index as root,
        // each group is visited in ascending index order.
        foreach (var group in Enumerable.Range(0, list.Count).GroupBy(i => Find(root, i)))
        {
            var members = group.Select(i => list[i]).ToList();
            var main = PickMain(members);
            string name = ZeroModeAppNames.Display(main.Process.ExecutablePath, main.Process.Name);
            // Finish returns members in the same order they came in, which the index walk below
            // relies on to put each result back at its original position.
            var finished = Finish(members, main, name, overrides);
            int k = 0;
            foreach (int i in group)
            {
                result[i] = finished[k++];
            }
        }

        return result;
    }

    private static List<ClassifiedProcess> Finish(
        List<ClassifiedProcess> members, ClassifiedProcess main, string name,
        IReadOnlyDictionary<string, bool>? overrides)
    {
        string appKey = main.ProgramKey;
        // Con un miembro bloqueado o dinámico no se aplica la elección guardada.
        bool hasLocked = members.Any(c => c.IsLocked);
        bool hasDynamic = members.Any(c => c.IsDynamic);
        // This protection-based default is used whenever no saved choice applies.
        bool keep = IsAppProtected(members);
        string? choiceNote = null;
        if (!hasLocked && !hasDynamic && AcceptsChoice(main.Category) && overrides is not null)
        {
            if (FindChoice(members, appKey, overrides) is bool continueRunning)
            {
                keep = continueRunning;
                choiceNote = continueRunning
                    ? " (elegiste conservarlo en una sesión anterior)."
                    : " (elegiste cerrarlo en una sesión anterior).";
            }
        }

        // Multi is true for groups of two or more; a single process keeps its own protection flag
        // unless a saved choice changes it.
        return members.Select(
            c => Update(c, main, appKey, name, keep, choiceNote, members.Count > 1)).ToList();
    }

    /// <summary>
    /// Pasa al miembro la clave y el nombre del programa. Los componentes de plataforma y los bloqueados
    /// no reciben más; el principal toma la elección guardada, y el resto hereda la decisión del programa.
    /// </summary>
    private static ClassifiedProcess Update(
        ClassifiedProcess member, ClassifiedProcess main, string appKey, string name,
        bool keep, string? choiceNote, bool multi)
    {
        var updated = member with { AppKey = appKey, AppName = name };
        // Platform components and locked members keep their own flags even when the program is
        // kept or closed.
        if (member.Category == ZeroModeCategory.PlatformComponent || member.IsLocked)
        {
            return updated;
        }

        if (ReferenceEquals(member, main))
        {
            // The main process only changes when a saved choice exists; otherwise its own
            // classification stands.
            return choiceNote is null
                ? updated
                : updated with { IsProtected = keep, Reason = member.Reason.TrimEnd('.') + choiceNote };
        }

        if (keep)
        {
            return updated with { IsProtected = true, Reason = "Parte de " + name + " (conservada)." };
        }

        // In a group, a non-kept member loses any protection it had alone so the whole program
        // closes as one; a lone process is left as it was.
        return multi ? updated with { IsProtected = false } : updated;
    }

    /// <summary>
    /// Elección guardada: la del programa; si no hay, la de las claves de sus miembros (basta una que
    /// diga conservar).
    /// </summary>
    private static bool? FindChoice(
        List<ClassifiedProcess> members, string appKey, IReadOnlyDictionary<string, bool> overrides)
    {
        // The program's own key wins over its members' keys.
        if (overrides.TryGetValue(appKey, out bool continueRunning))
        {
            return continueRunning;
        }

        var votes = members.Select(c => c.ProgramKey)
                           .Distinct()
                           .Where(overrides.ContainsKey)
                           .Select(k => overrides[k])
                           .ToList();
        // Null when no member key is saved either; one saved "keep" among several outweighs any
        // number of saved "close" votes.
        return votes.Count == 0 ? null : votes.Any(v => v);
    }

    /// <summary>
    /// El proceso principal del programa: entre los que no cuelgan de otro miembro, gana el que tiene
    /// ventana visible, luego el más antiguo, después la ruta y por último el PID.
    /// </summary>
    private static ClassifiedProcess PickMain(List<ClassifiedProcess> members)
    {
        // Los componentes de plataforma solo cuentan si el programa no tiene otros miembros.
        var pids = members.Select(c => c.Process.ProcessId).ToHashSet();
        var considerable = members.Where(c => c.Category != ZeroModeCategory.PlatformComponent).ToList();
        // Falls back to every member when the group holds only platform components, so a main is
        // always found.
        var pool = considerable.Count > 0 ? considerable : members;
        // A root is a member whose parent is not in the group; with a PID cycle there may be none,
        // and then the whole pool is used.
        var roots = pool.Where(c => !pids.Contains(c.Process.ParentProcessId)).ToList();
        return (roots.Count > 0 ? roots : pool)
            .OrderByDescending(c => c.Process.HasVisibleWindow)
            .ThenBy(c => c.Process.StartTimeUtc)
            .ThenBy(c => c.Process.ExecutablePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Process.ProcessId)
            .First();
    }

    /// <summary>
    /// Une un proceso con su padre si el hijo puede agruparse, el padre está en la lista, no es un
    /// componente de plataforma y no arrancó después del hijo.
    /// </summary>
    private static void UnionByTree(IReadOnlyList<ClassifiedProcess> list, int[] root)
    {
        var byPid = new Dictionary<int, int>();
        for (int i = 0; i < list.Count; i++)
        {
            // TryAdd keeps the first index for a repeated PID, so later duplicates never become
            // parents.
            byPid.TryAdd(list[i].Process.ProcessId, i);
        }

        for (int i = 0; i < list.Count; i++)
        {
            var child = list[i];
            // Parent != i stops a process listed as its own parent from joining itself.
            if (CanJoin(child) && byPid.TryGetValue(child.Process.ParentProcessId, out int parent) && parent != i)
            {
                var parentProcess = list[parent];
                // An unknown start time (DateTime.MinValue) on either side counts as older, so
                // missing data never blocks the join.
                bool parentIsOlder = parentProcess.Process.StartTimeUtc == DateTime.MinValue
                                     || child.Process.StartTimeUtc == DateTime.MinValue
                                     || parentProcess.Process.StartTimeUtc <= child.Process.StartTimeUtc;
                // A child process whose PID was reused is not taken in: the parent must have
                // started before it.
                if (parentProcess.Category != ZeroModeCategory.PlatformComponent && parentIsOlder)
                {
                    Union(root, i, parent);
                }
            }
        }
    }

    /// <summary>
    /// Une los procesos con la misma clave de carpeta de instalación. Las carpetas base compartidas
    /// no dan clave, así que no mezclan programas ajenos.
    /// </summary>
    private static void UnionByFolder(IReadOnlyList<ClassifiedProcess> list, int[] root)
    {
        var firstInFolder = new Dictionary<string, int>();
        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            if (!CanJoin(c))
            {
                continue;
            }

            // Components are left for UnionOrphanComponents, so a shared runtime folder cannot
            // bind unrelated programs.
            if (c.Category == ZeroModeCategory.PlatformComponent)
            {
                continue;
            }

            // Sin clave de carpeta se agrupa por ProgramKey, salvo las claves por PID.
            string? key = ZeroModeAppNames.FolderKey(c.Process.ExecutablePath)
                          ?? (c.ProgramKey.StartsWith("pid:", StringComparison.Ordinal) ? null : "exe:" + c.ProgramKey);
            if (key is null)
            {
                continue;
            }

            // The first process with a key becomes the anchor; each later one merges with it.
            if (firstInFolder.TryAdd(key, i))
            {
                continue;
            }

            Union(root, i, firstInFolder[key]);
        }
    }

    /// <summary>
    /// Un componente de plataforma con argumentos, sin padre en la lista y todavía solo, se une al
    /// programa más antiguo que nombra en su línea de órdenes.
    /// </summary>
    private static void UnionOrphanComponents(IReadOnlyList<ClassifiedProcess> list, int[] root)
    {
        var pids = list.Select(c => c.Process.ProcessId).ToHashSet();
        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];
            if (p.Category != ZeroModeCategory.PlatformComponent || p.Process.Arguments.Length == 0
                || pids.Contains(p.Process.ParentProcessId) || Find(root, i) != i)
            {
                continue;
            }

            // Ordering by start time makes the oldest naming program the owner; ties keep index
            // order since OrderBy is stable.
            int owner = Enumerable.Range(0, list.Count)
                                  .Where(j => j != i && Owns(list[j], p.Process.Arguments))
                                  .OrderBy(j => list[j].Process.StartTimeUtc)
                                  .DefaultIfEmpty(-1)
                                  .First();
            if (owner >= 0)
            {
                Union(root, i, owner);
            }
        }
    }

    /// <summary>
    /// `candidate` es dueño de la línea de órdenes si esta nombra su exe con `--webview-exe-name=` o
    /// contiene la familia de su carpeta de instalación (al menos 4 caracteres).
    /// </summary>
    private static bool Owns(ClassifiedProcess candidate, string args)
    {
        if (!CanJoin(candidate) || candidate.Category == ZeroModeCategory.PlatformComponent)
        {
            return false;
        }

        string leaf = Path.GetFileName(candidate.Process.ExecutablePath);
        // An empty file name is skipped, since the bare flag would otherwise match any web view
        // helper.
        if (leaf.Length > 0 && args.Contains("--webview-exe-name=" + leaf, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string? folder = ZeroModeAppNames.FolderKey(candidate.Process.ExecutablePath);
        // Drops the scope prefix: "wa:contoso.app_8wekyb" gives stem "contoso.app_8wekyb" and
        // family "contoso.app".
        string stem = folder?.Substring(folder.IndexOf(':') + 1) ?? string.Empty;
        int underscore = stem.IndexOf('_');
        string family = underscore > 0 ? stem[..underscore] : stem;
        // Families under 4 characters are ignored because short text shows up by chance in many
        // command lines.
        return family.Length >= 4 && args.Contains(family, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Solo se agrupan los procesos no bloqueados de las categorías absorbibles.
    /// </summary>
    private static bool CanJoin(ClassifiedProcess c)
        => !c.IsLocked && Array.IndexOf(Absorbable, c.Category) >= 0;

    /// <summary>
    /// Raíz del conjunto en union-find; los caminos se acortan por mitades (path halving).
    /// </summary>
    private static int Find(int[] root, int i)
    {
        while (root[i] != i)
        {
            // Halving: each visited node is pointed to its grandparent, so later lookups take
            // fewer steps.
            root[i] = root[root[i]];
            i = root[i];
        }

        return i;
    }

    /// <summary>
    /// Une los conjuntos de los dos índices; la raíz queda en el índice menor.
    /// </summary>
    private static void Union(int[] root, int a, int b)
    {
        int rootA = Find(root, a);
        int rootB = Find(root, b);
        if (rootA != rootB)
        {
            // Keeping the lower index as root makes results independent of the order of merges.
            root[Math.Max(rootA, rootB)] = Math.Min(rootA, rootB);
        }
    }

    /// <summary>Categorías que pueden formar parte de un grupo.</summary>
    private static readonly ZeroModeCategory[] Absorbable =
    [
        ZeroModeCategory.UserProgram,
        ZeroModeCategory.GameLauncher,
        ZeroModeCategory.CloudSync,
        ZeroModeCategory.PlatformComponent
    ];

    /// <summary>Categorías cuya decisión se puede elegir.</summary>
    private static readonly ZeroModeCategory[] ChoiceCategories =
    [
        ZeroModeCategory.UserProgram,
        ZeroModeCategory.GameLauncher,
        ZeroModeCategory.CloudSync
    ];
}
