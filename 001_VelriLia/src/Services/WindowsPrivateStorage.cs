/*
 * Places a directory under a protected ACL that grants full control only to the current user,
 * SYSTEM and Administrators. The target must lie strictly inside the allowed root, and no
 * directory from the target up to and including the root may be a reparse point. A missing
 * directory is created with the ACL, and an existing one has its ACL replaced.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace VelriLia.Services;

/// <summary>
/// Applies a protected current-user ACL. Stored session keys can still be read
/// by administrators, but other local users and group principals cannot.
/// </summary>
internal static class WindowsPrivateStorage
{
    internal static void ProtectDirectory(string path, string allowedRoot)
    {
        var root = Path.GetFullPath(allowedRoot).TrimEnd(Path.DirectorySeparatorChar);
        var target = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        // Appending the separator rejects both the root itself and look-alike siblings: with root
        // C:\App, C:\App\keys passes but C:\AppData fails.
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Private directory outside application storage scope");
        }
        // The root is also tested for reparse points, since the check runs before the loop breaks.
        for (var current = new DirectoryInfo(target); current is not null; current = current.Parent)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Linked private directory is not supported");
            }
            if (current.FullName.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
        }
        var user = WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("Windows user unavailable");
        var security = new DirectorySecurity();
        // Only the current user, SYSTEM and administrators may access the
        // subtree; explicit rules win over inheritance.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[]
                 {
                     user,
                     new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                     new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                 })
        {
            // Inheritance flags carry each grant to every subfolder and file created later.
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        var directory = new DirectoryInfo(target);
        // Creating with the ACL applies protection from the start, and SetAccessControl replaces
        // the ACL of an existing directory.
        if (!directory.Exists) { FileSystemAclExtensions.Create(directory, security); }
        else { FileSystemAclExtensions.SetAccessControl(directory, security); }
    }
}
