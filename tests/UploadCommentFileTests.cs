/*
 * Integration tests that start the web site with a bash script, wait for its upload page to
 * answer, post multipart forms to it, then check what the site wrote under Temp and ErrorLog. One
 * SiteFixture instance is shared by the test class, so the site starts once before the first test
 * and stops after the last. Each test records the state of the logs or folders before submitting
 * and compares it with the state afterwards. Workbooks are built in memory with the Open XML SDK.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace WebAppExcelUpload.Tests
{
    // Starts the site with the README's start command and stops it after the tests.
    public class SiteFixture : IDisposable
    {
        /// <summary>
        /// Climbs four levels above the test binaries' folder to reach the folder holding start.sh
        /// and src.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
        public static readonly string Site = Path.Combine(Root, "src", "WebAppExcelUpload");
        /// <summary>
        /// The two-minute timeout applies to every request, including the start-up probes below.
        /// </summary>
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/"), Timeout = TimeSpan.FromMinutes(2) };

        public SiteFixture()
        {
            RunStart("");
            // Probes once a second. The filter stops catching when i reaches 60, so after 61
            // failed attempts the exception escapes and the fixture fails. The catch also handles
            // the AggregateException thrown by Wait.
            for (int i = 0; ; i++)
            {
                try
                {
                    Client.GetStringAsync("UploadCommentFile.aspx").Wait();
                    return;
                }
                catch (Exception) when (i < 60)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Passing "stop" makes start.sh shut the site down.
        /// </summary>
        public void Dispose() => RunStart("stop");

        private static void RunStart(string argument)
        {
            // With argument "" the command ends in a space, so the script runs with no arguments.
            // A non-zero exit fails the fixture.
            using (Process p = Process.Start("bash", Path.Combine(Root, "start.sh") + " " + argument))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
    }

    public class UploadCommentFileTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture site;

        public UploadCommentFileTests(SiteFixture site)
        {
            this.site = site;
        }

        // Opens the page and posts the form back with its hidden fields, the file and btnsubmit; fileName "" is no file.
        private void Submit(string fileName, byte[] content)
        {
            string page = site.Client.GetStringAsync("UploadCommentFile.aspx").Result;
            var form = new MultipartFormDataContent();
            // Picks up only fields whose names start with two underscores and whose attributes
            // come in the order name, id, value. Values are posted exactly as they appear in the
            // HTML, without decoding.
            foreach (Match m in Regex.Matches(page, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
            {
                form.Add(new StringContent(m.Groups[2].Value), m.Groups[1].Value);
            }
            var file = new ByteArrayContent(content);
            // Name and FileName are quoted by hand. With fileName "" the part carries filename="".
            file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"xclFileUpload\"", FileName = "\"" + fileName + "\"" };
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(file);
            form.Add(new StringContent("Submit"), "btnsubmit");
            // Any non-2xx response throws, so each test also requires the postback not to fail.
            site.Client.PostAsync("UploadCommentFile.aspx", form).Result.EnsureSuccessStatusCode();
        }

        private static string ReadLogs(string pattern)
        {
            // Joins every matching log in name order. Callers cut off the earlier text by its
            // length, which works only if new text lands after all old text in this order.
            return string.Concat(Directory.GetFiles(Path.Combine(SiteFixture.Site, "ErrorLog"), pattern).OrderBy(f => f).Select(File.ReadAllText));
        }

        // The files of Temp/, ErrorLog/ and the site root, with their sizes.
        private static string Snapshot()
        {
            // Lists top-level files only. Sizes are included so that text appended to an existing
            // file also changes the snapshot.
            return string.Join("\n", new[] { "Temp", "ErrorLog" }.SelectMany(f => Directory.GetFiles(Path.Combine(SiteFixture.Site, f))).Concat(Directory.GetFiles(SiteFixture.Site))
                .OrderBy(f => f).Select(f => f + " " + new FileInfo(f).Length));
        }

        // A workbook of sheets, each a header row and one data row; a null value is a blank cell, left out of the row as Excel does.
        private static byte[] Workbook(params (string name, string[] row)[] sheets)
        {
            var stream = new MemoryStream();
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(stream, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart wb = doc.AddWorkbookPart();
                wb.Workbook = new Workbook(new Sheets());
                // A single shared string, "RespId", at index 0; every A1 header cell points to it
                // with "0".
                wb.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(new SharedStringItem(new Text("RespId")));
                uint id = 1;
                foreach (var (name, row) in sheets)
                {
                    WorksheetPart ws = wb.AddNewPart<WorksheetPart>();
                    Row header = new Row { RowIndex = 1 };
                    header.Append(new Cell { CellReference = "A1", DataType = CellValues.SharedString, CellValue = new CellValue("0") });
                    Row data = new Row { RowIndex = 2 };
                    // The column letter is 'A' plus the index, so index 2 gives C2. Only 26
                    // columns can be expressed. The cells have no DataType.
                    data.Append(row.Select((v, i) => v == null ? null : new Cell { CellReference = (char)('A' + i) + "2", CellValue = new CellValue(v) }).Where(c => c != null));
                    ws.Worksheet = new Worksheet(new SheetData(header, data));
                    wb.Workbook.Sheets.Append(new Sheet { Name = name, SheetId = id++, Id = wb.GetIdOfPart(ws) });
                }
            }
            // Read after the using block, because the package is written into the stream when the
            // document is disposed.
            return stream.ToArray();
        }

        [Fact]
        public void UploadedWorkbookIsSavedAndEmptyCellsOfDataSheetsAreLogged()
        {
            // A unique name means File.Exists can only pass for this upload.
            string fileName = "comments-" + Guid.NewGuid().ToString("N") + ".xlsx";
            // Batch1 is blank at index 2, which is column 3. Batch2 is blank at index 5, column 6.
            // Summary is blank in column 1, and the test expects that blank not to be logged.
            byte[] workbook = Workbook(
                ("Batch1", new[] { "1", "2", null, "4", "5", "6" }),
                ("Summary", new[] { null, "2", "3", "4", "5", "6" }),
                ("Batch2", new[] { "1", "2", "3", "4", "5", null }));
            string before = ReadLogs("Log_*.txt");

            Submit(fileName, workbook);

            Assert.True(File.Exists(Path.Combine(SiteFixture.Site, "Temp", fileName)));
            string added = ReadLogs("Log_*.txt").Substring(before.Length);
            Assert.Contains("File Name  :   Batch1\r\n Exception    :   Invalid data at RowNumber 2 and column number 3\r\n", added);
            Assert.Contains("File Name  :   Batch2\r\n Exception    :   Invalid data at RowNumber 2 and column number 6\r\n", added);
            // Exactly two entries, so no other blank may be reported.
            Assert.Equal(2, Regex.Matches(added, "Invalid data").Count);
            Assert.DoesNotContain("Summary", added);
        }

        [Fact]
        public void FailedUploadIsLoggedAsError()
        {
            string before = ReadLogs("Error_*.txt");

            // Non-workbook bytes are expected to make btnsubmit_Click record an error.
            Submit("notes.txt", Encoding.UTF8.GetBytes("not a workbook"));

            string added = ReadLogs("Error_*.txt").Substring(before.Length);
            Assert.Contains(" Method Name  :   btnsubmit_Click\r\n", added);
        }

        [Fact]
        public void SubmitWithNoFileSavesAndLogsNothing()
        {
            string before = Snapshot();

            // An empty name with zero bytes must leave every listed file, and its size, unchanged.
            Submit("", new byte[0]);

            Assert.Equal(before, Snapshot());
        }
    }
}
