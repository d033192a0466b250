/*
 * One config-file edit: its file, section, key, new and previous values, and engine.
 */
namespace JaldeZo.Core.Models;

public sealed record GameConfigTweakDefinition(
    string TweakId,
    string TargetFileRelativePath,
    string Section,
    string Key,
    string Value,
    string PreviousValue,
    string Description,
    GameEngineType Engine);
