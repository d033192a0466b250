namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// One access entry of a file or folder ACL: who, which rights, allow or deny, and whether it
/// only applies to children (inherit-only) rather than to the object itself.
/// </summary>
public sealed record PathAccessEntry(string Sid, PathRights Rights, bool IsAllow, bool IsInheritOnly);
