// Stand-in for the GemBox.Spreadsheet component: only the members that PTExcelExport calls,
// handing the work on to NPOI's sheets, rows and defined names.
using NPOI.SS;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;

namespace GemBox.Spreadsheet
{
    public class ExcelWorksheet
    {
        readonly ISheet sheet;

        internal ExcelWorksheet(ISheet sheet)
        {
            this.sheet = sheet;
        }

        public CellRange Cells
        {
            get
            {
                SpreadsheetVersion version = sheet.Workbook.SpreadsheetVersion;
                return new CellRange(sheet, 0, 0, version.LastRowIndex, version.LastColumnIndex);
            }
        }

        public ExcelColumnCollection Columns
        {
            get { return new ExcelColumnCollection(sheet); }
        }

        public NamedRangeCollection NamedRanges
        {
            get { return new NamedRangeCollection(sheet); }
        }

        public IEnumerable<ExcelRow> Rows
        {
            get
            {
                foreach (IRow row in sheet)
                {
                    yield return new ExcelRow(row);
                }
            }
        }

        // The range over every cell that the sheet holds; on a sheet with none, a range with no cells.
        public CellRange GetUsedCellRange()
        {
            int firstRow = int.MaxValue;
            int firstColumn = int.MaxValue;
            int lastRow = -1;
            int lastColumn = -1;
            foreach (IRow row in sheet)
            {
                if (row.LastCellNum > 0)
                {
                    firstRow = Math.Min(firstRow, row.RowNum);
                    lastRow = Math.Max(lastRow, row.RowNum);
                    firstColumn = Math.Min(firstColumn, row.FirstCellNum);
                    lastColumn = Math.Max(lastColumn, row.LastCellNum - 1);
                }
            }

            return new CellRange(sheet, firstRow, firstColumn, lastRow, lastColumn);
        }
    }

    public class ExcelColumnCollection
    {
        readonly ISheet sheet;

        internal ExcelColumnCollection(ISheet sheet)
        {
            this.sheet = sheet;
        }

        public ExcelColumn this[int index]
        {
            get { return new ExcelColumn(sheet, index); }
        }
    }

    public class ExcelColumn
    {
        readonly ISheet sheet;
        readonly int index;

        internal ExcelColumn(ISheet sheet, int index)
        {
            this.sheet = sheet;
            this.index = index;
        }

        // In 1/256 of a character.
        public int Width
        {
            // Width can only be set in this stub, while GemBox's ExcelColumn.Width can also be
            // read.
            set { sheet.SetColumnWidth(index, value); }
        }
    }

    public class ExcelRow
    {
        readonly IRow row;

        internal ExcelRow(IRow row)
        {
            this.row = row;
        }

        public IEnumerable<ExcelCell> AllocatedCells
        {
            get
            {
                foreach (ICell cell in row)
                {
                    yield return new ExcelCell(row.Sheet, cell.RowIndex, cell.ColumnIndex);
                }
            }
        }
    }

    public class NamedRangeCollection
    {
        readonly ISheet sheet;

        internal NamedRangeCollection(ISheet sheet)
        {
            this.sheet = sheet;
        }

        // A name defined for this sheet or for the whole workbook; null where there is none.
        public NamedRange this[string name]
        {
            get
            {
                int sheetIndex = sheet.Workbook.GetSheetIndex(sheet);
                foreach (IName definedName in sheet.Workbook.GetNames(name))
                {
                    if (definedName.SheetIndex == sheetIndex || definedName.SheetIndex == -1)
                    {
                        return new NamedRange(sheet.Workbook, definedName);
                    }
                }

                return null;
            }
        }

        public void Add(string name, CellRange range, bool workbookScope)
        {
            IName definedName = sheet.Workbook.CreateName();
            if (!workbookScope)
            {
                definedName.SheetIndex = sheet.Workbook.GetSheetIndex(sheet);
            }
            definedName.NameName = name;
            definedName.RefersToFormula = range.Reference;
        }
    }

    public class NamedRange
    {
        readonly IWorkbook workbook;
        readonly IName definedName;

        internal NamedRange(IWorkbook workbook, IName definedName)
        {
            this.workbook = workbook;
            this.definedName = definedName;
        }

        public void Delete()
        {
            workbook.RemoveName(definedName);
        }
    }
}
