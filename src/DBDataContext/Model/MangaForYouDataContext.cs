/*
 * LINQ to SQL context over the given connection, whose Mangas and Chapters fields the base
 * DataContext fills with tables.
 */
using System.Data.Linq;

namespace DBDataContext.Model
{
    public class MangaForYouDataContext : DataContext
    {
        public MangaForYouDataContext(string connectionString)
            : base(connectionString)
        {
        }

        public Table<Manga> Mangas;

        public Table<Chapter> Chapters;
    }
}
