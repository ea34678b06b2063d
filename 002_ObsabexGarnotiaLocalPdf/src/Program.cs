/*
 * Handles one Word export per run: it reads one JSON request line from stdin and writes one JSON
 * reply line to stdout. It exits with 0 on success, 2 with the refusal's message, or 3 with a
 * fixed message for any other failure.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Obsabex.Garnotia.LocalPdf;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            var line = await Console.In.ReadLineAsync();
            // A closed input or an overlong line throws here and falls into the general catch,
            // giving exit code 3.
            if (line is null || line.Length > 65536) throw new InvalidOperationException();
            var request = JsonSerializer.Deserialize<PdfRequest>(line) ?? throw new InvalidOperationException();
            // Progress tokens (WORD_STAGE_*) go to stderr from the engine; stdout carries only the
            // one reply line.
            var reply = OwnedWord.Export(request);
            Console.WriteLine(JsonSerializer.Serialize(reply));
            return 0;
        }
        catch (WordInputException error)
        {
            Console.WriteLine(JsonSerializer.Serialize(new PdfReply(false, error.Message)));
            // Only refusals pass their own message to the reply; every other exception is reduced
            // to the fixed text below.
            return 2;
        }
        catch (Exception)
        {
            Console.WriteLine(JsonSerializer.Serialize(new PdfReply(false, "Konversi Word gagal. Periksa DOCX, folder, dan ruang disk. Sumber tidak diubah.")));
            return 3;
        }
    }
}
