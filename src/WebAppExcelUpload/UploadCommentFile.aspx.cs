/*
 * Saves a posted workbook into the site's Temp folder and parses it with the Open XML SDK into an
 * in-memory DataTable whose columns come from generateExcelDataTable. Each sheet whose name lacks
 * SUMMARY adds one table row per spreadsheet row after the first, with the sheet name as BatchId
 * and the first six cells mapped through fillDataRow. A second readExcelFile overload does the
 * same work with EPPlus and saves the upload itself. Failures end in the click handler's catch,
 * which writes them to the error log, while cells with no value are reported through the progress
 * log.
 */
using AppCode;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WebAppExcelUpload
{
    public partial class UploadCommentFile : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        protected void btnsubmit_Click(object sender, EventArgs e)
        {
            try
            {
                string FilePath = string.Empty;
                if (xclFileUpload.HasFile)
                {
                    // The trailing separator is added so the StartsWith test below cannot accept a
                    // sibling folder such as Temp2.
                    string tempFolder = Path.GetFullPath(Server.MapPath("~/Temp/"));
                    if (!tempFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        tempFolder += Path.DirectorySeparatorChar;
                    }
                    // GetFileName drops any directory part of the name the browser sent, so only
                    // its last segment is joined to the folder.
                    string fileName = Path.GetFileName(xclFileUpload.FileName);
                    FilePath = Path.GetFullPath(Path.Combine(tempFolder, fileName));
                    // Rejects an empty name, a combined path that resolves outside Temp, and one
                    // that resolves to the Temp folder itself; the thrown exception is caught
                    // below and only logged.
                    if (string.IsNullOrEmpty(fileName) || !FilePath.StartsWith(tempFolder, StringComparison.OrdinalIgnoreCase) || FilePath.Length == tempFolder.Length)
                    {
                        throw new Exception("Invalid file name.");
                    }

                    // An earlier upload with the same name is replaced.
                    if (System.IO.File.Exists(FilePath))
                    {
                        System.IO.File.Delete(FilePath);
                    }
                    xclFileUpload.SaveAs(FilePath);

                    // readExcelFile returns the true argument unchanged, and the result is not
                    // used here; the DataTable it builds stays local to that call.
                    readExcelFile(FilePath, true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not shown, so the page posts back with no message; if
                // the log write itself fails, that exception leaves the handler.
                Common.errorLog(MethodBase.GetCurrentMethod().Name, "WebAppExcelUpload", ex);
            }
        }

        /// <summary>
        /// Opens the saved workbook in editable mode and builds rows sheet by sheet. It returns
        /// otherway unchanged whether or not any worksheet part exists, so the result says nothing
        /// about success.
        /// </summary>
        private bool readExcelFile(string path, bool otherway)
        {
            try
            {
                string sheetName = "";
                using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, true))
                {
                    if (doc.WorkbookPart.WorksheetParts.Count() > 0)
                    {
                        // Text cells store an index into this shared string table, so it is
                        // fetched once for the whole workbook; a workbook without a shared string
                        // part makes this line throw.
                        SharedStringTable sst = doc.WorkbookPart.SharedStringTablePart.SharedStringTable;
                        DataTable xldatatable = generateExcelDataTable();
                        foreach (Sheet s in doc.WorkbookPart.Workbook.Sheets)
                        {
                            // in order to avoid unwanted sheet processing.
                            if (s.Name.ToString().ToUpper().Contains("SUMMARY"))
                            {
                                continue;
                            }
                            sheetName = s.Name;
                            // The Sheet entry holds only a relationship id; the worksheet content
                            // lives in the part that this id resolves to.
                            WorksheetPart wsPart = doc.WorkbookPart.GetPartById(s.Id) as WorksheetPart;
                            if (wsPart != null)
                            {
                                SheetData osd = wsPart.Worksheet.Elements<SheetData>().FirstOrDefault();

                                if (osd.HasChildren == false) continue;
                                // Skip(1) drops the first stored Row element as a header, and rows
                                // absent from the XML are not counted.
                                foreach (Row r in osd.Elements<Row>().Skip(1))
                                {
                                    DataRow odr = xldatatable.NewRow();
                                    // Every row is stamped with its sheet name, so BatchId groups
                                    // rows by the sheet they came from.
                                    odr["BatchId"] = sheetName;

                                    IEnumerable<Cell> cells = r.Elements<Cell>();

                                    // Index i stands for column letter A+i and for fillDataRow
                                    // case i+1; for example, i = 2 reads column C into SourceText
                                    // through case 3.
                                    for (int i = 0; i < 6; i++)// only 6 columns need to read.
                                    {
                                        // a blank cell may be left out of the row, so a cell is found by its column reference where it has one.
                                        Cell c = cells.Where((cell, n) => cell.CellReference == null ? n == i : new string(cell.CellReference.Value.TakeWhile(char.IsLetter).ToArray()) == ((char)('A' + i)).ToString()).FirstOrDefault() ?? new Cell();

                                        // A shared-string cell holds an index as its value, so a
                                        // CellValue of 3 reads the fourth string in the table.
                                        // Other cells with a value pass their raw stored text, not
                                        // their displayed format.
                                        if (c.DataType != null && c.DataType == CellValues.SharedString)
                                        {
                                            fillDataRow((i + 1), odr, sst.ChildElements[Convert.ToInt32(c.CellValue.InnerText)].InnerText);
                                        }
                                        else if (c.CellValue != null)
                                        {
                                            fillDataRow((i + 1), odr, c.CellValue.Text);
                                        }
                                        else
                                        {
                                            // Reached for a missing cell, because the new Cell()
                                            // fallback has no value, or for an empty one; that
                                            // column stays DBNull and the row is still added.
                                            Common.saveLog(sheetName, new Exception(string.Format("Invalid data at RowNumber {0} and column number {1}", r.RowIndex, i + 1)));
                                        }
                                    }
                                    xldatatable.Rows.Add(odr);
                                }
                            }
                        }
                        return otherway;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return otherway;
        }

        /// <summary>
        /// Maps a 1-based column number to its DataTable column. Numbers outside 1 to 6 change
        /// nothing, and SubCategory has no case, so it stays DBNull in every row built here.
        /// </summary>
        private void fillDataRow(int colNumber, DataRow odr, string value)
        {
            switch (colNumber)
            {
                case 1:
                    odr["RespId"] = value;
                    break;

                case 2:
                    odr["VerbatimQueId"] = value;
                    break;

                case 3:
                    odr["SourceText"] = value;
                    break;

                case 4:
                    odr["Category"] = value;
                    break;

                case 5:
                    odr["SentimentValue"] = value;
                    break;

                case 6:
                    odr["SentimentType"] = value;
                    break;
            }
        }

        /// <summary>
        /// Saves the upload to path itself, then reads each worksheet from row 2 downward, taking
        /// the first six cells as displayed text. It throws when no file was posted and otherwise
        /// returns false.
        /// </summary>
        private bool readExcelFile(string path)
        {
            bool isExcelfileProcessed = false;
            if (xclFileUpload.HasFile)
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
                xclFileUpload.SaveAs(path);

                FileInfo existingFile = new FileInfo(path);
                ExcelPackage package = new ExcelPackage(existingFile);
                ExcelWorksheets workSheet = package.Workbook.Worksheets;
                int row = 2;
                int col = 1;
                DataTable xldatatable = generateExcelDataTable();

                foreach (ExcelWorksheet excelWorksheet in workSheet)
                {
                    // The start marker is logged before the summary check, so a skipped sheet logs
                    // a start but no end.
                    Common.saveLog(excelWorksheet.Name, new Exception("Processing sheet start."));

                    // This check is case-sensitive and matches only lowercase summary, unlike the
                    // SUMMARY test in the Open XML reader.
                    if (excelWorksheet.Name.Contains("summary")) continue;
                    row = 2;
                    // The first row whose column A is blank or whitespace ends the sheet, so rows
                    // below such a gap are not read.
                    while (excelWorksheet.Cells[row, 1].Text.Trim().Length > 0)
                    {
                        DataRow odr = xldatatable.NewRow();
                        odr["BatchId"] = excelWorksheet.Name;

                        col = 1;
                        while (col <= 6)
                        {
                            switch (col)
                            {
                                case 1:
                                    odr["RespId"] = excelWorksheet.Cells[row, col].Text;
                                    break;

                                case 2:
                                    odr["VerbatimQueId"] = excelWorksheet.Cells[row, col].Text;
                                    break;

                                case 3:
                                    odr["SourceText"] = excelWorksheet.Cells[row, col].Text;
                                    break;

                                case 4:
                                    odr["Category"] = excelWorksheet.Cells[row, col].Text;
                                    break;

                                case 5:
                                    odr["SentimentValue"] = excelWorksheet.Cells[row, col].Text;
                                    break;

                                case 6:
                                    odr["SentimentType"] = excelWorksheet.Cells[row, col].Text;
                                    break;
                            }
                            col++;
                        }
                        xldatatable.Rows.Add(odr);
                        row++;
                    }
                    Common.saveLog(excelWorksheet.Name, new Exception("Processing sheet End."));
                }
            }
            else
            {
                throw new Exception("file not found.");
            }

            return isExcelfileProcessed;
        }

        /// <summary>
        /// Builds the empty schema used by both readers: eight string columns, with SubCategory
        /// between Category and SentimentValue. Both readers set these columns by name, so renaming
        /// a column here must be matched in fillDataRow and in the EPPlus loop.
        /// </summary>
        private DataTable generateExcelDataTable()
        {
            DataTable datatable = new DataTable();
            try
            {
                DataColumn dc = new DataColumn
                {
                    ColumnName = "BatchId",
                    DataType = typeof(string)
                };
                datatable.Columns.Add(dc);

                dc = new DataColumn
                {
                    ColumnName = "RespId",
                    DataType = typeof(string)
                };
                datatable.Columns.Add(dc);

                dc = new DataColumn
                {
                    ColumnName = "VerbatimQueId",
                    DataType = typeof(string)
                };
                datatable.Columns.Add(dc);

                dc = new DataColumn
                {
                    ColumnName = "SourceText",
                    DataType = typeof(string)
                };
                datatable.Columns.Add(dc);

                dc = new DataColumn
                {
                    ColumnName = "Category",
                    DataType = typeof(string)
                };
                datatable.Columns.Add(dc);

                dc = new DataColumn
                {
                    ColumnName = "SubCategory",
                    DataType = typeof(string)
                };
                datatable.Columns.Add(dc);

                dc = new DataColumn
                {
                    ColumnName = "SentimentValue",
                    DataType = typeof(string)
                };
                datatable.Columns.Add(dc);

                dc = new DataColumn
                {
                    ColumnName = "SentimentType",
                    DataType = typeof(string)
                };
                datatable.Columns.Add(dc);
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown, so the caller still receives the
                // original exception.
                Common.errorLog(MethodBase.GetCurrentMethod().Name, "WebAppExcelUpload", ex);
                throw;
            }
            return datatable;
        }
    }
}
