/*
 * Tests the check that a file is a TeldaDor explorer, and the search for explorer candidates among
 * running processes and installations. Each test gets its own temporary directory, which Dispose
 * deletes. CreateAssembly writes a small managed assembly whose product and informational version
 * attributes act as the version information that the validator reads. Discovery tests either start
 * a real process or point the standard installation folder at the temporary directory. A finally
 * block undoes this even when an assertion fails.
 */
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using TeldaDor.Companion.Models;
using TeldaDor.Companion.Services;
using Xunit;

namespace TeldaDor.Companion.Tests;

public sealed class ExplorerDiscoveryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh directory with the
    /// prefix teldador-.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("teldador-").FullName;
    private readonly ExplorerIdentityValidator _validator = new();

    public void Dispose()
    {
        // The recursive delete also removes the generated assemblies and the copied program.
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public void Validate_AcceptsOnlyAnExistingFileWhoseVersionInformationNamesTeldaDor()
    {
        var explorer = _validator.Validate(CreateAssembly("TeldaDor", "7.1.0"));
        Assert.True(explorer.IsValid);
        Assert.Equal("7.1.0", explorer.Version);
        Assert.Equal("TeldaDor", explorer.ProductName);

        // A product name that only begins with TeldaDor is rejected, so the match is on the whole
        // name.
        Assert.False(_validator.Validate(CreateAssembly("TeldaDor.Companion", "0.1.6")).IsValid);
        Assert.False(_validator.Validate(Path.Combine(_directory, "missing.exe")).IsValid);
        // A blank path gives an invalid result rather than an exception.
        Assert.False(_validator.Validate(" ").IsValid);
    }

    [Fact]
    public void ProcessMatchesPath_ComparesTheMainModuleIgnoringCase()
    {
        using var process = Process.GetCurrentProcess();
        var modulePath = process.MainModule!.FileName;

        // The upper-cased path still matches, so the comparison ignores case.
        Assert.True(_validator.ProcessMatchesPath(process, modulePath.ToUpperInvariant()));
        Assert.False(_validator.ProcessMatchesPath(process, Path.Combine(_directory, "TeldaDor.exe")));
    }

    [Fact]
    public void Discover_PutsTheRunningProcessAheadOfTheRememberedInstallation()
    {
        var remembered = CreateAssembly("TeldaDor", "7.1.0");
        // A copy of a small system program, so that a process named TeldaDor really runs.
        var executable = Path.Combine(_directory, "TeldaDor");
        // The test relies on a Linux system that has /bin/sleep.
        File.Copy("/bin/sleep", executable);
        // The argument 30 keeps the process alive for thirty seconds, which is long enough for
        // Discover to see it. The finally block kills it earlier.
        using var process = Process.Start(executable, "30");
        try
        {
            var snapshot = new ExplorerDiscoveryService(_validator).Discover(remembered);

            // Other TeldaDor processes may be running, so the candidate is picked by this
            // process's id.
            var running = Assert.Single(snapshot.RunningCandidates, candidate => candidate.ProcessId == process.Id);
            Assert.Equal(executable, running.ExecutablePath);
            Assert.Equal(ExplorerDiscoverySource.RunningProcess, snapshot.PreferredCandidate!.Source);
            var installed = Assert.Single(snapshot.InstalledCandidates);
            // The tuple checks the path, the source and the validity in one assertion.
            Assert.Equal((remembered, ExplorerDiscoverySource.RememberedInstallation, true), (installed.ExecutablePath, installed.Source, installed.Identity.IsValid));
        }
        finally
        {
            process.Kill();
        }
    }

    [Fact]
    public void Discover_ListsTheStandardInstallationOnceWhenItIsAlsoRemembered()
    {
        // On Linux the application data folder follows XDG_CONFIG_HOME.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The environment variable is process-wide, so the old value is restored in the finally
        // block.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _directory);
        try
        {
            // With the variable set, this path lies inside the temporary directory.
            var standardPath = AppSettings.DefaultExplorerPath;
            Directory.CreateDirectory(Path.GetDirectoryName(standardPath)!);
            File.Copy(CreateAssembly("TeldaDor", "7.1.0"), standardPath);

            // The standard path is also passed as the remembered one, yet only one installed
            // candidate comes back.
            var installed = Assert.Single(new ExplorerDiscoveryService(_validator).Discover(standardPath).InstalledCandidates);

            // The duplicate is reported as the standard installation, not the remembered one.
            Assert.Equal(ExplorerDiscoverySource.StandardInstallation, installed.Source);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }

    /// <summary>
    /// On Linux FileVersionInfo reads a managed assembly's attributes, so this stands in for an
    /// executable's version information.
    /// </summary>
    private string CreateAssembly(string product, string version)
    {
        // typeof(object).Assembly supplies the core library the assembly refers to.
        var builder = new PersistedAssemblyBuilder(new AssemblyName(product), typeof(object).Assembly);
        builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyProductAttribute).GetConstructor([typeof(string)])!, [product]));
        builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyInformationalVersionAttribute).GetConstructor([typeof(string)])!, [version]));
        builder.DefineDynamicModule(product);
        // The file is named after the product, for example TeldaDor.Companion.exe for the rejected
        // case.
        var path = Path.Combine(_directory, product + ".exe");
        builder.Save(path);
        return path;
    }
}
