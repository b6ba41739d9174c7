using System;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;

[GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.3.22.4175")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The version assigned to this assembly.
    /// </summary>
    internal const string AssemblyVersion = "8.1.0.0";
    /// <summary>
    /// The file version assigned to this assembly.
    /// </summary>
    internal const string AssemblyFileVersion = "8.1.1067.0";
    /// <summary>
    /// The informational version assigned to this assembly.
    /// </summary>
    internal const string AssemblyInformationalVersion = "8.1.1067+8c3da8cfaa";
    /// <summary>
    /// The name assigned to this assembly.
    /// </summary>
    internal const string AssemblyName = "MailClient.Utils.Testing";
    /// <summary>
    /// The title assigned to this assembly.
    /// </summary>
    internal const string AssemblyTitle = "MailClient.Utils.Testing";
    /// <summary>
    /// The build configuration assigned to this assembly.
    /// </summary>
    internal const string AssemblyConfiguration = "ZaltaVex Desktop Client - Release";
    /// <summary>
    /// The most recent commit id to influence this build.
    /// </summary>
    internal const string GitCommitId = "8c3da8cfaaa845bf71323aa1d7b58a6cbe46b542";
    /// <summary>
    /// The most recent commit date to influence this build.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(637477722090000000L, global::System.DateTimeKind.Utc);
    /// <summary>
    /// A value indicating whether this build was produced by non-local dev work.
    /// </summary>
    internal const bool IsPublicRelease = false;
    /// <summary>
    /// A value indicating whether this build was flagged as a prerelease.
    /// </summary>
    internal const bool IsPrerelease = false;
    /// <summary>
    /// The root namespace of all public APIs in this project.
    /// </summary>
    internal const string RootNamespace = "MailClient.Utils.Testing";
}
