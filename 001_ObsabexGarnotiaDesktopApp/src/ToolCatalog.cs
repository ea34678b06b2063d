/*
 * Describes each tool as an immutable card and keeps the fixed list of all eighteen cards. Each
 * card holds a key, display text, glyph string, group name and status, and Available is derived
 * from that status. The list keeps tools of the same group next to each other, and only scan and
 * sign are marked Unavailable.
 */
namespace Obsabex.Garnotia.Desktop.App;

/// <summary>
/// A card counts as Available only for the first value; every other value makes Available false.
/// </summary>
internal enum ToolStatus { Available, Unavailable }

/// <summary>
/// One tool of the catalog. Title is the name its catalog card and screen show; Group is one of the
/// group names CategoryName translates.
/// </summary>
internal sealed class ToolCard(string id, string name, string description, string glyph, string group, ToolStatus status)
{
    /// <summary>
    /// A short key such as "merge" or "pdf-jpg"; every key in All is distinct.
    /// </summary>
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Description { get; } = description;
    public string Glyph { get; } = glyph;
    public string Group { get; } = group;
    public ToolStatus Status { get; } = status;
    /// <summary>
    /// Derived on each read, so it can never disagree with Status.
    /// </summary>
    public bool Available => Status == ToolStatus.Available;
    /// <summary>
    /// Returns Name unchanged, so reading Title or Name gives the same text.
    /// </summary>
    public string Title => Name;
}

/// <summary>
/// Every tool the app knows, grouped as the catalog shows them. A tool with no engine behind it
/// (sign, scan) is listed but not available.
/// </summary>
internal static class ToolCatalog
{
    /// <summary>
    /// readonly fixes only the array reference: the elements can still be replaced, but each card's
    /// get-only properties cannot change. The order here is the order the groups and tools appear
    /// in.
    /// </summary>
    internal static readonly ToolCard[] All =
    [
        new("merge", "Gabungkan PDF", "Satukan beberapa dokumen", "\uE8B5", "Organize PDF", ToolStatus.Available),
        new("split", "Pisahkan PDF", "Pisahkan menjadi beberapa file", "\uE8A7", "Organize PDF", ToolStatus.Available),
        new("organize", "Atur halaman", "Susun ulang urutan halaman", "\uE8A9", "Organize PDF", ToolStatus.Available),
        new("remove", "Hapus halaman", "Hapus dari salinan hasil", "\uE74D", "Organize PDF", ToolStatus.Available),
        new("extract", "Ambil halaman", "Simpan halaman terpilih", "\uE8C8", "Organize PDF", ToolStatus.Available),
        new("rotate", "Putar halaman", "Ubah arah halaman", "\uE7AD", "Organize PDF", ToolStatus.Available),
        new("compress", "Kompres PDF", "Kompresi lossless", "\uE74A", "Optimize PDF", ToolStatus.Available),
        new("images", "Gambar ke PDF", "Ubah JPG atau PNG", "\uEB9F", "Convert to PDF", ToolStatus.Available),
        new("word-pdf", "Word ke PDF", "Perlu Word lokal", "\uE8A5", "Convert to PDF", ToolStatus.Available),
        new("scan", "Scan ke PDF", "Koneksi scanner belum tersedia.", "\uE8FE", "Convert to PDF", ToolStatus.Unavailable),
        new("pdf-jpg", "PDF ke JPG", "Simpan halaman sebagai gambar", "\uE91B", "Convert from PDF", ToolStatus.Available),
        new("edit", "Edit PDF", "Edit teks yang didukung", "\uE945", "Edit PDF", ToolStatus.Available),
        new("watermark", "Watermark", "Tambahkan teks penanda", "\uE8D3", "Edit PDF", ToolStatus.Available),
        new("numbers", "Nomor halaman", "Tambahkan nomor halaman", "\uE8EF", "Edit PDF", ToolStatus.Available),
        new("crop", "Potong halaman", "Atur area tampilan halaman", "\uE7A8", "Edit PDF", ToolStatus.Available),
        new("unlock", "Buka kunci PDF", "Dengan kata sandi pemilik", "\uE785", "PDF Security", ToolStatus.Available),
        new("protect", "Kunci PDF", "Tambahkan kata sandi", "\uE72E", "PDF Security", ToolStatus.Available),
        new("sign", "Tanda tangan", "Tanda tangan digital belum tersedia.", "\uEE56", "PDF Security", ToolStatus.Unavailable),
    ];
}
