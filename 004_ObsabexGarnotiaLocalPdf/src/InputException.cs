/*
 * Declares an exception that carries only a message; the tests catch it to recognize edits
 * rejected as invalid input.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace Obsabex.Garnotia.LocalPdf;

sealed class InputException(string message) : Exception(message);
