/*
 * Builds or updates an Excel workbook from an XML description held in a string, then saves it with
 * the GemBox.Spreadsheet library. OpenSheetLoadData reads the XML forward in one pass. The
 * Protools root creates the workbook and can load a source file. A ws element picks a sheet, col
 * sets the current column, its type and width, c writes values into that column, and range defines
 * a named range. Because parsing is forward-only, element and attribute order matters. Results are
 * resource string IDs, with 0 meaning success, and the details are kept in static fields that
 * clearErrorInfo resets at the start of each public operation.
 */
using GemBox.Spreadsheet;
using System;
using System.Xml;
using System.Diagnostics;

using System.IO;

namespace PTExcelExport
{
    /// <summary>
    /// Integer results are resource string IDs, with 0 for success. The two getters return the text
    /// and exception message recorded by the most recent failure.
    /// </summary>
    public interface IPTExcelData
    {
        /// <summary>
        /// Takes the whole XML document as text, not a path. Builds and saves the workbook it
        /// describes and returns 0 or the last error ID recorded along the way.
        /// </summary>
        int OpenSheetLoadData(string protoolsData);

        /// <summary>
        /// Returns 0 if the file loads, and IDS_PT_EXCEL_FILE_NOT_FOUND for an empty path or for
        /// any load failure.
        /// </summary>
        int VerifyExcelFile(string pathAndfilename);

        /// <summary>
        /// Returns the file path for load and save failures; for other errors it is empty or a
        /// single space.
        /// </summary>
        string GetLastXLErrorParam(); 
        string GetLastExceptionText();
    }



    /// <summary>
    /// The error state is static, so it is shared by every instance and always reflects whichever
    /// call ran last.
    /// </summary>
    public class PTData : IPTExcelData
    {
        // String ID's in resource file
        const int IDS_PT_EXCEL_FILE_NOT_FOUND       = 25676;
        const int IDS_PT_EXCEL_FILE_CAN_NOT_SAVE    = 25677;
        const int IDS_PT_EXCEL_FILES_DIFFERENT_VERSION  = 25678;
        const int IDS_PT_EXCEL_INVALID_FILE_EXTENSION = 25679;
        const int IDS_PT_EXCEL_TOO_MANY_ROWS    = 25680;
        const int IDS_PT_EXCEL_TOO_MANY_COLS = 25681;
        const int IDS_PT_EXCEL_TOO_MANY_WORKSHEETS = 25682;
        const int IDS_PT_EXCEL_CANT_CREATE_FILE_TYPE = 25683;
        const int IDS_PT_EXCEL_PARSE_ERROR = 25684;
        const int IDS_PT_EXCEL_FILE_CAN_NOT_OPEN_W = 25685;
        const int IDS_PT_EXCEL_CANT_LAUNCH_EXCEL = 25686;

        /// <summary>
        /// Set only by launchExcel="1" on the Protools element. When set, the saved file is opened
        /// through the shell. It is an instance field that clearErrorInfo does not touch, so once
        /// set it stays true for later calls on the same instance.
        /// </summary>
        bool bLaunchExcel = false;

        /// <summary>
        /// OpenSheetLoadData returns this value at its end, so errors recorded by steps that carry
        /// on still reach the caller.
        /// </summary>
        private static int last_PT_ExcelErrorNum = 0;
        private static string last_PT_ExcelErrorText = "";

        /// <summary>
        /// Holds the Message of the last caught exception, for GetLastExceptionText.
        /// </summary>
        private static string lastException = "";


