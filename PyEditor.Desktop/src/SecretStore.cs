/*
 * Each provider's key is kept as a Windows generic credential through advapi32 calls. ApiKey reads
 * the credential, copies its blob into a string and frees the native block. SetApiKey either
 * deletes the credential or copies the key's bytes into an unmanaged buffer, writes the credential
 * from it and frees the buffer. Both paths find the credential by the same target name.
 */
using System.Runtime.InteropServices;
using System.Text;
using PyEditor.Core.Settings;

namespace PyEditor.Desktop;

/// <summary>
/// Cloud assistant keys live in the Windows Credential Manager, never in the settings file, so a
/// shared or synced settings file cannot leak them.
/// </summary>
public sealed class SecretStore
{
    private const int GenericCredential = 1;
    private const int PersistLocalMachine = 2;

    /// <summary>
    /// Each provider gets its own credential, so storing or removing one key never touches another
    /// provider's key.
    /// </summary>
    private static string Target(AssistantProviderId id) => $"PyEditor/Assistant/{id}";

    /// <summary>Null when no key is stored for the provider.</summary>
    public string? ApiKey(AssistantProviderId id)
    {
        if (!CredRead(Target(id), GenericCredential, 0, out var pointer))
        {
            return null;
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // The blob size counts bytes and the key was stored as UTF-16, so the size is halved
            // to get characters: the key "abc" is a 6-byte blob, read back as 6 / 2 = 3
            // characters.
            return credential.CredentialBlobSize == 0
                ? null
                : Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
        }
        finally
        {
            // CredRead allocated this block, so it is released here even when marshalling throws.
            CredFree(pointer);
        }
    }

    /// <summary>An empty or null key removes the stored one.</summary>
    public void SetApiKey(AssistantProviderId id, string? key)
    {
        if (string.IsNullOrEmpty(key))
        {
            // A key that was never stored is already gone, so the failure of a delete is no error.
            CredDelete(Target(id), GenericCredential, 0);
            return;
        }
        // UTF-16 bytes, matching the PtrToStringUni read in ApiKey.
        var blob = Encoding.Unicode.GetBytes(key);
        var buffer = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new Credential
            {
                Type = GenericCredential,
                TargetName = Target(id),
                CredentialBlobSize = blob.Length,
                CredentialBlob = buffer,
                Persist = PersistLocalMachine,
                UserName = id.ToString()
            };
            if (!CredWrite(ref credential, 0))
            {
                // GetLastWin32Error holds CredWrite's error because the import sets SetLastError.
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The fields follow the native CREDENTIALW layout in order, so the struct can be passed by ref
    /// to CredWrite and read back from CredRead's pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
