/*
 * Handles one PDF request per process by reading one JSON line from standard input, running it
 * through PdfOperations.Execute and printing the serialized reply. The exit code gives the
 * outcome: 0 on success, 2 on an input error, 3 on any other failure.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Obsabex.Garnotia.LocalPdf;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        LocalEditorFonts.Initialize();
        // Self-test modes run only when the flag is the only argument.
        if (args is { Length: 1 } && args[0] == "--self-test") return WorkerTests.Run();
        if (args is { Length: 1 } && args[0] == "--self-test-editor") return EditorTests.Run();
        if (args is { Length: 1 } && args[0] == "--self-test-search") return ReaderSearchTests.Run();
        try
        {
            var line = await Console.In.ReadLineAsync();
            // A missing or oversized line falls to the generic catch and exits with 3.
            if (line is null || line.Length > 65536) throw new InvalidOperationException();
            var request = JsonSerializer.Deserialize<PdfRequest>(line) ?? throw new InvalidOperationException();
            var reply = PdfOperations.Execute(request);
            Console.WriteLine(JsonSerializer.Serialize(reply));
            return 0;
        }
        catch (InputException error)
        {
            // The InputException message is passed on to the caller, unlike the fixed text below.
            Console.WriteLine(JsonSerializer.Serialize(new PdfReply(false, error.Message)));
            return 2;
        }
        catch (Exception)
        {
            Console.WriteLine(JsonSerializer.Serialize(new PdfReply(false, "Tidak dapat memproses dokumen. Periksa format, kata sandi pemilik, dan kondisi file. Sumber tidak diubah.")));
            return 3;
        }
    }
}
