using System;
using System.Diagnostics;
using System.Reflection;
using JKang.IpcServiceFramework;
using JKang.IpcServiceFramework.NamedPipe;
using JKang.IpcServiceFramework.Services;

namespace MailClient.Interop;

/// <summary>
/// Allows communicate with a previous instance of the theme editor.
/// </summary>
public class InterProcessThemeClient
{
    private static readonly IIpcMessageSerializer messageSerializer;
    private static readonly IValueConverter valueConverter;

    /// <summary>
    /// Retrieves the name of the pipe which is used for interprocess communication.
    /// </summary>
    /// <param name="dbLocation">Location of the database.</param>
    /// <returns>Name of Pipe.</returns>
    public static string GetPipeName(string dbLocation)
    {
        // Reads the product name from the assembly attribute. Indexing [0] throws if the assembly
        // has no AssemblyProductAttribute.
        var productName = (Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0] as AssemblyProductAttribute)?.Product;
        int sessionId = 0;
        // The session id keeps one user's instances in different sessions on separate pipes. If
        // the platform does not implement it, the id stays 0.
        try
        {
            sessionId = Process.GetCurrentProcess().SessionId;
        }
        catch (NotImplementedException)
        { }

        if (!string.IsNullOrWhiteSpace(dbLocation))
        {
            dbLocation = "_" + dbLocation.Trim();
        }

        // For product "Mail", user "ann" and session 1, the name is "Mail_themeeditor_ann_1" plus
        // the database suffix, then "_IPCPipe".
        return $"{productName}_themeeditor_{Environment.UserName}_{sessionId}{dbLocation}_IPCPipe";
    }

    /// <summary>
    /// One serializer and one converter are shared by every client built through GetClient.
    /// </summary>
    static InterProcessThemeClient()
    {
        messageSerializer = new DefaultIpcMessageSerializer();
        valueConverter = new DefaultValueConverter();
    }

    /// <summary>
    /// Tries to connect to a previous instance.
    /// </summary>
    /// <returns>Returns the IThemeEditorApplication implementation if connected, otherwise it returns null.</returns>
    public static IThemeEditorApplication ConnectToPreviousInstance(string dbLocation)
    {
        try
        {
            var clientConnection = GetClient(dbLocation);
            // A timeout here is taken to mean no other copy is listening. Any other exception
            // reaches the caller.
            clientConnection.ConnectToServer();
            // The returned wrapper takes over the connection, and each call on it goes to the
            // other process.
            return new ThemeEditorApplicationClient(clientConnection);
        }
        catch (TimeoutException)
        {
            // previous instance probably no longer open
            return null;
        }
    }

    /// <summary>
    /// Checks whether a previous instance exists for the same database.
    /// </summary>
    /// <returns>True if a instance exists, otherwise false.</returns>
    public static bool PreviousInstanceExists(string dbLocation)
    {
        try
        {
            var clientConnection = GetClient(dbLocation);
            clientConnection.ConnectToServer();
            // The other copy counts as present only if it answers Ping with a non-null string.
            return clientConnection.Invoke(x => x.Ping()) != null;
        }
        catch (TimeoutException)
        {
            // previous instance probably no longer open
            return false;
        }
    }

    private static IpcServiceClient<IThemeEditorApplication> GetClient(string dbLocation)
    {
        var pipeName = GetPipeName(dbLocation);
        return new NamedPipeIpcServiceClient<IThemeEditorApplication>(
            messageSerializer,
            valueConverter,
            pipeName);
    }
}
