/*
 * Records for a game profile preview, whose choices pair current and new values with revert notes.
 */
namespace JaldeZo.Core.Models;

public sealed record GameProfileChoice(
    string Id,
    string Title,
    string Description,
    string CurrentValue,
    string NewValue,
    bool SelectedByDefault,
    string? DoubtReason,
    string WhatCanBreak,
    bool RevertsExactly,
    string RevertNote)
{
    /// <summary>
    /// Any non-null reason, even an empty one, marks a choice doubtful.
    /// </summary>
    public bool IsDoubtful => DoubtReason is not null;
}

public sealed record GameProfilePreview(
    string Title,
    string Intro,
    IReadOnlyList<GameProfileChoice> Choices,
    string RevertWarning);
