/*
 * Four log severities, declared from Error (0) through Debug (3).
 */
namespace Dalrivel.Core;

public enum LogLevel { Error, Warning, Info, Debug }
