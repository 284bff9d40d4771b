namespace Dalrivel.Contracts.Admin;

/// <summary>Reply for a sign-in attempt, with its state.</summary>
public sealed record TelegramLoginStatus(string State);

/// <summary>Whether Telegram access is available.</summary>
public sealed record TelegramAvailability(bool Available);

/// <summary>A rendered report preview.</summary>
public sealed record TelegramReportPreview(string Text);

/// <summary>Outcome of a test message.</summary>
public sealed record TelegramTestResult(bool Sent);
