/*
 * Declares the calls one theme editor process answers for another, and a client whose members each
 * forward the same call over an IPC service connection to the other process.
 */
using JKang.IpcServiceFramework;

namespace MailClient.Interop;

public interface IThemeEditorApplication
{
    int ProcessId();
    string GetInstanceHash();
    void Activate();
    string Ping();

}
/// <summary>
/// Wrapper class of communication with another theme editor process.
/// </summary>
internal class ThemeEditorApplicationClient : IThemeEditorApplication
{
    /// <summary>
    /// Supplied by the constructor and kept for the wrapper's lifetime; every call goes through it.
    /// </summary>
    private readonly IpcServiceClient<IThemeEditorApplication> clientConnection;

    public ThemeEditorApplicationClient(IpcServiceClient<IThemeEditorApplication> clientConnection)
    {
        this.clientConnection = clientConnection;
    }

    public int ProcessId()
    {
        return clientConnection.Invoke(x => x.ProcessId());
    }

    public void Activate()
    {
        clientConnection.Invoke(x => x.Activate());
    }

    public string GetInstanceHash()
    {
        return clientConnection.Invoke(x => x.GetInstanceHash());
    }

    public string Ping()
    {
        return clientConnection.Invoke(x => x.Ping());
    }
}
