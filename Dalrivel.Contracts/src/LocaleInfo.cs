namespace Dalrivel.Contracts;
/// <summary>Requested and resolved UI locale.</summary>
public sealed record LocaleInfo(string RequestedLocale,string ResolvedLocale);
