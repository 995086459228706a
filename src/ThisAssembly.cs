#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

using global::System;
using global::System.CodeDom.Compiler;
using global::System.Collections.Generic;
using global::System.ComponentModel;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Linq;
using global::System.Reflection;
using global::System.Resources;
using global::System.Security;
using global::System.Threading.Tasks;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The version assigned to the current assembly.
    /// </summary>
    internal const string AssemblyVersion = "1.6.0.0";

    /// <summary>
    /// The commit ID for the source from which this assembly was built.
    /// </summary>
    internal const string GitCommitId = "d2c549588e5bb86482b5c87e0b62302025ac8c3a";

    /// <summary>
    /// The date and time (UTC) of the commit in the source from which this assembly was built.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639196888710000000L, global::System.DateTimeKind.Utc);

    /// <summary>
    /// The detailed version assigned to the current assembly. This may contain more details than <see cref="AssemblyVersion"/>.
    /// </summary>
    internal const string AssemblyFileVersion = "1.6.3518.53957";

    /// <summary>
    /// The detailed version assigned to the current assembly, including the assembly version, the build configuration and the git commit ID.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.6.3518+d2c549588e";

    /// <summary>
    /// The title metadata of the current assembly.
    /// </summary>
    internal const string AssemblyTitle = "NextUI.Sync";

    /// <summary>
    /// The configuration of the current assembly (e.g. Debug or Release).
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The date and time (UTC) of the authoring of the commit in the source from which this assembly was built.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639196888710000000L, global::System.DateTimeKind.Utc);

    /// <summary>
    /// The default namespace for the current project.
    /// </summary>
    internal const string RootNamespace = "NextUI.Sync";

    /// <summary>
    /// The name of the current assembly.
    /// </summary>
    internal const string AssemblyName = "NextUI.Sync";

    /// <summary>
    /// Indicates whether this is a prerelease assembly.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// Indicates whether this assembly comes from a public release.
    /// </summary>
    internal const bool IsPublicRelease = false;
}