        public int VerifyExcelFile(string pathAndfilename)
        {
            clearErrorInfo();

            // An empty path is rejected without touching the disk, and the parameter text is set
            // to one space.
            if (pathAndfilename.Length == 0)
            {
                last_PT_ExcelErrorText = " ";
                return IDS_PT_EXCEL_FILE_NOT_FOUND;
            }

            try
            {
                ExcelFile workbook = new ExcelFile();

                // The extension test is case-insensitive because of ToLower. Anything not ending
                // in these four suffixes, including .xls or no extension, is loaded as binary XLS.
                if ((pathAndfilename.ToLower().EndsWith("xlsx")) ||
                    (pathAndfilename.ToLower().EndsWith("xlsm")) ||
                    (pathAndfilename.ToLower().EndsWith("xltm")) ||
                    (pathAndfilename.ToLower().EndsWith("xltx")) )
                {
                    workbook.LoadXlsx(pathAndfilename, XlsxOptions.PreserveKeepOpen);
                }
                else
                {
                    workbook.LoadXls(pathAndfilename, XlsOptions.PreserveAll);
                }

                // Loading is the whole check; the loaded workbook is discarded.
                return 0;
            }
            catch (System.Exception exp)
            {
                // Every load failure maps to the same ID, whether the file is missing, unreadable
                // or in the wrong format. The path becomes the parameter text and the exception
                // message is kept.
                lastException = exp.Message; 
                last_PT_ExcelErrorText = pathAndfilename;
                return IDS_PT_EXCEL_FILE_NOT_FOUND;
            }
        }


