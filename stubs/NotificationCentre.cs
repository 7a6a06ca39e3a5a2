// Stand-in for the Windows notification centre: Windows toasts cannot be shown on this system
// (the toast package's Show() exists only for Windows target frameworks), so each toast is printed
// to standard output.
namespace AutoUpdater.Stubs;

internal static class NotificationCentre
{
    internal static void Show(string title, string message) => Console.WriteLine($"[toast] {title}: {message}");

    internal static void Clear() => Console.WriteLine("[toast] cleared");
}
