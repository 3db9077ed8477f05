namespace VelriLia.Models;

/// <summary>Ties an assistant reply to the account that asked for it.</summary>
public readonly record struct AssistantChatGuard(string owner);
