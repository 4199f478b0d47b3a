// Stand-in for the GemBox.Spreadsheet component: only the members that PTExcelExport calls,
// handing the work on to NPOI's cells and cell styles.
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using System;
using System.Collections.Generic;

namespace GemBox.Spreadsheet
{
    // Rows and columns are zero-based; the last row and column belong to the range.
    public class CellRange
    {
        readonly ISheet sheet;
        readonly int firstRow;
        readonly int firstColumn;
        readonly int lastRow;
        readonly int lastColumn;

        internal CellRange(ISheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            if (firstRow < 0 || firstColumn < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(firstRow), "A cell range starts at row 0 and column 0 or after.");
            }

            this.sheet = sheet;
            this.firstRow = firstRow;
            this.firstColumn = firstColumn;
            this.lastRow = lastRow;
            this.lastColumn = lastColumn;
        }

        public ExcelCell this[int row, int column]
        {
            get { return new ExcelCell(sheet, firstRow + row, firstColumn + column); }
        }

        public CellRange GetSubrangeAbsolute(int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            return new CellRange(sheet, firstRow, firstColumn, lastRow, lastColumn);
        }

        public object Value
        {
            set
            {
                foreach (ExcelCell cell in EachCell())
                {
                    cell.Value = value;
                }
            }
        }

        public CellStyle Style
        {
            set
            {
                // GemBox's CellStyle also carries fonts, fills, borders and alignment. This stub's
                // CellStyle holds and applies only the number format.
                ICellStyle style = sheet.Workbook.CreateCellStyle();
                style.DataFormat = sheet.Workbook.CreateDataFormat().GetFormat(value.NumberFormat);
                foreach (ExcelCell cell in EachCell())
                {
                    cell.Allocate().CellStyle = style;
                }
            }
        }

        internal string Reference
        {
            get
            {
                return "'" + sheet.SheetName.Replace("'", "''") + "'!"
                    + new CellReference(firstRow, firstColumn, true, true).FormatAsString() + ":"
                    + new CellReference(lastRow, lastColumn, true, true).FormatAsString();
            }
        }

        IEnumerable<ExcelCell> EachCell()
        {
            for (int row = firstRow; row <= lastRow; row++)
            {
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    yield return new ExcelCell(sheet, row, column);
                }
            }
        }
    }

    public class ExcelCell
    {
        readonly ISheet sheet;
        readonly int row;
        readonly int column;

        internal ExcelCell(ISheet sheet, int row, int column)
        {
            this.sheet = sheet;
            this.row = row;
            this.column = column;
        }

        // A string makes a text cell, a number a numeric cell; reading gives back the string or the number.
        public object Value
        {
            get
            {
                ICell cell = sheet.GetRow(row)?.GetCell(column);
                if (cell != null && cell.CellType == CellType.Numeric)
                {
                    return cell.NumericCellValue;
                }

                return cell != null && cell.CellType == CellType.String ? cell.StringCellValue : null;
            }
            set
            {
                if (value is string text)
                {
                    Allocate().SetCellValue(text);
                }
                else
                {
                    // Any value that is not a string becomes a double here, so null gives 0 and
                    // true gives 1. GemBox keeps null, booleans and dates as such.
                    Allocate().SetCellValue(Convert.ToDouble(value));
                }
            }
        }

        internal ICell Allocate()
        {
            IRow cells = sheet.GetRow(row) ?? sheet.CreateRow(row);
            return cells.GetCell(column) ?? cells.CreateCell(column);
        }
    }

    public class CellStyle
    {
        public string NumberFormat { get; set; }
    }
}
