namespace JaldeZo.Ui.Uninstall;

/// <summary>Desenlace de <see cref="IUninstallPurgeRunner.RunAsync"/> con el texto para la persona.</summary>
public sealed record UninstallPurgeOutcome(UninstallPurgeStatus Status, string Message);
