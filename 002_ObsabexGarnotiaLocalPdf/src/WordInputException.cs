namespace Obsabex.Garnotia.LocalPdf;

/// <summary>
/// Thrown for a request, document or Word instance the worker refuses; the program replies with
/// its message and exits with 2, and no output file is produced.
/// </summary>
sealed class WordInputException(string message) : Exception(message);
