namespace VelriLia.Services;

/// <summary>Commands that arrive from outside the window, such as a notification the user activated.</summary>
public static class AppCommands
{
    /// <summary>Opens the message a notification named: account address, folder id and server UID.</summary>
    public static Func<string, string, uint, Task>? OpenNotificationMessageRequested { get; set; }
}
