using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

/// <summary>Path operations of the helper that read, create, protect and verify per-user private files.</summary>
public static class FsSafeWindowsBridge
{
    /// <summary>Run one path operation and return its success or failure document.</summary>
    public static object Execute(string operation, string path)
    {
        if (string.IsNullOrEmpty(path)) return FsSafeWindowsHelper.Failure("EINVAL", "Windows security path is missing");
        bool create = string.Equals(operation, "create", StringComparison.OrdinalIgnoreCase);
        bool directory = string.Equals(operation, "directory", StringComparison.OrdinalIgnoreCase);
        bool protect = string.Equals(operation, "protect-file", StringComparison.OrdinalIgnoreCase);
        bool verify = string.Equals(operation, "verify-file", StringComparison.OrdinalIgnoreCase);
        bool isDirectory = Directory.Exists(path);
        bool exists = isDirectory || File.Exists(path);
        if ((create || directory) && exists) return FsSafeWindowsHelper.Failure("EEXIST", "Windows file already exists");
        if (!create && !directory && !exists) return FsSafeWindowsHelper.Failure("ENOENT", "Windows file does not exist");
        if ((protect || verify) && isDirectory) return FsSafeWindowsHelper.Failure("EISDIR", "Windows file is a directory");
        try
        {
            if (string.Equals(operation, "descriptor", StringComparison.OrdinalIgnoreCase))
            {
                AccessControlSections sections = AccessControlSections.Access | AccessControlSections.Owner;
                ObjectSecurity security = isDirectory ? Directory.GetAccessControl(path, sections) : File.GetAccessControl(path, sections);
                return new Dictionary<string, object> { { "ok", true }, { "result", security.GetSecurityDescriptorSddlForm(sections) } };
            }
            if (create)
            {
                using (new FileStream(path, FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, Private(new FileSecurity(), InheritanceFlags.None))) { }
            }
            if (directory) Directory.CreateDirectory(path, Private(new DirectorySecurity(), InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit));
            if (protect) File.SetAccessControl(path, Private(new FileSecurity(), InheritanceFlags.None));
            Dictionary<string, object> evidence = (Dictionary<string, object>)FsSafeWindowsOwnerQuery.Execute(path);
            if (verify && !IsPrivate(evidence)) return FsSafeWindowsHelper.Failure("not-private", "Windows file security is not private");
            return new Dictionary<string, object> { { "ok", true }, { "result", evidence } };
        }
        catch (UnauthorizedAccessException)
        {
            return FsSafeWindowsHelper.Failure("EACCES", "Windows file access was denied");
        }
    }

    /// <summary>
    /// Owner the current user, and a DACL protected from inheritance that allows FullControl to the
    /// user and, when there is one, its AppContainer alone.
    /// </summary>
    static T Private<T>(T security, InheritanceFlags inheritance) where T : FileSystemSecurity
    {
        PrivateIdentity identity = new PrivateIdentity();
        security.SetOwner(identity.User);
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        if (identity.AppContainer != null) security.AddAccessRule(new FileSystemAccessRule(identity.AppContainer, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    static bool IsPrivate(Dictionary<string, object> evidence)
    {
        string user = (string)evidence["currentUserSid"];
        if (!string.Equals((string)evidence["ownerSid"], user, StringComparison.Ordinal) || !(bool)evidence["daclPresent"] || !(bool)evidence["complete"]) return false;
        foreach (Dictionary<string, object> ace in (List<object>)evidence["aces"])
        {
            // Deny ACEs only take access away, and inherit-only ones do not apply to the file itself.
            string sid = (string)ace["sid"];
            if (!(bool)ace["deny"] && !(bool)ace["inheritOnly"] && !string.Equals(sid, user, StringComparison.Ordinal) && !string.Equals(sid, (string)evidence["currentAppContainerSid"], StringComparison.Ordinal)) return false;
        }
        return true;
    }

    /// <summary>The current Windows user and, inside an AppContainer, that container, from the process token.</summary>
    public sealed class PrivateIdentity
    {
        /// <summary>TOKEN_INFORMATION_CLASS value TokenAppContainerSid.</summary>
        const int TokenAppContainerSid = 31;

        /// <summary>The current Windows user's SID.</summary>
        public SecurityIdentifier User { get; private set; }
        /// <summary>The token's AppContainer SID, or null outside an AppContainer.</summary>
        public SecurityIdentifier AppContainer { get; private set; }

        /// <summary>Read the user and AppContainer of the current process token.</summary>
        public PrivateIdentity()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                User = identity.User;
                int length;
                // The first call only reports the size that TOKEN_APPCONTAINER_INFORMATION needs.
                GetTokenInformation(identity.Token, TokenAppContainerSid, IntPtr.Zero, 0, out length);
                IntPtr buffer = Marshal.AllocHGlobal(length);
                try
                {
                    if (!GetTokenInformation(identity.Token, TokenAppContainerSid, buffer, length, out length)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    // Outside an AppContainer the structure holds a null SID pointer.
                    IntPtr sid = Marshal.ReadIntPtr(buffer);
                    AppContainer = sid == IntPtr.Zero ? null : new SecurityIdentifier(sid);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr token, int informationClass, IntPtr information, int length, out int returnLength);
    }
}
