/*
 * Command-line installer that checks a package folder and installs the app for the current Windows
 * user. Main picks a mode from its arguments: --verify runs only the package checks,
 * --install-silent installs from the program's own folder and reports the outcome only through
 * exit codes, and any other arguments lead to a typed confirmation before installing. Install runs
 * Validate first, then holds a lock file in the destination while it places launcher files and
 * passes the feed to LocalAppUpdate.InstallFrom. A desktop shortcut is created afterwards through
 * the WScript.Shell COM object.
 */
using Obsabex.Garnotia.Desktop.App;
using System.Runtime.Versioning;
using System.Text.Json;

static class InstallPackage
{
  /// <summary>
  /// These are the required launcher files when the package has no restart-capability file, and the
  /// names Install copies into the destination when they are absent.
  /// </summary>
  internal static readonly string[] LauncherFiles = ["OBSABEX-GARNOTIA.exe", "OBSABEX-GARNOTIA.dll", "OBSABEX-GARNOTIA.deps.json", "OBSABEX-GARNOTIA.runtimeconfig.json"];
  internal static void Validate(string package)
  {
    var feed = LocalAppUpdate.SafePath(package, "feed");
    var (release, manifest, source) = LocalAppUpdate.InspectFeed(feed);
    // Every app file listed in the feed manifest is checked against its entry under the source's
    // app folder.
    foreach (var entry in manifest.Files) LocalAppUpdate.Verify(LocalAppUpdate.SafePath(source, "app/" + entry.Path), entry);
    LauncherUpdate.BundledSource(LocalAppUpdate.SafePath(source, "app"), manifest);
    var launcher = LocalAppUpdate.Read<LocalAppUpdate.Entry[]>(LocalAppUpdate.SafePath(package, "launcher-manifest.json"));
    // With a capability file, the launcher manifest must hold exactly the capability's entries,
    // compared after sorting both by path. Without one, its paths must be exactly the four
    // LauncherFiles names.
    if (File.Exists(LocalAppUpdate.SafePath(package, "launcher/restart-capability.json")))
    {
      var capability = LauncherUpdate.Validate(LocalAppUpdate.SafePath(package, "launcher"));
      if (!launcher.OrderBy(e => e.Path, StringComparer.Ordinal).SequenceEqual(capability.Files.OrderBy(e => e.Path, StringComparer.Ordinal))) throw new InvalidDataException("Manifest launcher tidak cocok.");
    }
    else if (launcher.Length != LauncherFiles.Length || !launcher.Select(e => e.Path).Order().SequenceEqual(LauncherFiles.Order())) throw new InvalidDataException("Launcher tidak lengkap.");
    // This check runs after either branch, so every listed launcher file is verified against its
    // entry.
    foreach (var entry in launcher) LocalAppUpdate.Verify(LocalAppUpdate.SafePath(package, "launcher/" + entry.Path), entry);
  }

