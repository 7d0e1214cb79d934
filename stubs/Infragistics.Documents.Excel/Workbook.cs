// Replacement for Infragistics.Documents.Excel: workbook, worksheets, rows and cells, with .xls
// (Excel 97-2003) and .xlsx load and save handed on to NPOI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Infragistics.Documents.Excel
{
    public enum WorkbookFormat { Excel97To2003, Excel2007 }

    public class Workbook
    {
        private IWorkbook _book;

        public Workbook(WorkbookFormat format)
        {
            CurrentFormat = format;
            _book = format == WorkbookFormat.Excel97To2003 ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
            Worksheets = new WorksheetCollection(this);
        }

        private Workbook(IWorkbook book)
        {
            _book = book;
            CurrentFormat = book is HSSFWorkbook ? WorkbookFormat.Excel97To2003 : WorkbookFormat.Excel2007;
            Worksheets = new WorksheetCollection(this);
        }

        internal IWorkbook Book { get { return _book; } }

        public WorkbookFormat CurrentFormat { get; private set; }

        public WorksheetCollection Worksheets { get; }

        /// <summary>Reads an .xls or .xlsx file.</summary>
        public static Workbook Load(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new Workbook(WorkbookFactory.Create(stream));
            }
        }

        /// <summary>
        /// The program sets only the format the workbook was made in; a change of format is not
        /// offered.
        /// </summary>
        public void SetCurrentFormat(WorkbookFormat format)
        {
            // Infragistics converts the workbook to the new format here; this stub throws on any
            // format other than the one the workbook already has.
            if (format != CurrentFormat)
                throw new NotSupportedException("Changing the format of a workbook is not supported.");
        }

        public void Save(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                _book.Write(stream, false);
            }
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly Workbook _workbook;

        internal WorksheetCollection(Workbook workbook)
        {
            _workbook = workbook;
        }

        public int Count { get { return _workbook.Book.NumberOfSheets; } }

        /// <summary>
        /// Each read wraps the sheet in a new Worksheet, so two reads of one index are never the
        /// same object, unlike Infragistics, which keeps one Worksheet per sheet.
        /// </summary>
        public Worksheet this[int index] { get { return new Worksheet(_workbook.Book.GetSheetAt(index)); } }

        public Worksheet Add(string name)
        {
            return new Worksheet(_workbook.Book.CreateSheet(name));
        }

        public IEnumerator<Worksheet> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Worksheet
    {
        internal Worksheet(ISheet sheet)
        {
            Rows = new WorksheetRowCollection(sheet);
        }

        public WorksheetRowCollection Rows { get; }
    }

    /// <summary>The indexer creates a missing row; enumeration yields only rows that exist.</summary>
    public class WorksheetRowCollection : IEnumerable<WorksheetRow>
    {
        private readonly ISheet _sheet;

        internal WorksheetRowCollection(ISheet sheet)
        {
            _sheet = sheet;
        }

        public WorksheetRow this[int index]
        {
            get { return new WorksheetRow(_sheet.GetRow(index) ?? _sheet.CreateRow(index)); }
        }

        public IEnumerator<WorksheetRow> GetEnumerator()
        {
            foreach (IRow row in _sheet)
                yield return new WorksheetRow(row);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class WorksheetRow
    {
        internal WorksheetRow(IRow row)
        {
            Index = row.RowNum;
            Cells = new WorksheetCellCollection(row);
        }

        public int Index { get; }

        public WorksheetCellCollection Cells { get; }
    }

    /// <summary>The indexer creates a missing cell; enumeration yields only cells that exist.</summary>
    public class WorksheetCellCollection : IEnumerable<WorksheetCell>
    {
        private readonly IRow _row;

        internal WorksheetCellCollection(IRow row)
        {
            _row = row;
        }

        public WorksheetCell this[int index]
        {
            get { return new WorksheetCell(_row.GetCell(index) ?? _row.CreateCell(index)); }
        }

        public IEnumerator<WorksheetCell> GetEnumerator()
        {
            foreach (ICell cell in _row.Cells.ToList())
                yield return new WorksheetCell(cell);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class WorksheetCell
    {
        private readonly ICell _cell;

        internal WorksheetCell(ICell cell)
        {
            _cell = cell;
        }

        public int ColumnIndex { get { return _cell.ColumnIndex; } }

        /// <summary>
        /// Text, a number (double; dates too), a bool or null; setting a date stores an Excel date.
        /// </summary>
        public object Value
        {
            get { return GetValue(_cell); }
            set { SetValue(_cell, value); }
        }

        /// <summary>The value as it is displayed.</summary>
        public string GetText()
        {
            return new DataFormatter().FormatCellValue(_cell);
        }

        internal static object GetValue(ICell cell)
        {
            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            switch (type)
            {
                case CellType.String: return cell.StringCellValue;
                case CellType.Numeric: return cell.NumericCellValue;
                case CellType.Boolean: return cell.BooleanCellValue;
                default: return null;
            }
        }

        internal static void SetValue(ICell cell, object value)
        {
            if (value == null || value == DBNull.Value)
                cell.SetBlank();
            else if (value is string s)
                cell.SetCellValue(s);
            else if (value is bool b)
                cell.SetCellValue(b);
            else if (value is DateTime d)
            {
                cell.SetCellValue(d.ToOADate());
                cell.CellStyle = DateStyles.GetValue(cell.Sheet.Workbook, CreateDateStyle);
            }
            else if (value is IConvertible && IsNumber(value))
                cell.SetCellValue(Convert.ToDouble(value));
            else
                cell.SetCellValue(value.ToString());
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IWorkbook, ICellStyle> DateStyles =
            new System.Runtime.CompilerServices.ConditionalWeakTable<IWorkbook, ICellStyle>();

        /// <summary>Dates are numbers in Excel; the style makes them show as date and time.</summary>
        private static ICellStyle CreateDateStyle(IWorkbook book)
        {
            ICellStyle style = book.CreateCellStyle();
            style.DataFormat = book.CreateDataFormat().GetFormat("dd.mm.yyyy hh:mm");
            return style;
        }

        private static bool IsNumber(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }
    }
}
