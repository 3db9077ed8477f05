/*
 * Pairs an error code with a user message and derives display text and an action label from them.
 */
namespace VelriLia.Services;

public sealed record AppError(string Code, string UserMessage)
{
    public string DisplayText => L.F("S1042", Code, UserMessage);
    public string Action { get; init; } = L.Get("S1130");
}
