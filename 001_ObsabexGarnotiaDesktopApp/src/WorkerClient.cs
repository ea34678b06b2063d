/*
 * Runs one PDF request in a separate worker process and publishes its output only after checks.
 * Sources are opened read-only and size-capped, the request goes to the worker as one JSON line on
 * stdin with its output pointed at a hidden stage file, and the JSON reply is read from stdout
 * while memory is polled. The stage file is renamed to the final path only after validation. Any
 * failure returns a Fail reply, and the finally block kills the worker, closes the sources and
 * deletes the stage file.
 */
using System.Diagnostics; using System.Text; using System.Text.Json; using Obsabex.Garnotia.LocalPdf;
namespace Obsabex.Garnotia.Desktop.App; internal static class WorkerClient { internal static async Task<PdfReply> RunAsync(PdfRequest request, CancellationToken cancellationToken) {
 string finalPath=Path.GetFullPath(request.Output); if(File.Exists(finalPath)||Directory.Exists(finalPath)) return Fail("Nama hasil sudah ada. Pilih nama baru; aplikasi tidak menimpa file.");
 // Paths are compared case-insensitively, so the same file spelled with different casing is still
 // rejected.
 if(request.Inputs.Any(input=>string.Equals(Path.GetFullPath(input),finalPath,StringComparison.OrdinalIgnoreCase))) return Fail("Lokasi hasil tidak boleh sama dengan file sumber.");
 // The stage file sits in the destination directory, so the final File.Move is a rename within one
 // volume.
 string stage=Path.Combine(Path.GetDirectoryName(finalPath)!,".garnotia-"+Guid.NewGuid().ToString("N")+".tmp"); List<FileStream> sources=[]; using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromMinutes(2)); var token=timeout.Token; using var process=new Process{StartInfo=new ProcessStartInfo{FileName=Path.Combine(AppContext.BaseDirectory,"worker","Obsabex.Garnotia.LocalPdf.Worker.exe"),UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=AppContext.BaseDirectory}};
 // FileShare.Read keeps the sources from being written while the worker reads them. The total
 // limit is 104,857,600 bytes.
 try { foreach(string input in request.Inputs.Distinct(StringComparer.OrdinalIgnoreCase)) sources.Add(new FileStream(input,FileMode.Open,FileAccess.Read,FileShare.Read)); if(sources.Sum(s=>s.Length)>100L*1024*1024) return Fail("Total file dibatasi 100 MB pada versi pengembangan.");
 token.ThrowIfCancellationRequested(); if(!process.Start()) return Fail("Mesin lokal gagal dimulai.");
 // Cancellation or the two-minute timeout kills the worker, which ends the polling loop below.
 using var kill=token.Register(()=>Stop(process));
 await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request with{Output=stage}).AsMemory(),token); process.StandardInput.Close();
 // Both pipes are read concurrently, so a full stderr buffer cannot stall the worker.
 var response=ReadBoundedAsync(process.StandardOutput,token); var errors=DrainAsync(process.StandardError,token);
 // Polls every 100 ms and stops the worker above 1 GiB of working set.
 while(!process.HasExited) { if(process.WorkingSet64>1024L*1024*1024) { Stop(process); return Fail("Proses dihentikan karena melewati batas memori versi pengembangan."); } await Task.Delay(100,token); process.Refresh(); }
 // A failure reply from the worker keeps its own message. Otherwise a generic message is used.
 await errors; var reply=JsonSerializer.Deserialize<PdfReply>(await response); if(process.ExitCode!=0||reply is not {Success:true}) return reply is {Success:false}?reply:Fail("Mesin PDF berhenti; sumber tidak diubah.");
 // These tools return data only, so nothing is published.
 if(request.Tool is "edit-check" or "edit-text-check" or "reader-search") return reply;
 var output=new FileInfo(stage); if(!output.Exists||output.Length<=0||output.Length!=reply.Bytes||output.Length>250L*1024*1024) return Fail("Hasil tidak memenuhi validasi ukuran; tidak diterbitkan.");
 // Passing false makes the move throw if the final name has appeared meanwhile, and the catch
 // below turns that into a Fail reply.
 token.ThrowIfCancellationRequested(); File.Move(stage,finalPath,false); return reply;
 } catch(OperationCanceledException) { Stop(process); return Fail(cancellationToken.IsCancellationRequested?"Proses dibatalkan. Sumber tidak diubah.":"Proses melewati batas 2 menit dan dihentikan. Sumber tidak diubah."); }
 catch(Exception) { Stop(process); return Fail("Proses gagal. Periksa akses file, ruang disk, dan nama hasil. Sumber tidak diubah."); }
 finally { Stop(process); foreach(var source in sources) source.Dispose(); try { if(File.Exists(stage)) File.Delete(stage); } catch(IOException) { } catch(UnauthorizedAccessException) { } } }
 /// <summary>
 /// Kill(true) also ends the worker's child processes. Errors from an exited or unstarted process
 /// are ignored.
 /// </summary>
 private static void Stop(Process process) { try { if(!process.HasExited) { process.Kill(true); process.WaitForExit(3000); } } catch(InvalidOperationException) { } catch(System.ComponentModel.Win32Exception) { } }
 /// <summary>
 /// Reads until end of stream. Output that fills all 131,072 chars throws, even if the stream ends
 /// exactly there.
 /// </summary>
 private static async Task<string> ReadBoundedAsync(StreamReader reader,CancellationToken token){char[] buffer=new char[131072];int count=0;while(count<buffer.Length){int read=await reader.ReadAsync(buffer.AsMemory(count),token);if(read==0)return new string(buffer,0,count);count+=read;}throw new InvalidDataException("Worker response exceeded limit.");}
 private static async Task DrainAsync(StreamReader reader, CancellationToken token){char[] buffer=new char[1024];while(await reader.ReadAsync(buffer,token)!=0){}}
 /// <summary>
 /// Every field besides the message is zero or null.
 /// </summary>
 private static PdfReply Fail(string message)=>new(false,message,0,0L,null,null,null,null);
}
