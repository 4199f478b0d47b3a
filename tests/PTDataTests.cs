/*
 * Drives PTData through IPTExcelData from start to finish: each test builds a Protools request
 * around the Parts sheet, lets the library write a workbook into a temporary folder, then reopens
 * the file with NPOI and checks cells, number formats, column widths and defined names. xUnit
 * makes a new instance for every test, so each test gets its own folder from the field
 * initializer, and Dispose deletes that folder with everything in it. The error tests read the
 * return code first and then GetLastXLErrorParam right after the call that failed. The last test
 * swaps the process PATH and restores it in a finally block before it checks what the fake opener
 * wrote.
 */
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace PTExcelExport.Tests
{
    // PTData keeps its last error in static fields, so all its tests stand in this one class and run one at a time.
    public class PTDataTests : IDisposable
    {
        /// <summary>
        /// The x attributes of a range are rows and the y attributes are columns, as
        /// DefinesAndReplacesNamedRange shows: x0='0' to x1='3' in y='1' becomes $B$1:$B$4. In the
        /// Qty column, c r='0' end='2' fills rows 0 to 2 inclusive with 40, and row 3 gets 7.
        /// </summary>
        const string Parts = "<ws name='Parts'>"
            + "<col v='Part' t='s' ndx='0' w='20'><c r='0' v='Bolt'/></col>"
            + "<col v='Qty' t='i' ndx='1'><c r='0' end='2' v='40'/><c r='3' v='7'/></col>"
            + "<col v='Price' t='d' ndx='2'><c r='0' v='0.35'/></col>"
            + "<range name='Quantities' x0='0' y0='1' x1='3' y1='1'/>"
            + "</ws>";

        /// <summary>
        /// A fresh uniquely named directory for each test instance, so files from one test never
        /// meet those of another.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory().FullName;
        readonly IPTExcelData data = new PTData();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        string InFolder(string name)
        {
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// Extra attributes must begin with a space, because they are placed right after the
        /// closing quote of target.
        /// </summary>
        int Export(string target, string attributes = "", string sheets = Parts)
        {
            return data.OpenSheetLoadData($"<Protools target='{InFolder(target)}'{attributes}>{sheets}</Protools>");
        }

        /// <summary>
        /// WorkbookFactory picks HSSF or XSSF from the bytes rather than the name, which lets the
        /// tests check the real format. Reading into memory first means no handle is left on the
        /// file.
        /// </summary>
        IWorkbook Read(string name)
        {
            return WorkbookFactory.Create(new MemoryStream(File.ReadAllBytes(InFolder(name))));
        }

        void Save(IWorkbook workbook, string name)
        {
            using (FileStream stream = File.Create(InFolder(name)))
            {
                workbook.Write(stream);
            }
        }

        [Theory]
        [InlineData("out.xlsx", typeof(XSSFWorkbook))]
        [InlineData("out.xls", typeof(HSSFWorkbook))]
        public void WritesNewWorkbookInTargetFormat(string target, Type format)
        {
            Assert.Equal(0, Export(target));

            IWorkbook workbook = Read(target);
            Assert.IsType(format, workbook);
            ISheet sheet = workbook.GetSheet("Parts");
            Assert.Equal("Bolt", sheet.GetRow(0).GetCell(0).StringCellValue);
            // w='20' is a width in characters, and NPOI reports widths in 1/256 of a character, so
            // the expected value is 20 * 256 = 5120.
            Assert.Equal(20 * 256, sheet.GetColumnWidth(0));
            for (int row = 0; row < 3; row++)
            {
                Assert.Equal(40, sheet.GetRow(row).GetCell(1).NumericCellValue);
            }
            Assert.Equal(7, sheet.GetRow(3).GetCell(1).NumericCellValue);
            // The value 7 sits in the 'i' column, and that column is expected to carry the integer
            // number format "0".
            Assert.Equal("0", sheet.GetRow(3).GetCell(1).CellStyle.GetDataFormatString());
            Assert.Equal(0.35, sheet.GetRow(0).GetCell(2).NumericCellValue);
            // Row 4 must not exist: the highest row in the request is row 3, so nothing past it is
            // created.
            Assert.Null(sheet.GetRow(4));
        }

        [Theory]
        [InlineData("src.xlsx", "out.xlsx")]
        [InlineData("src.xlsx", "src.xlsx")]
        [InlineData("src.xls", "out.xlsx")]
        public void ExportsIntoExistingWorkbook(string source, string target)
        {
            // The source format follows its extension. The src.xlsx to src.xlsx case overwrites
            // the file it reads from.
            IWorkbook existing = source.EndsWith(".xls") ? new HSSFWorkbook() : new XSSFWorkbook();
            existing.CreateSheet("Parts").CreateRow(6).CreateCell(5).SetCellValue("old");
            existing.CreateSheet("Other").CreateRow(0).CreateCell(0).SetCellValue("kept");
            existing.CreateSheet("Empty");
            Save(existing, source);

            // Parts and Empty already exist in the source, and Other is not named in the request.
            Assert.Equal(0, Export(target, $" src='{InFolder(source)}'", Parts + "<ws name='Empty'/>"));

            IWorkbook workbook = Read(target);
            // Three sheets mean that the existing Parts and Empty were reused, not added again,
            // and that Other was kept.
            Assert.Equal(3, workbook.NumberOfSheets);
            // The old cell at row 6, column 5 lies outside the request, and it is expected to come
            // back as an empty string, not as a missing cell.
            Assert.Equal("", workbook.GetSheet("Parts").GetRow(6).GetCell(5).StringCellValue);
            Assert.Equal(7, workbook.GetSheet("Parts").GetRow(3).GetCell(1).NumericCellValue);
            Assert.Equal("kept", workbook.GetSheet("Other").GetRow(0).GetCell(0).StringCellValue);
        }

        [Fact]
        public void DefinesAndReplacesNamedRange()
        {
            Assert.Equal(0, Export("first.xls"));
            // The first export writes .xls, where the formula comes back with the sheet name
            // unquoted.
            Assert.Equal("Parts!$B$1:$B$4", Read("first.xls").GetName("Quantities").RefersToFormula);

            // Lowering x1 from 3 to 1 shrinks the range to rows 0 to 1, which is $B$1:$B$2.
            string moved = Parts.Replace("x1='3'", "x1='1'");
            Assert.Equal(0, Export("second.xlsx", $" src='{InFolder("first.xls")}'", moved));
            IWorkbook workbook = Read("second.xlsx");
            // Exactly one name means the old Quantities from first.xls was replaced, not kept
            // beside the new one.
            Assert.Equal(1, workbook.NumberOfNames);
            // Quotes are stripped because the sheet name may come back quoted, in the form
            // CellRange.Reference writes it.
            Assert.Equal("Parts!$B$1:$B$2", workbook.GetName("Quantities").RefersToFormula.Replace("'", ""));
        }

        [Fact]
        public void VerifiesWorkbookFiles()
        {
            IWorkbook xlsx = new XSSFWorkbook();
            xlsx.CreateSheet("Parts");
            Save(xlsx, "good.xlsx");
            IWorkbook xls = new HSSFWorkbook();
            xls.CreateSheet("Parts");
            Save(xls, "good.xls");
            // Plain text under a workbook extension, so opening it has to fail.
            File.WriteAllText(InFolder("bad.xls"), "no workbook");

            Assert.Equal(0, data.VerifyExcelFile(InFolder("good.xlsx")));
            Assert.Equal(0, data.VerifyExcelFile(InFolder("good.xls")));
            // An unreadable file, a missing file and an empty path all give the same code.
            Assert.Equal(25676, data.VerifyExcelFile(InFolder("bad.xls")));
            Assert.Equal(25676, data.VerifyExcelFile(InFolder("missing.xlsx")));
            Assert.Equal(InFolder("missing.xlsx"), data.GetLastXLErrorParam());
            Assert.Equal(25676, data.VerifyExcelFile(""));
            // For an empty path, the error parameter is a single space, not an empty string.
            Assert.Equal(" ", data.GetLastXLErrorParam());
        }

        [Theory]
        [InlineData("<Protools target='{0}/out.xlsx' src='{0}/missing.xlsx'/>", 25676, "{0}/missing.xlsx")]
        [InlineData("<Protools target='{0}/none/out.xlsx'/>", 25677, "{0}/none/out.xlsx")]
        [InlineData("<Protools target='{0}/out.xlsx'><ws name='Parts'>", 25684, "")]
        [InlineData("<Protools src='{0}/src.xlsx' target='{0}/out.xlsx'/>", 25684, "")]
        public void ReportsFailedRequests(string request, int code, string param)
        {
            // Each request and expected parameter has {0} replaced by the test folder, so the
            // paths match the ones the library reports.
            Assert.Equal(code, data.OpenSheetLoadData(string.Format(request, folder)));
            Assert.Equal(string.Format(param, folder), data.GetLastXLErrorParam());
        }

        [Fact]
        public void MarksNonNumericValueAndStillSaves()
        {
            // A non-numeric value in the 'd' column makes the call fail with 25684, yet the
            // workbook is still written, with "?????" in that cell.
            Assert.Equal(25684, Export("out.xlsx", "", Parts.Replace("v='0.35'", "v='abc'")));
            Assert.Equal("?????", Read("out.xlsx").GetSheet("Parts").GetRow(0).GetCell(2).StringCellValue);
        }

        [Fact]
        [UnsupportedOSPlatform("windows")]
        public void OpensSavedWorkbookThroughTheSystem()
        {
            // The PATH holds only this folder: first with no opener (xdg-open and the like), then with one that notes what it opens.
            string path = Environment.GetEnvironmentVariable("PATH");
            // The fake opener writes the path it was given into this file.
            string opened = InFolder("opened");
            Environment.SetEnvironmentVariable("PATH", folder);
            try
            {
                // No opener can be found on this PATH, so the call gives 25686, but the workbook
                // has already been saved.
                Assert.Equal(25686, Export("out.xlsx", " launchExcel='1'"));
                Assert.True(File.Exists(InFolder("out.xlsx")));

                // A shell script named xdg-open that echoes its first argument into the opened
                // file.
                File.WriteAllText(InFolder("xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
                // Without the execute bit, the script would not be run when it is looked up on the
                // PATH.
                File.SetUnixFileMode(InFolder("xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                Assert.Equal(0, Export("out.xlsx", " launchExcel='1'"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // The opener runs in its own process, so the test polls for up to 10 seconds. It waits
            // for content as well as the file, because the file can exist before echo has written
            // to it.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0, 10000));
            // echo adds a newline after the path.
            Assert.Equal(InFolder("out.xlsx") + "\n", File.ReadAllText(opened));
        }
    }
}
