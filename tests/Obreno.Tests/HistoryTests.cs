/*
 * Tests the copy history kept by Logdb, both as the window model drives it and through its own
 * calls. The model's calls cover marking a card's files as copied, pruning records of files that
 * are gone and removing a media's records. Logdb's own calls cover the summary counts and the text
 * export. Every test starts with no database file, and lookups go through CanSkip_, which brackets
 * each query with Logdb.Begin and Logdb.End. All tests share the one database file under the
 * temporary config folder, so they depend on test parallelization being switched off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Obreno.Tests
{
    /// <summary>
    /// The copy history behind the tile menu and the main window's history buttons.
    /// </summary>
    public class HistoryTests
    {
        private static readonly DateTime Taken = new DateTime(2024, 5, 1, 10, 20, 30);

        /// <summary>
        /// xUnit builds a new instance for each test, so this deletion runs before every test and
        /// each one starts with an empty history.
        /// </summary>
        public HistoryTests()
        {
            // Logdb.Destroy does the same, but names a WPF message box for its failure.
            File.Delete(Logdb.DbFileName);
        }

        /// <summary>
        /// Only the source path and media id vary. The target is always "out" and the camera is
        /// empty, which the export test reads back.
        /// </summary>
        private static Logdb.RecordInfo Record_(string i_file, string i_mediaId)
        {
            return new Logdb.RecordInfo { from = i_file, to = "out", media_id = i_mediaId, camera = "" };
        }

        /// <summary>
        /// Opens the database for just this one query and closes it in finally, so it is closed
        /// even when CanSkip throws.
        /// </summary>
        private static bool CanSkip_(string i_file)
        {
            Logdb.Begin();
            try
            {
                return Logdb.CanSkip(new FileInfo(i_file));
            }
            finally
            {
                Logdb.End();
            }
        }

        [Fact]
        public void TreatAsCopied_RecordsTheFilesARuleTakes()
        {
            var model = TestModel.New("JPG", "x");
            string card = TestModel.Card(Taken, "DCIM/100/IMG_0001.JPG", "DCIM/100/MEMO.TXT", "OTHER/IMG_0002.JPG");

            // Of the three files, only DCIM/100/IMG_0001.JPG both matches the JPG rule and lies
            // under DCIM. MEMO.TXT matches no rule, and OTHER/IMG_0002.JPG is outside DCIM.
            Assert.Equal(1, model.TreatAsCopied(card));
            Assert.True(CanSkip_(card + "DCIM/100/IMG_0001.JPG"));
            Assert.False(CanSkip_(card + "DCIM/100/MEMO.TXT"));

            model.TransferJpegInNotDCIM = true;
            // The count is again 1 although two files now qualify, because the file recorded by
            // the first call is not counted again.
            Assert.Equal(1, model.TreatAsCopied(card));
            Assert.True(CanSkip_(card + "OTHER/IMG_0002.JPG"));
        }

        [Fact]
        public void OptimizeHistory_DropsTheCardsRecordsOfGoneFiles_RemoveDropsAllOfTheMedia()
        {
            var model = TestModel.New("JPG", "x");
            string card = TestModel.Card(Taken, "DCIM/IMG_0001.JPG", "DCIM/IMG_0002.JPG");
            string other = TestModel.Card(Taken, "DCIM/DSC_0001.JPG");
            // Records of this card use the id Logdb derives from its folder, while the other
            // card's record gets the arbitrary id "M_OTHER".
            string mediaId = Logdb.GetMediaID(card);
            Logdb.WriteToSkipDataBase(new List<Logdb.RecordInfo> {
                Record_(card + "DCIM/IMG_0001.JPG", mediaId), Record_(card + "DCIM/IMG_0002.JPG", mediaId), Record_(other + "DCIM/DSC_0001.JPG", "M_OTHER") });
            File.Delete(card + "DCIM/IMG_0001.JPG");

            // A stored name is the path without its first three characters, a drive root such as
            // "E:\", in upper case: a card folder that is not a drive root finds none of its
            // files again, so here both records of the card go and the other media's stays.
            Assert.Equal(2, model.OptimizeHistory(card));
            Assert.True(CanSkip_(other + "DCIM/DSC_0001.JPG"));
            // Pruning a second time finds nothing left to drop.
            Assert.Equal(0, model.OptimizeHistory(card));

            // An unknown media id matches no record, so nothing is removed.
            Assert.Equal(0, model.RemoveFromHistory("M_NONE", card));
            Assert.Equal(1, model.RemoveFromHistory("M_OTHER", other));
            Assert.False(CanSkip_(other + "DCIM/DSC_0001.JPG"));
        }

        [Fact]
        public void GetInfoCountsAndExportWritesALineARecord()
        {
            Logdb.Begin();
            // An empty database reports null rather than zero counts.
            Assert.Null(Logdb.GetInfo());
            Logdb.End();

            string card = TestModel.Card(Taken, "DCIM/IMG_0001.JPG", "DCIM/IMG_0002.JPG");
            Logdb.WriteToSkipDataBase(new List<Logdb.RecordInfo> { Record_(card + "DCIM/IMG_0001.JPG", "M_1"), Record_(card + "DCIM/IMG_0002.JPG", "M_1") });
            Logdb.Begin();
            var info = Logdb.GetInfo();
            Logdb.End();
            Assert.Equal(2, info.records);
            // Size is the sum of the recorded files' sizes. Both content strings have the same
            // length, so the total is twice one of them.
            Assert.Equal(2 * "content of DCIM/IMG_0001.JPG".Length, info.size);
            Assert.Equal(new FileInfo(Logdb.DbFileName).Length, info.dbSize);

            string export = Path.Combine(TestFolders.New("export"), "history.txt");
            // CreateRecordText returns true once the file is written. There is one line per record
            // and no header line.
            Assert.True(Logdb.CreateRecordText(export));
            string[] lines = File.ReadAllLines(export);
            Assert.Equal(2, lines.Length);
            // The second line starts with record number 2, followed by the stored name (the path
            // in upper case without its first three characters), the file size and an empty field.
            // Target and media id are read from the end, because the date between them can contain
            // commas in some cultures.
            string[] fields = lines[1].Split(',');
            Assert.Equal(new[] { "2", (card + "DCIM/IMG_0002.JPG").ToUpper().Substring(3), "content of DCIM/IMG_0002.JPG".Length.ToString(), "", "out", "M_1" },
                         new[] { fields[0], fields[1], fields[2], fields[3], fields[fields.Length - 2], fields[fields.Length - 1] });
            // The date is written as the file's time in long date and long time form, separated by
            // one space.
            Assert.Contains(Taken.ToLongDateString() + " " + Taken.ToLongTimeString(), lines[1]);
        }
    }
}
