using System.Data.Linq.Mapping;

namespace DBDataContext.Model
{
    /// <summary>
    /// A manga: its header shown on MainPage, its content folder and feed link, and whether its
    /// chapters are downloaded automatically.
    /// </summary>
    [Table]
    public class Manga
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public int MangaId { get; set; }

        [Column]
        public string Name { get; set; }

        [Column]
        public string Description { get; set; }

        [Column]
        public bool IsCompleted { get; set; }

        [Column]
        public string ImageName { get; set; }

        [Column]
        public string FolderName { get; set; }

        [Column]
        public bool IsAutoDownload { get; set; }

        [Column]
        public string DataLinkDownload { get; set; }
    }
}
