/*
 * Record pairing a revision string and timestamp with a PageDraft.
 */
using System;

namespace Dalrivel.Contracts.Admin;

/// <summary>
/// Record equality compares Revision, At and Document, using PageDraft's own Equals.
/// </summary>
public sealed record RevisionView(string Revision, DateTimeOffset At, PageDraft Document);