        public int OpenSheetLoadData(string protoolsData)
        {
            clearErrorInfo();

            try
            {
                // Malformed XML makes Read throw, and the outermost catch turns that into
                // IDS_PT_EXCEL_PARSE_ERROR without saving.
                XmlTextReader reader = new XmlTextReader(new StringReader(protoolsData));

                // Only a Protools element creates the workbook. If none appears, ef is still null
                // at save time, the save throws, and the method returns
                // IDS_PT_EXCEL_FILE_CAN_NOT_SAVE.
                ExcelFile ef = null;

                // Set by ws. A c, col or range element before any ws dereferences null, and the
                // handler around that step catches it.
                ExcelWorksheet wks = null; 

                XmlNodeType NodeType = reader.NodeType;

                string srcFilename = "";
                string destFilename = "";

                // This cursor state carries across elements. cellColumn comes from a col's ndx
                // attribute; cellRow and cellEnd are the first and last rows written by the
                // current c element.
                int cellColumn = -1; 
                int cellRow = -1;
                int cellEnd = -1;

                // '0' means no type is set. cellType belongs to the current c element and colType
                // to the current column.
                char cellType = '0'; 
                char colType  = 'g';

                while (reader.Read())
                {
                    NodeType = reader.NodeType;
                    if (NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "c":
                                reader.MoveToFirstAttribute();
                                // A c element is handled only when its first attribute is r,
                                // otherwise it is skipped. A non-numeric r throws outside any
                                // inner try, reaches the outermost catch and ends the run without
                                // saving.
                                if (reader.Name.Equals("r"))
                                {
                                    cellEnd = cellRow = Int32.Parse(reader.Value);
                                    cellType = '0'; 

                                    // Attributes are taken in document order and v writes at once,
                                    // so t and end affect the write only if they come before v.
                                    // For example, <c r="3" end="5" t="i" v="7"/> writes 7 to rows
                                    // 3 to 5 of the current column; with v before end, only row 3
                                    // is written.
                                    while (reader.MoveToNextAttribute())
                                    {
                                        switch (reader.Name)
                                        {
                                            case "v":
                                                try
                                                {
                                                    if (cellType == '0') 
                                                    {
                                                        // With no t on the cell, the column's type decides
                                                        // how the value is converted.
                                                        cellType = colType; 
                                                    }

                                                    switch (cellType)
                                                    {
                                                        case 's':
                                                            try 
                                                            {
                                                                // When cellEnd equals cellRow a single cell is
                                                                // written. Otherwise the same value fills the
                                                                // vertical span in the current column.
                                                                if (cellRow == cellEnd) 
                                                                {
                                                                    wks.Cells[cellRow, cellColumn].Value = reader.Value; 
                                                                }
                                                                else
                                                                {
                                                                    wks.Cells.GetSubrangeAbsolute(cellRow, cellColumn, cellEnd, cellColumn).Value = reader.Value; 
                                                                }
                                                            }
                                                            catch (System.Exception exp)
                                                            {
                                                                // If the write fails, the error is recorded, "?????"
                                                                // goes into the same cells and parsing continues. If
                                                                // wks is null the placeholder write also throws, and
                                                                // the enclosing handler catches that.
                                                                lastException = exp.Message;
                                                                last_PT_ExcelErrorText = "";
                                                                last_PT_ExcelErrorNum = IDS_PT_EXCEL_PARSE_ERROR;

                                                                if (cellRow == cellEnd)
                                                                {
                                                                    wks.Cells[cellRow, cellColumn].Value = "?????"; 
                                                                }
                                                                else
                                                                {
                                                                    wks.Cells.GetSubrangeAbsolute(cellRow, cellColumn, cellEnd, cellColumn).Value = "?????"; 
                                                                }
                                                            }

                                                            break;

                                                        case 'i':
                                                        case 'd':
                                                        case 'm':
                                                        case 'p':
                                                            try 
                                                            {
                                                                if (cellRow == cellEnd) 
                                                                {
                                                                    // Convert.ToDecimal parses with the current culture,
                                                                    // so a value like "12.5" depends on its decimal
                                                                    // separator. A value like "abc" throws here and
                                                                    // leaves "?????" in the cell.
                                                                    wks.Cells[cellRow, cellColumn].Value = Convert.ToDecimal(reader.Value);
                                                                }
                                                                else
                                                                {
                                                                    wks.Cells.GetSubrangeAbsolute(cellRow, cellColumn, cellEnd, cellColumn).Value = Convert.ToDecimal(reader.Value);
                                                                }
                                                            }
                                                            catch (System.Exception exp)
                                                            {
                                                                lastException = exp.Message;
                                                                last_PT_ExcelErrorText = "";
                                                                last_PT_ExcelErrorNum = IDS_PT_EXCEL_PARSE_ERROR;

                                                                if (cellRow == cellEnd)
                                                                {
                                                                    wks.Cells[cellRow, cellColumn].Value = "?????";
                                                                }
                                                                else
                                                                {
                                                                    wks.Cells.GetSubrangeAbsolute(cellRow, cellColumn, cellEnd, cellColumn).Value = "?????";
                                                                }
                                                            }

                                                            break;

                                                        default:
                                                            // Any other type writes nothing and records a parse
                                                            // error. This includes '0', the case where neither
                                                            // the cell nor its column supplied t.
                                                            last_PT_ExcelErrorText = "";
                                                            last_PT_ExcelErrorNum = IDS_PT_EXCEL_PARSE_ERROR;
                                                            break;
                                                    }
                                                }
                                                catch (System.Exception exp)
                                                {
                                                    // Catches anything escaping the type switch for this
                                                    // value, records a parse error, and moves on to the
                                                    // next attribute.
                                                    lastException = exp.Message;
                                                    last_PT_ExcelErrorText = "";
                                                    last_PT_ExcelErrorNum = IDS_PT_EXCEL_PARSE_ERROR;
                                                }

                                                break;
                                            case "t":
                                                // Only the first character is kept, so "int" acts
                                                // like "i". An empty t throws outside the inner
                                                // handlers and ends the run without saving.
                                                cellType = reader.Value[0]; 

                                                break;
                                            case "end":
                                                // The inclusive last row of the span; it is read by
                                                // a v that follows it.
                                                cellEnd = Int32.Parse(reader.Value);
                                                break;
                                        }
                                    }
                                }

                                // Moves the reader back from the attributes to the element so the
                                // next Read advances past it correctly.
                                reader.MoveToElement();
                                break;
                            case "col":
                                // cellRow is set to 0 so the closing-tag formatting runs for this
                                // column. colType is reset so a column without t does not inherit
                                // the previous column's type. cellColumn keeps its previous value
                                // until ndx is read.
                                cellRow = 0; 
                                colType = '0';
                                reader.MoveToFirstAttribute();
                                // The first attribute must be v, and its value is not used. The
                                // other attributes are read only after it.
                                if (reader.Name.Equals("v"))
                                {
                                    while (reader.MoveToNextAttribute())
                                    {
                                        switch (reader.Name)
                                        {
                                            case "t":
                                                colType = reader.Value[0];
                                                break;
                                            case "ndx":
                                                cellColumn = Int32.Parse(reader.Value);
                                                break;
                                            case "w":
                                                // This uses cellColumn as it stands, so ndx must
                                                // come before w or the previous column is resized.
                                                // For example, w="12" gives 12 * 256 = 3072. A width
                                                // of 0 or 1 is ignored.
                                                int iWidth = Int32.Parse(reader.Value);
                                                if ((iWidth > 1) && (cellColumn >= 0))
                                                {
                                                    //Convert width to multiple of 256 for General format.
                                                    wks.Columns[cellColumn].Width = iWidth * 256;
                                                }
                                                break;
                                        }
                                    }
                                }

                                reader.MoveToElement();
                                break;
                            case "range":
                                try
                                {
                                    int x0 = -1;
                                    int x1 = -1;
                                    int y0 = -1;
                                    int y1 = -1;
                                    // The first attribute must be name; without it the element is
                                    // ignored.
                                    reader.MoveToFirstAttribute();
                                    if (reader.Name.Equals("name"))
                                    {
                                        string rangeName = reader.Value;
                                        while (reader.MoveToNextAttribute())
                                        {

                                            switch (reader.Name)
                                            {
                                                case "x0":
                                                    // x values are rows and y values are columns,
                                                    // because GetSubrangeAbsolute takes first row, first
                                                    // column, last row, last column. Any coordinate left
                                                    // at -1 makes Add throw, and the run aborts with a
                                                    // parse error.
                                                    x0 = Int32.Parse(reader.Value);
                                                    break;
                                                case "x1":
                                                    x1 = Int32.Parse(reader.Value);
                                                    break;
                                                case "y0":
                                                    y0 = Int32.Parse(reader.Value);
                                                    break;
                                                case "y1":
                                                    y1 = Int32.Parse(reader.Value);
                                                    break;
                                            }
                                        }

                                        try
                                        {
                                            // Removes an existing range of the same name so Add
                                            // can redefine it. A name that does not exist throws
                                            // here, and that is ignored.
                                            wks.NamedRanges[rangeName].Delete();
                                        }
                                        catch (System.Exception)
                                        {
                                        }

                                        wks.NamedRanges.Add(rangeName, wks.Cells.GetSubrangeAbsolute(x0, y0, x1, y1), true);

                                    }
                                }
                                catch (System.Exception exp)
                                {
                                    lastException = exp.Message;
                                    last_PT_ExcelErrorText = "";
                                    last_PT_ExcelErrorNum = IDS_PT_EXCEL_PARSE_ERROR;
                                    // A failed range aborts the whole run before the workbook is
                                    // saved.
                                    return IDS_PT_EXCEL_PARSE_ERROR;
                                }
                                break;
                            case "ws":
                                try
                                {
                                    // Cleared first so the null check below can tell whether an
                                    // existing sheet was found.
                                    wks = null;
                                    reader.MoveToFirstAttribute();
                                    if (reader.Name.Equals("name"))
                                    {
                                        try
                                        {
                                            // An existing sheet keeps its formatting, but the
                                            // values in its used range are set to "" before reuse.
                                            // If the lookup or clearing throws, wks stays null and
                                            // a new sheet is added instead.
                                            CellRange rg = ef.Worksheets[reader.Value].GetUsedCellRange();
                                            rg.Value = "";

                                            wks = ef.Worksheets[reader.Value];
                                        }
                                        catch (System.Exception)
                                        {
                                        }

                                        if (wks == null)
                                        {
                                            wks = ef.Worksheets.Add(reader.Value);
                                        }

                                        // Resets the cursor so the new sheet does not write into
                                        // the previous sheet's column.
                                        cellColumn = -1;
                                        cellRow = -1;
                                    }

                                    reader.MoveToElement();
                                }
                                catch (System.Exception exp)
                                {
                                    lastException = exp.Message;
                                    last_PT_ExcelErrorText = "";
                                    last_PT_ExcelErrorNum = IDS_PT_EXCEL_PARSE_ERROR;
                                    return IDS_PT_EXCEL_PARSE_ERROR;
                                }
                                break;
                            case "Protools":
                                try
                                {
                                    reader.MoveToFirstAttribute();
                                    // target must be the first attribute, otherwise the run stops
                                    // with a parse error before any workbook exists.
                                    if (reader.Name.Equals("target"))
                                    {
                                        destFilename = reader.Value;

                                        while (reader.MoveToNextAttribute()) 
                                        {
                                            switch (reader.Name)
                                            {
                                                case "src":
                                                    srcFilename = reader.Value;
                                                    break;

                                                case "type":
                                                    Int32.Parse(reader.Value);
                                                    break;
                                                case "launchExcel":
                                                    // Only the exact value "1" turns launching on.
                                                    if (reader.Value.Equals("1"))
                                                    {
                                                        bLaunchExcel = true;
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        last_PT_ExcelErrorText = "";
                                        last_PT_ExcelErrorNum = IDS_PT_EXCEL_PARSE_ERROR;
                                        return IDS_PT_EXCEL_PARSE_ERROR;
                                    }

                                    // A fresh workbook is created for each Protools element,
                                    // replacing any earlier one.
                                    ef = new ExcelFile();

                                    // A src of one character or less is treated as no source file.
                                    // A failed load returns IDS_PT_EXCEL_FILE_NOT_FOUND with that
                                    // path as the parameter.
                                    if (srcFilename.Length > 1)
                                    {
                                        int loadResult = LoadExcelFile(ef, srcFilename);
                                        if (loadResult > 0)
                                        {
                                            return loadResult;
                                        }
                                    }
                                }
                                catch (System.Exception exp)
                                {
                                    lastException = exp.Message;
                                    last_PT_ExcelErrorNum = IDS_PT_EXCEL_PARSE_ERROR;
                                    last_PT_ExcelErrorText = "";
                                    return IDS_PT_EXCEL_PARSE_ERROR;
                                }

                                reader.MoveToElement();
                                break;
                            default:
                                break;
                        }
                    }
                    else if (NodeType == XmlNodeType.EndElement)
                    {
                        // This fires only for <col>...</col>, not for a self-closing <col/>,
                        // because XmlTextReader reports no EndElement for empty elements. cellRow
                        // here is the r of the last c inside the column, or 0 if there was none.
                        if (reader.Name.CompareTo("col") == 0 && cellRow > -1)
                        {
                            switch (colType)
                            {
                                case 'i':
                                    
                                    try 
                                    {
                                        CellStyle cs = new CellStyle();
                                        cs.NumberFormat = "0";
                                        // Gives rows 0 through cellRow of the column the
                                        // whole-number format "0". For example, if the last cell
                                        // had r="10", rows 0 to 10 are formatted.
                                        wks.Cells.GetSubrangeAbsolute(0, cellColumn, cellRow, cellColumn).Style = cs;
                                    }
                                    catch (System.Exception exp)
                                    {
                                        lastException = exp.Message;
                                        last_PT_ExcelErrorText = "";
                                        last_PT_ExcelErrorNum = IDS_PT_EXCEL_PARSE_ERROR;
                                    }
                                    break;
                                case 'p':
                                    break;
                            }
                        }
                    }

                }

                try 
                {
                    // The target's extension picks the format: the four OOXML suffixes save as
                    // XLSX, and anything else saves as XLS.
                    if (is2003Filename(destFilename))
                    {
                        // The file is saved even when cell or column steps recorded errors, so it
                        // can be written while the method still returns IDS_PT_EXCEL_PARSE_ERROR.
                        ef.SaveXls(destFilename);
                    }
                    else
                    {
                        ef.SaveXlsx(destFilename);
                    }
                }
                catch (System.Exception exp)
                {
                    lastException = exp.Message;
                    // A save failure returns at once with the target path as the parameter, and no
                    // launch is attempted.
                    last_PT_ExcelErrorText = destFilename;
                    last_PT_ExcelErrorNum = IDS_PT_EXCEL_FILE_CAN_NOT_SAVE;
                    return last_PT_ExcelErrorNum;
                }

                if (bLaunchExcel == true)
                {
                    // Runs only after a successful save; a launch failure replaces any earlier
                    // error ID.
                    TryToDisplayGeneratedFile(destFilename); 
                }
            }
            catch (System.Exception exp)
            {
                // Anything not handled closer in ends up here and is reported as a parse error; if
                // it happens before the save, nothing is written.
                lastException = exp.Message; 
                last_PT_ExcelErrorText = "";
                last_PT_ExcelErrorNum = IDS_PT_EXCEL_PARSE_ERROR;
            }



            // This is 0 only if no step recorded an error, including the launch.
            return last_PT_ExcelErrorNum;
        }


        private static void TryToDisplayGeneratedFile(string fileName)
        {
            try
            {
                // UseShellExecute opens the file with whatever application is registered for its
                // extension. A failure is recorded as IDS_PT_EXCEL_CANT_LAUNCH_EXCEL, but the file
                // is already saved.
                Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
            }
            catch (System.Exception exp)
            {
                lastException = exp.Message;
                last_PT_ExcelErrorText = "";
                last_PT_ExcelErrorNum = IDS_PT_EXCEL_CANT_LAUNCH_EXCEL;
            }
        }


        public string GetLastXLErrorParam()
        {
            return last_PT_ExcelErrorText;
        }

        public string GetLastExceptionText() 
        {
            return lastException;
        }


        /// <summary>
        /// Resets all three static error fields, but not bLaunchExcel. Both public operations call
        /// this first, so errors from earlier calls do not leak into the new result.
        /// </summary>
        public void clearErrorInfo()
        {
            last_PT_ExcelErrorNum = 0;
            last_PT_ExcelErrorText = "";
            lastException = "";
        }


        public PTData()
        {
            // Registers the GemBox license before any ExcelFile is created; this runs on every
            // construction.
            SpreadsheetInfo.SetLicense("YOUR-LICENSE-KEY");
        }

        enum EXCEL_OPTION { SEGREGATED, MERGED_OBJECTS, FLAT_VIEW, UNDEFINED }



        /// <summary>
        /// Returns false only for the four OOXML suffixes, ignoring case. For example, "out.XLSX"
        /// gives false, while "out.xls", "out.csv" or an empty name give true.
        /// </summary>
        public bool is2003Filename(string docName)
        {
            if ((docName.ToLower().EndsWith("xlsx")) ||
                (docName.ToLower().EndsWith("xlsm")) ||
                (docName.ToLower().EndsWith("xltm")) ||
                (docName.ToLower().EndsWith("xltx")))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Static so it can share the load logic with callers that have no instance. On failure it
        /// sets all three error fields and returns IDS_PT_EXCEL_FILE_NOT_FOUND.
        /// </summary>
        public static int LoadExcelFile(ExcelFile ef, string docName)
        {
            try
            {
                if ((docName.ToLower().EndsWith("xlsx")) ||
                    (docName.ToLower().EndsWith("xlsm")) ||
                    (docName.ToLower().EndsWith("xltm")) ||
                    (docName.ToLower().EndsWith("xltx")))
                {
                    ef.LoadXlsx(docName, XlsxOptions.PreserveKeepOpen);
                }
                else
                {
                    ef.LoadXls(docName, XlsOptions.PreserveAll);
                }
            }
            catch (System.Exception exp)
            {
                lastException = exp.Message;
                last_PT_ExcelErrorNum = IDS_PT_EXCEL_FILE_NOT_FOUND;
                last_PT_ExcelErrorText = docName;
                return IDS_PT_EXCEL_FILE_NOT_FOUND;
            }
            return 0;
        }


        /// <summary>
        /// Loads the file the same way as LoadExcelFile, then visits each allocated cell in every
        /// row of every sheet. Any exception is swallowed, and nothing is returned or recorded.
        /// </summary>
        public static void DumpWorksheets(string docName)
        {
            try
            {
                ExcelFile ef = new ExcelFile();

                if ((docName.ToLower().EndsWith("xlsx")) ||
                    (docName.ToLower().EndsWith("xlsm")) ||
                    (docName.ToLower().EndsWith("xltm")) ||
                    (docName.ToLower().EndsWith("xltx")))
                {
                    ef.LoadXlsx(docName, XlsxOptions.PreserveKeepOpen);
                }
                else
                {
                    ef.LoadXls(docName, XlsOptions.PreserveAll);
                }

                foreach (ExcelWorksheet ws in ef.Worksheets) 
                {
                    foreach (ExcelRow wsRow in ws.Rows)
                    {
                        foreach (ExcelCell cell in wsRow.AllocatedCells)
                        {
                            string s = cell.Value as string;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

        }



        private static void SetCellRange(ExcelWorksheet ws, int curCol, int curRow)
        {
        }
    }
}
