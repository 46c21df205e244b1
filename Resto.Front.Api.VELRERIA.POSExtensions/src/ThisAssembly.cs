#pragma warning disable
using System;

/// <summary>
/// Provides access to the Git metadata, assembly version, and general assembly informational metadata for the <see cref="AssemblyName"/> assembly.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The version of the file.
    /// </summary>
    internal const string AssemblyFileVersion = "4.4.1.22092";

    /// <summary>
    /// The informational version of the product.
    /// </summary>
    internal const string AssemblyInformationalVersion = "4.4.1+564cb2e1cf";

    /// <summary>
    /// The name of the assembly.
    /// </summary>
    internal const string AssemblyName = "Resto.Front.Api.VELRERIA.POSExtensions";

    /// <summary>
    /// The title of the file.
    /// </summary>
    internal const string AssemblyTitle = "Resto.Front.Api.VELRERIA.POSExtensions";

    /// <summary>
    /// The version of the assembly that this file applies to.
    /// </summary>
    internal const string AssemblyVersion = "4.4.0.0";

    /// <summary>
    /// The name of the build configuration.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The git commit ID of the source that the compiler was given to build from.
    /// </summary>
    internal const string GitCommitId = "564cb2e1cf947cdc7bbda03b91c2ab73f0fd533d";

    /// <summary>
    /// Indicates whether the version is a prerelease.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// Indicates whether the build is considered a public release.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// The default root namespace of the project.
    /// </summary>
    internal const string RootNamespace = "Resto.Front.Api.VELRERIA.POSExtensions";

    /// <summary>
    /// The git author date of the HEAD commit.
    /// </summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(638985264020000000L, DateTimeKind.Utc);

    /// <summary>
    /// The git committer date of the HEAD commit.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(638985264020000000L, DateTimeKind.Utc);
}
#pragma warning restore
