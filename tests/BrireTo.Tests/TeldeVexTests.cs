/*
 * Round-trips FileSummary rows through a SQLite-backed repository. Two rows are inserted and one
 * is updated; a second repository on the same file then reads them back by predicate, by id and in
 * a given order, and finally deletes them. The finally block resets the SQLite connection pool
 * before the file is deleted.
 */
using BrireTo.SDK.ObviRa.Entities;
using BrireTo.SDK.TeldeVex;
using Xunit;

namespace BrireTo.Tests;

public class TeldeVexTests
{
    [Fact]
    public async Task RepositoryStoresQueriesUpdatesAndDeletesRowsInASqliteFile()
    {
        string path = Path.Combine(Path.GetTempPath(), $"teldevex-{Guid.NewGuid():N}.db");
        try
        {
            var repo = await new RepositoryProvider(null).GetRepository<FileSummary>(path);
            // 3L << 31 is 6,442,450,944, above the int range, so the stored FileSize must keep
            // 64-bit values.
            var a = new FileSummary { FilePath = "/a.ldbin", Model = "831C", FileSize = 3L << 31 };
            var b = new FileSummary { FilePath = "/b.ldbin", Model = "LxT", NumEvents = 2 };
            await repo.Insert(a);
            await repo.Insert(b);
            Assert.NotEqual(a.Id, b.Id);

            b.Notes = "checked";
            Assert.Equal(1, await repo.Update(b));

            // A second repository on the same file finds the table and rows the first one wrote.
            var again = await new RepositoryProvider(null).GetRepository<FileSummary>(path);
            Assert.Equal("checked", (await again.Get(x => x.FilePath == "/b.ldbin"))!.Notes);
            Assert.Equal(3L << 31, (await again.Get(a.Id))!.FileSize);
            // Sorting by NumEvents ascending puts 831C (0) before LxT (2). Reverse then lists LxT
            // first.
            Assert.Equal(new[] { "LxT", "831C" }, (await again.Get(x => x.FileSize >= 0, x => x.NumEvents)).Select(f => f.Model).Reverse());
            // An ordering SQLite cannot apply fails instead of returning the rows unordered.
            await Assert.ThrowsAsync<NotSupportedException>(() => again.Get(x => x.FileSize >= 0, x => x.Model.Length));

            // a is listed twice, yet only two rows are removed and the count is 2.
            Assert.Equal(2, await again.Delete(new[] { a, b, a }));
            Assert.Empty(await again.Get());
            Assert.Equal(0, await again.Delete(Array.Empty<FileSummary>()));
        }
        finally
        {
            SQLite.SQLiteAsyncConnection.ResetPool();
            File.Delete(path);
        }
    }
}