  internal static string Install(string package, string destination)
  {
    Validate(package);
    var feed = LocalAppUpdate.SafePath(package, "feed");
    var launcher = LocalAppUpdate.Read<LocalAppUpdate.Entry[]>(LocalAppUpdate.SafePath(package, "launcher-manifest.json"));
    LocalAppUpdate.SafePath(destination, "setup.lock");
    Directory.CreateDirectory(destination);
    // FileShare.None keeps setup.lock exclusively open until Install returns, so a second
    // installer opening it at the same time gets an exception.
    using var setupLock = new FileStream(LocalAppUpdate.SafePath(destination, "setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    var (_, manifest, source) = LocalAppUpdate.InspectFeed(feed);
    // A non-null bundled source skips the launcher copy loop and installs straight from the feed.
    if (LauncherUpdate.BundledSource(LocalAppUpdate.SafePath(source, "app"), manifest) != null) return LocalAppUpdate.InstallFrom(destination, feed);
    foreach (var name in LauncherFiles)
    {
      var dest = LocalAppUpdate.SafePath(destination, name);
      // Existing launcher files are never overwritten. They are verified only when the destination
      // has no current.json, and Single throws if the manifest has no entry or several entries for
      // the name.
      if (File.Exists(dest))
      {
        if (!File.Exists(LocalAppUpdate.SafePath(destination, "current.json"))) LocalAppUpdate.Verify(dest, launcher.Single(e => e.Path == name));
      }
      else File.Copy(LocalAppUpdate.SafePath(package, "launcher/" + name), dest);
    }
    return LocalAppUpdate.InstallFrom(destination, feed);
  }
}

class Program
{
  static int Main(string[] args)
  {
    // Returns 1 before any output on a non-Windows or 32-bit system.
    if (!OperatingSystem.IsWindows() || !Environment.Is64BitOperatingSystem) return 1;

    try
    {
      if (args.Length == 2 && args[0] == "--verify")
      {
        InstallPackage.Validate(Path.GetFullPath(args[1]));
        Console.WriteLine("Package verified.");
        return 0;
      }

      if (args.Length == 1 && args[0] == "--install-silent")
      {
        InstallPackage.Install(AppContext.BaseDirectory, LocalAppUpdate.InstallRoot);
        // Exit code 2 separates a shortcut failure from an install failure, which returns 1 from
        // the catch below.
        try { CreateShortcut(); } catch (Exception) { return 2; }
        return 0;
      }

      var setupRoot = AppContext.BaseDirectory;
      // A missing or unreadable feed throws here, before the prompt, and ends in the catch's error
      // message.
      var release = LocalAppUpdate.InspectFeed(Path.Combine(setupRoot, "feed")).Release;
      Console.WriteLine("OBSABEX GARNOTIA — Pemasangan Windows (pengembangan)");
      Console.WriteLine("Versi " + release.Version);
      Console.WriteLine("Simpan pekerjaan Anda. Aplikasi yang sedang berjalan tidak akan ditutup.");
      Console.WriteLine("Versi sebelumnya, pengaturan, dan dokumen tetap disimpan.");
      Console.Write("Pasang untuk pengguna Windows ini? Ketik PASANG lalu Enter: ");
      var answer = Console.ReadLine()?.Trim();
      // Only PASANG, trimmed and in any letter case, continues. Null input from a closed console
      // exits with 0 without installing.
      if (!string.Equals(answer, "PASANG", StringComparison.OrdinalIgnoreCase)) return 0;
      InstallPackage.Install(setupRoot, LocalAppUpdate.InstallRoot);
      try { CreateShortcut(); }
      catch (Exception) { Console.WriteLine("Shortcut belum dapat dibuat. Buka OBSABEX-GARNOTIA.exe di %LOCALAPPDATA%/Programs/ObsabexGARNOTIA."); }
      Console.WriteLine("Pemasangan selesai. Tutup GARNOTIA setelah menyimpan pekerjaan, lalu buka kembali shortcut OBSABEX GARNOTIA.");
      Console.WriteLine("Tekan Enter untuk menutup.");
      Console.ReadLine();
      return 0;
    }
    catch (Exception)
    {
      // Silent mode gives no messages and does not wait for Enter.
      if (args.Length == 1 && args[0] == "--install-silent") return 1;
      Console.WriteLine("Paket belum dapat dipasang. Pastikan ZIP diekstrak lengkap ke folder lokal dan versi ini lebih baru.");
      Console.WriteLine("Versi aktif dan dokumen tidak dihapus. Unduh ulang dari downloads.example jika paket rusak.");
      Console.WriteLine("Tekan Enter untuk menutup.");
      Console.ReadLine();
      return 1;
    }
  }

  [SupportedOSPlatform("windows")]
  internal static void CreateShortcut()
  {
    var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    var shortcut = Path.Combine(desktop, "OBSABEX GARNOTIA.lnk");
    // An existing shortcut is left unchanged, whatever it points to.
    if (File.Exists(shortcut)) return;
    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
    dynamic link = shell.CreateShortcut(shortcut);
    link.TargetPath = Path.Combine(LocalAppUpdate.InstallRoot, "OBSABEX-GARNOTIA.exe");
    link.WorkingDirectory = LocalAppUpdate.InstallRoot;
    link.Description = "OBSABEX GARNOTIA";
    // The ",0" suffix selects the first icon inside the target executable.
    link.IconLocation = link.TargetPath + ",0";
    link.Save();
  }
}
