/*
 * Enumerates ten operation kinds: file search, reads and edits, directory listing, PowerShell, and
 * user messages.
 */
namespace deepSkull.DeepseekAgent
{
    public enum AgentOperationKind
    {
        SearchFile,
        ReadFile,
        WriteFileContent,
        AppendText,
        WriteFile,
        ReplaceFile,
        DeleteFile,
        ListDirectory,
        Powershell,
        UserSay
    }
}
