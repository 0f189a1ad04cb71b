using System.Data.Linq.Mapping;

namespace DBDataContext.Model
{
    /// <summary>
    /// A chapter of a manga. IsDownloaded: 0 need to download, 2 downloading, 1 downloaded.
    /// </summary>
    [Table]
    public class Chapter
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int ChapterId { get; set; }

        // MangaId of the manga this chapter belongs to.
        [Column]
        public int _mangaId;

        [Column]
        public string ChapterName { get; set; }

        [Column]
        public string ChapterFileName { get; set; }

        [Column]
        public string ChapterFileLink { get; set; }

        [Column]
        public int CurrentIndex { get; set; }

        [Column]
        public int IsDownloaded { get; set; }
    }
}
