using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace ESPAService.Tests
{
    [Collection("service")]
    public class PrintTests
    {
        private readonly ServiceFixture fixture;

        public PrintTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Saves a PDF made of the given number of blank pages and returns its path.
        /// </summary>
        private static string Document(string name, int pages)
        {
            var document = new PdfDocument();
            for (var i = 0; i < pages; i++) document.AddPage();
            var file = Path.Combine(StandIns.State, "docs", name);
            document.Save(file);
            return file;
        }

        [Fact]
        public void AlarmPrintsInfoPageAndZoneDocumentsAndAFaultPrintsNothing()
        {
            var docs = new[] { Document("12.pdf", 1), Document("12D.pdf", 2) };
            var missing = Path.Combine(StandIns.State, "docs", "D12.pdf");
            // D12.pdf is deleted so that its absence must show up in the "File does not exist" log
            // line.
            File.Delete(missing);
            var printed = StandIns.Settled("printer");
            var mark = StandIns.LogMark();
            try
            {
                fixture.Handler.HandleEvent(StandIns.Message("Stoer Grp 12/1"));
                fixture.Handler.HandleEvent(StandIns.Message("Feuer Grp 12/3"));
                var job = (string)StandIns.WaitFor("printer", printed)[0]["file"];
                StandIns.WaitForLog("File does not exist: " + missing, mark);

                // The job is 1 + 1 + 2 = 4 pages: the info page, one page from 12.pdf and two from
                // 12D.pdf.
                Assert.Equal(1 + 1 + 2, PdfReader.Open(job, PdfDocumentOpenMode.Import).PageCount);
                var text = StandIns.Run("pdftotext", "-f 1 -l 1 " + job + " -");
                foreach (var expected in new[] { "BMA-Info Alarmierung", "12 / 3", "Treppenhaus Nord", "Rauchmelder" })
                {
                    Assert.Contains(expected, text);
                }
                // The settled count rises by exactly one, which shows the fault sent first
                // produced no print job of its own.
                Assert.Equal(printed + 1, StandIns.Settled("printer"));
            }
            finally
            {
                foreach (var doc in docs) File.Delete(doc);
            }
        }

        [Fact]
        public void UnreadableZoneDocumentIsLeftOutAndInfoPageStillPrinted()
        {
            var corrupt = Path.Combine(StandIns.State, "docs", "12.pdf");
            File.WriteAllText(corrupt, "kein PDF");
            var printed = StandIns.Settled("printer");
            var mark = StandIns.LogMark();
            try
            {
                fixture.Handler.HandleEvent(StandIns.Message("Feuer Grp 12/3"));
                var job = (string)StandIns.WaitFor("printer", printed)[0]["file"];
                StandIns.WaitForLog("Print failed: " + corrupt, mark);
                // The unreadable 12.pdf is logged as failed and left out, so the job holds only
                // the info page.
                Assert.Equal(1, PdfReader.Open(job, PdfDocumentOpenMode.Import).PageCount);
            }
            finally
            {
                File.Delete(corrupt);
            }
        }
    }
}
