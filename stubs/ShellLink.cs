// Stand-in for the Windows shell's link API (Vanara.Windows.Shell), which no registry serves here.
// A link file written and read here is plain key=value text (Target, WorkingDirectory, IconLocation),
// not the binary .lnk format of Windows.
using Vanara.PInvoke;

namespace Vanara.Windows.Shell;

public enum LinkResolution
{
    NoUI
}

/// <summary>The item a link points at.</summary>
public class ShellItem : IDisposable
{
    public ShellItem(string fileSystemPath) => FileSystemPath = fileSystemPath;

    public string FileSystemPath { get; }

    /// <summary>Nothing to release: no shell object stands behind a text file.</summary>
    public void Dispose() { }
}

public class ShellLink : IDisposable
{
    private readonly Dictionary<string, string> values;

    /// <summary>Reads a link file; resolution, owner and timeout have no meaning for a text file.</summary>
    public ShellLink(string linkFile, LinkResolution resolution, HWND owner, TimeSpan timeout)
    {
        values = File.ReadLines(linkFile)
            .Select(line => line.Split('=', 2))
            .Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0], pair => pair[1]);
    }

    public ShellItem Target => new(values.GetValueOrDefault("Target", string.Empty));

    /// <summary>Nothing to release: the link file was read whole.</summary>
    public void Dispose() { }

    /// <summary>Writes a link file that points at <paramref name="target"/>.</summary>
    public static void Create(string linkFile, string target, string workingDirectory, string iconLocation) =>
        File.WriteAllLines(linkFile, new[] { $"Target={target}", $"WorkingDirectory={workingDirectory}", $"IconLocation={iconLocation}" });
}
