namespace VelriLia.Models;

/// <summary>
/// A local folder with its routing rules, as listed on the rules screen.
/// </summary>
public sealed class MailRuleGroup
{
    public int FolderId { get; init; }
    public string FolderName { get; init; } = string.Empty;
    public IReadOnlyList<MailRoutingRule> Rules { get; init; } = [];
}
