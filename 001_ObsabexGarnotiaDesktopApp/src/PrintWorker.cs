/*
 * Runs printing in a separate child process that coordinates with this one only through files in a
 * private job directory. SubmitAsync writes request.json, relaunches the current executable with
 * "--print-worker", and polls every 100 ms for a "progress" file until the child exits. RunAsync
 * is the child side: it validates the request, sends the PDF, and writes "job" once spooled and
 * "reply.json" at the end. Cancellation or a ten-minute limit is signalled by a "cancel" file, and
 * CancelQueue uses the "job" file to remove an already spooled job.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Windows.Data.Pdf;
using Windows.Storage;

namespace Obsabex.Garnotia.Desktop.App;

internal static class PrintWorker
{
	/// <summary>
	/// Pages holds zero-based page indexes. Output, when not null, must not already exist.
	/// </summary>
	internal sealed record Request(string Snapshot, string Printer, byte[] Mode, int[] Pages, int Copies, bool Actual, string? Output);
	internal sealed record Reply(bool Success, int Job, string Status);

	/// <summary>
	/// Only a fixed message chosen by exception type is returned, never the exception text.
	/// Subclasses such as FileNotFoundException match the IOException arm.
	/// </summary>
	internal static string SafeFailureReason(Exception error) => error switch
	{
		UnauthorizedAccessException => "Akses cetak ditolak.",
		IOException => "Berkas sementara atau layanan cetak tidak tersedia.",
		InvalidOperationException => "Windows atau driver tidak menerima seluruh pengiriman.",
		_ => "Proses cetak berhenti tanpa konfirmasi antrean."
	};

	internal static async Task<int> SubmitAsync(Request request, Action<int> progress, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		string requests = Path.GetDirectoryName(request.Snapshot)!;
		string directory = Path.Combine(requests, "job-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(directory);
		string input = Path.Combine(directory, "request.json");
		File.WriteAllText(input, JsonSerializer.Serialize(request));
		// ArgumentList passes the flag and the request path as separate arguments, so paths with
		// spaces need no manual quoting.
		var start = new ProcessStartInfo(Environment.ProcessPath!)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			WorkingDirectory = AppContext.BaseDirectory
		};
		start.ArgumentList.Add("--print-worker");
		start.ArgumentList.Add(input);
		using Process process = Process.Start(start) ?? throw new InvalidOperationException("Proses cetak tidak dapat dimulai.");
		try
		{
			var timer = Stopwatch.StartNew();
			bool cancelling = false;
			int lastProgress = -1;
			while (!process.HasExited)
			{
				// The cancelling flag makes this branch run once. The child has five seconds to
				// notice the cancel file, which its timer checks every 100 ms. After that, the
				// spooled job is removed and the process tree is killed.
				if ((token.IsCancellationRequested || timer.Elapsed > TimeSpan.FromMinutes(10)) && !cancelling)
				{
					cancelling = true;
					File.WriteAllText(Path.Combine(directory, "cancel"), "cancel");
					if (!await Task.Run(() => process.WaitForExit(5000)))
					{
						CancelQueue(request.Printer, directory);
						process.Kill(entireProcessTree: true);
						await process.WaitForExitAsync();
					}
				}
				// A read that collides with the child's write throws IOException and is skipped.
				// Unparsable text is ignored, and only a changed value is reported.
				string markerPath = Path.Combine(directory, "progress");
				if (File.Exists(markerPath))
				{
					try
					{
						if (int.TryParse(File.ReadAllText(markerPath), out int value) && value != lastProgress)
						{
							lastProgress = value;
							progress(value);
						}
					}
					catch (IOException)
					{
					}
				}
				await Task.Delay(100);
			}
			// A child that stopped in time may already have spooled the job, so the queue is
			// cleared in this case too.
			if (cancelling) { CancelQueue(request.Printer, directory); throw new OperationCanceledException("Pengiriman dihentikan.", token); }
			string reply = Path.Combine(directory, "reply.json");
			// The child's early "return 1" paths write no reply, which shows up here as
			// "no-reply".
			if (process.ExitCode != 0 || !File.Exists(reply))
			{
				CancelQueue(request.Printer, directory);
				throw new InvalidOperationException("Proses cetak berhenti (exit " + process.ExitCode + ", status " + (File.Exists(reply) ? JsonSerializer.Deserialize<Reply>(File.ReadAllText(reply))?.Status : "no-reply") + "). Periksa antrean Windows.");
			}
			Reply? result = JsonSerializer.Deserialize<Reply>(File.ReadAllText(reply));
			if (result is not { Success: true }) throw new InvalidOperationException("Printer menolak pekerjaan. Periksa antrean Windows.");
			return result.Job;
		}
		finally
		{
			// This also runs when waiting throws. Only the five known names are deleted, and the
			// non-recursive directory delete leaves the folder behind if anything else remains.
			if (!process.HasExited) { CancelQueue(request.Printer, directory); process.Kill(entireProcessTree: true); await process.WaitForExitAsync(); }
			foreach (string path in new[] { "request.json", "reply.json", "progress", "job", "cancel" })
				try { File.Delete(Path.Combine(directory, path)); } catch (IOException) { }
			try { Directory.Delete(directory, false); } catch (IOException) { }
		}
	}
	private static void CancelQueue(string printer, string directory)
	{
		try
		{
			// A missing "job" file throws FileNotFoundException, an IOException, so when nothing
			// was spooled the error is only logged.
			if (int.TryParse(File.ReadAllText(Path.Combine(directory, "job")), out int id) && id > 0)
				PrintDevice.CancelJob(printer, id);
		}
		catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { LocalDiagnostics.Record("print-cancel-queue", error); }
	}

	internal static async Task<int> RunAsync(string input)
	{
		string? directory = null;
		try
		{
			// Size and count limits return 1 without a reply. An exception thrown before directory
			// is set also writes no reply.
			if (new FileInfo(input).Length > 2L * 1024 * 1024)
				return 1;
			directory = Path.GetDirectoryName(Path.GetFullPath(input));
			var request = JsonSerializer.Deserialize<Request>(File.ReadAllText(input)) ?? throw new InvalidOperationException();
			if (request.Pages.Length is < 1 or > 10_000 || request.Copies is < 1 or > 99 || request.Mode.Length is < 220 or > 1_048_576)
				return 1;
			// The stream stays open during printing, and FileShare.Read blocks other processes
			// from writing or deleting the snapshot.
			using var stream = new FileStream(request.Snapshot, FileMode.Open, FileAccess.Read, FileShare.Read);
			if (stream.Length > 512L * 1024 * 1024) return 1;
			if (await PrintSecurity.HasEncryptionAsync(request.Snapshot) || request.Output != null && File.Exists(request.Output)) throw new InvalidOperationException("Print input/output rejected.");
			var storage = await StorageFile.GetFileFromPathAsync(request.Snapshot);
			PdfDocument pdf = await PdfDocument.LoadFromFileAsync(storage); storage = null!;
			// Page indexes run from 0 to PageCount minus 1; for example, a 12-page PDF accepts 0
			// through 11.
			if (pdf.IsPasswordProtected || request.Pages.Any(p => p < 0 || p >= pdf.PageCount)) return 1;
			using var device = new PrintDevice(request.Printer);
			device.ImportMode(request.Mode);
			using var cancellation = new CancellationTokenSource();
			// The tuple is passed as timer state so the lambda can be static. The timer turns the
			// parent's cancel file into token cancellation.
			using var watch = new Timer(static o =>
			{
				var state = ((string Directory, CancellationTokenSource Source))o!;
				if (File.Exists(Path.Combine(state.Directory, "cancel"))) state.Source.Cancel();
			}, (directory, cancellation), 0, 100);
			// The job id is written as soon as it is queued, so the parent can cancel it even if
			// the child is killed afterwards.
			int job = await PrintPlan.SendAsync(pdf, device, request.Pages, request.Copies, request.Actual, p => { try { File.WriteAllText(Path.Combine(directory, "progress"), p.ToString(CultureInfo.InvariantCulture)); } catch (IOException) { } }, request.Output, cancellation.Token, queued => File.WriteAllText(Path.Combine(directory, "job"), queued.ToString(CultureInfo.InvariantCulture)));
			File.WriteAllText(Path.Combine(directory, "reply.json"), JsonSerializer.Serialize(new Reply(true, job, "queued")));
			return 0;
		}
		catch (Exception error)
		{
			LocalDiagnostics.Record("print-worker", error);
			// The status carries only the exception type name and its HResult as eight hex digits.
			if (directory != null) File.WriteAllText(Path.Combine(directory, "reply.json"), JsonSerializer.Serialize(new Reply(false, 0, error.GetType().Name + ":" + error.HResult.ToString("X8", CultureInfo.InvariantCulture))));
			return 1;
		}
	}
}
