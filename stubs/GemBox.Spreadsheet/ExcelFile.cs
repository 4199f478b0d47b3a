// Stand-in for the GemBox.Spreadsheet component: only the members that PTExcelExport calls,
// handing the reading and writing of .xls and .xlsx workbooks on to NPOI.
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Collections.Generic;
using System.IO;

namespace GemBox.Spreadsheet
{
    public static class SpreadsheetInfo
    {
        // Kept as given: the stand-in holds none of the component's code, so it checks and unlocks nothing.
        private static string LicenseKey { get; set; }

        public static void SetLicense(string licenseKey)
        {
            LicenseKey = licenseKey;
        }
    }

    public enum XlsxOptions
    {
        PreserveKeepOpen
    }

    public enum XlsOptions
    {
        PreserveAll
    }

    public class ExcelFile
    {
        IWorkbook workbook = new XSSFWorkbook();

        public ExcelWorksheetCollection Worksheets
        {
            get { return new ExcelWorksheetCollection(workbook); }
        }

        // Both loads read the file into memory, so that it is neither kept open nor changed.
        public void LoadXlsx(string fileName, XlsxOptions options)
        {
            // The options argument is ignored here. In GemBox, it chooses how much of the loaded
            // file is preserved for saving.
            workbook = new XSSFWorkbook(new MemoryStream(File.ReadAllBytes(fileName)));
        }

        public void LoadXls(string fileName, XlsOptions options)
        {
            workbook = new HSSFWorkbook(new MemoryStream(File.ReadAllBytes(fileName)));
        }

        public void SaveXls(string fileName)
        {
            // Converting between formats keeps only what CopyTo carries. GemBox also keeps fonts,
            // fills, borders and alignment when it saves into the other format.
            Save(workbook is HSSFWorkbook ? workbook : CopyTo(new HSSFWorkbook()), fileName);
        }

        public void SaveXlsx(string fileName)
        {
            XSSFWorkbook target = workbook as XSSFWorkbook ?? (XSSFWorkbook)CopyTo(new XSSFWorkbook());
            string name = fileName.ToLower();
            XSSFRelation package = name.EndsWith("xlsm") ? XSSFRelation.MACROS_WORKBOOK
                : name.EndsWith("xltx") ? XSSFRelation.TEMPLATE_WORKBOOK
                : name.EndsWith("xltm") ? XSSFRelation.MACRO_TEMPLATE_WORKBOOK
                : XSSFRelation.WORKBOOK;
            target.GetPackagePart().ContentType = package.ContentType;
            Save(target, fileName);
        }

        static void Save(IWorkbook target, string fileName)
        {
            using (FileStream stream = File.Create(fileName))
            {
                target.Write(stream);
            }
        }

        // Carries the sheets, cell values, number formats, column widths and names into a workbook of the other format.
        IWorkbook CopyTo(IWorkbook target)
        {
            Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
            foreach (ISheet sheet in workbook)
            {
                ISheet copy = target.CreateSheet(sheet.SheetName);
                foreach (IRow row in sheet)
                {
                    IRow rowCopy = copy.CreateRow(row.RowNum);
                    foreach (ICell cell in row)
                    {
                        ICell cellCopy = rowCopy.CreateCell(cell.ColumnIndex);
                        switch (cell.CellType)
                        {
                            case CellType.Numeric:
                                cellCopy.SetCellValue(cell.NumericCellValue);
                                break;
                            case CellType.String:
                                cellCopy.SetCellValue(cell.StringCellValue);
                                break;
                            case CellType.Boolean:
                                cellCopy.SetCellValue(cell.BooleanCellValue);
                                break;
                            case CellType.Formula:
                                cellCopy.SetCellFormula(cell.CellFormula);
                                break;
                        }

                        string format = cell.CellStyle.GetDataFormatString();
                        if (!styles.TryGetValue(format, out ICellStyle style))
                        {
                            style = target.CreateCellStyle();
                            style.DataFormat = target.CreateDataFormat().GetFormat(format);
                            styles[format] = style;
                        }
                        cellCopy.CellStyle = style;
                    }
                }

                int columns = System.Math.Min(workbook.SpreadsheetVersion.MaxColumns, target.SpreadsheetVersion.MaxColumns);
                for (int column = 0; column < columns; column++)
                {
                    if (sheet.GetColumnWidth(column) != sheet.DefaultColumnWidth * 256)
                    {
                        copy.SetColumnWidth(column, sheet.GetColumnWidth(column));
                    }
                }
            }

            foreach (IName name in workbook.GetAllNames())
            {
                IName nameCopy = target.CreateName();
                nameCopy.SheetIndex = name.SheetIndex;
                nameCopy.NameName = name.NameName;
                nameCopy.RefersToFormula = name.RefersToFormula;
            }

            return target;
        }
    }

    public class ExcelWorksheetCollection
    {
        readonly IWorkbook workbook;

        internal ExcelWorksheetCollection(IWorkbook workbook)
        {
            this.workbook = workbook;
        }

        public ExcelWorksheet this[string name]
        {
            get
            {
                ISheet sheet = workbook.GetSheet(name);
                return sheet == null ? null : new ExcelWorksheet(sheet);
            }
        }

        public ExcelWorksheet Add(string name)
        {
            return new ExcelWorksheet(workbook.CreateSheet(name));
        }

        public IEnumerator<ExcelWorksheet> GetEnumerator()
        {
            foreach (ISheet sheet in workbook)
            {
                yield return new ExcelWorksheet(sheet);
            }
        }
    }
}
