/*
 * Launcher that picks a mode from its arguments: updating another install root's launcher, restart
 * helpers, a self-test of the update flow, an explicit install, or by default starting the app
 * version named in current.json beside it. Any failure in any mode is caught in one place, written
 * to a text file next to the launcher, and ends with exit code 1.
 */
using System.Diagnostics;
using Obsabex.Garnotia.Desktop.App;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            var root=AppContext.BaseDirectory;
            // LocalAppUpdate.InstallFrom runs a version's bundled launcher this way.
            // InstallSelected has already disposed its update.lock handle by then, so the lock can
            // be taken again here.
            if (args.Length==2 && args[0] == "--maintain-launcher")
            {
                string destination = Path.GetFullPath(args[1]);
                // Reading and validating the destination's current.json confirms the target is an
                // existing install root before anything in it changes. A missing or malformed
                // pointer throws and ends in exit code 1.
                LocalAppUpdate.ValidateVersion(LocalAppUpdate.VersionAt(destination));
                // Both locks use FileShare.None, so a concurrent install or a second maintenance
                // run fails with an IOException instead of waiting.
                using (var maintenance = new FileStream(LocalAppUpdate.SafePath(destination,"launcher-maintenance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (var updateLock = new FileStream(LocalAppUpdate.SafePath(destination,"update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (var update = LauncherUpdate.Begin(destination, root, null, default)) { update?.Commit(); }
                return 0;
            }
            if (args.Length==1 && args[0] == "--write-restart-capability") { RestartProtocol.WriteCapability(root); return 0; }
            if (args.Length==5 && args[0] == "--restart") return await RestartProtocol.LaunchAsync(root, args[1], args[2], int.Parse(args[3],System.Globalization.CultureInfo.InvariantCulture), long.Parse(args[4],System.Globalization.CultureInfo.InvariantCulture));
            // Any other argument count for --restart exits here, so a malformed restart request
            // never falls through to starting the app.
            if (args.Length>0 && args[0] == "--restart") return 1;
            if (args.Length==2 && args[0]=="--self-test")
                return UpdateTests.Run(Path.GetFullPath(args[1]));
            if (args.Length==2 && args[0]=="--install") { LocalAppUpdate.Install(Path.GetFullPath(args[1])); return 0; }
            // Validating the version keeps it to the fixed digits-and-hex shape before it becomes
            // part of a folder path.
            string version=LocalAppUpdate.VersionAt(root); LocalAppUpdate.ValidateVersion(version);
            string exe=LocalAppUpdate.SafePath(root,"versions/"+version+"/Obsabex.Garnotia.Desktop.App.exe");
            var start=new ProcessStartInfo(exe){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(exe)!};
            // The process is not awaited, so the launcher returns 0 as soon as the start call
            // returns.
            Process.Start(start);
        }
        catch (Exception error) {
            // Errors are written to the launcher's own folder, even in maintenance mode, where the
            // work targeted another root. launcher-error.txt gets only the HResult in hex, not the
            // message.
            if(Environment.GetEnvironmentVariable("GARNOTIA_RESTART_NATIVE_FIXTURE")=="1") File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"launcher-fixture-error.txt"),error.GetType().Name+" "+error.HResult.ToString("X8",System.Globalization.CultureInfo.InvariantCulture));
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"launcher-error.txt"),"Aplikasi belum dapat dibuka. Periksa current.json dan folder versions. Versi sebelumnya tersedia melalui previous.json. Kode: "+error.HResult.ToString("X8",System.Globalization.CultureInfo.InvariantCulture));return 1;
        }
        return 0;
    }
}
internal static class UpdateTests
{
    /// <summary>
    /// Runs the real install path against a feed and an install root under the given folder, and
    /// writes one PASS line per passed check to test-results.txt. The first failure stops the run,
    /// records FAIL with only the exception type, and returns 1.
    /// </summary>
    internal static int Run(string root)
    {
        Directory.CreateDirectory(root);
        var feed=Path.Combine(root,"feed"); var install=Path.Combine(root,"installed");
        Directory.CreateDirectory(feed);Directory.CreateDirectory(install);var results=new List<string>();
        void Check(bool value,string label){if(!value)throw new InvalidOperationException(label);results.Add("PASS "+label);}
        // Any exception type counts as a pass, so a check shows only that the action threw.
        void Fails(Action action,string label){try{action();}catch(Exception){results.Add("PASS "+label);return;}throw new InvalidOperationException(label);}
        // Each file's content is the version string. No restart-launcher folder is written, so
        // Install starts no process.
        void Release(string version)
        {
            string versionPath=Path.Combine(feed,version);Directory.CreateDirectory(Path.Combine(versionPath,"app","worker"));var entries=new List<LocalAppUpdate.Entry>();
            foreach(var local in new[]{"Obsabex.Garnotia.Desktop.App.exe","worker/Obsabex.Garnotia.LocalPdf.Worker.exe"}){
                string file=Path.Combine(versionPath,"app",local);File.WriteAllText(file,version);entries.Add(new(local,new FileInfo(file).Length,Sha(file)));}
            string manifest=Path.Combine(versionPath,"manifest.json");Write(manifest,new LocalAppUpdate.Manifest(version,entries.ToArray(),null,null));
            Write(Path.Combine(feed,"latest.json"),new LocalAppUpdate.Release(version,Sha(manifest),null,null));
        }
        void Publish()=>LocalAppUpdate.Install(install);
        try
        {
            Write(Path.Combine(install,"update-source.json"),new LocalAppUpdate.Source(feed));
            Release("20260928-100000-aaaaaaaa");Check(LocalAppUpdate.Install(install)=="20260928-100000-aaaaaaaa","initial install verified");
            // current.json already names this version, so InstallSelected returns early.
            Check(LocalAppUpdate.Install(install)=="20260928-100000-aaaaaaaa","same version no-op");
            Release("20260928-110000-bbbbbbbb");
            string executable=Path.Combine(feed,"20260928-110000-bbbbbbbb","app","Obsabex.Garnotia.Desktop.App.exe");
            // The manifest was hashed before the append, so the copied file fails Verify's length
            // check in staging. The staging folder is then deleted, and current.json stays on the
            // first version.
            File.AppendAllText(executable,"tamper");Fails(Publish,"damaged payload rejected");
            Check(LocalAppUpdate.VersionAt(install)=="20260928-100000-aaaaaaaa","failed update retains active version");
            File.WriteAllText(executable,"20260928-110000-bbbbbbbb");Check(LocalAppUpdate.Install(install)=="20260928-110000-bbbbbbbb","new version activated");
            Check(LocalAppUpdate.Read<LocalAppUpdate.Release>(Path.Combine(install,"previous.json")).Version=="20260928-100000-aaaaaaaa","previous pointer retained");
            Check(Directory.Exists(Path.Combine(install,"versions","20260928-100000-aaaaaaaa")),"previous binaries retained");
            Fails(()=>LocalAppUpdate.SafePath(install,"../outside.exe"),"traversal rejected");
            Fails(()=>LocalAppUpdate.SafePath(install,"C:/outside.exe"),"absolute path rejected");
            Fails(()=>LocalAppUpdate.SafePath(install,"app.exe:stream"),"alternate stream rejected");
            Fails(()=>LocalAppUpdate.ValidateVersion("../bad"),"invalid version rejected");
            // FileMode.Open succeeds because earlier installs created update.lock. Holding it
            // makes InstallSelected's own exclusive open fail.
            using(new FileStream(Path.Combine(install,"update.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None))Fails(Publish,"concurrent installer rejected");
            // The appended bytes change the manifest's SHA-256, so Package rejects it against
            // latest.json.
            File.AppendAllText(Path.Combine(feed,"20260928-110000-bbbbbbbb","manifest.json"),"bad");Fails(()=>LocalAppUpdate.Inspect(install),"damaged manifest rejected");
            File.WriteAllLines(Path.Combine(root,"test-results.txt"),results);return 0;
        }
        catch(Exception ex){results.Add("FAIL "+ex.GetType().Name);File.WriteAllLines(Path.Combine(root,"test-results.txt"),results);return 1;}
    }
    internal static void Write(string path,object value)=>File.WriteAllText(path,System.Text.Json.JsonSerializer.Serialize(value));
    internal static string Sha(string path)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
}
