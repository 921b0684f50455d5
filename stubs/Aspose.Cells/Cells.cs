// Stand-in for Aspose.Cells (a paid library): the members src/ calls, over NPOI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using NPOI.SS.UserModel;

namespace Aspose.Cells
{
    /// <summary>
    /// The cells of a sheet, addressed zero-based by row and column.
    /// </summary>
    public class Cells
    {
        private readonly ISheet sheet;

        internal Cells(ISheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>
        /// Never null: an absent cell reads as empty and is created when written.
        /// </summary>
        public Cell this[int row, int column]
        {
            get { return new Cell(sheet, row, column); }
        }

        /// <summary>
        /// The existing rows in order.
        /// </summary>
        public IEnumerable<Row> Rows
        {
            get { return SheetRows().Select(r => new Row(sheet, r.RowNum)).ToList(); }
        }

        /// <summary>
        /// The last row holding a cell; -1 when none.
        /// </summary>
        public int MaxRow
        {
            get
            {
                var row = sheet.LastRowNum;
                while (row >= 0 && !(sheet.GetRow(row)?.LastCellNum > 0))
                {
                    row--;
                }
                return row;
            }
        }

        public int MaxDataRow
        {
            get { return MaxRow; }
        }

        /// <summary>
        /// The right-most column holding a cell; -1 when none.
        /// </summary>
        public int MaxColumn
        {
            get { return SheetRows().Select(r => r.LastCellNum - 1).DefaultIfEmpty(-1).Max(); }
        }

        public int MaxDataColumn
        {
            get { return MaxColumn; }
        }

        /// <summary>
        /// The first cell after previousCell (null: from the start of the area), row by row, whose
        /// text equals text, or contains it with lookAtPart; null when none.
        /// </summary>
        public Cell FindString(string text, Cell previousCell, CellArea area, bool lookAtPart = false)
        {
            foreach (var row in SheetRows().Where(r => r.RowNum >= area.StartRow && r.RowNum <= area.EndRow))
            {
                foreach (var cell in row.Cells.Where(c => c.ColumnIndex >= area.StartColumn && c.ColumnIndex <= area.EndColumn))
                {
                    if (previousCell != null && (row.RowNum < previousCell.Row ||
                        (row.RowNum == previousCell.Row && cell.ColumnIndex <= previousCell.Column)))
                    {
                        continue;
                    }
                    var value = new Cell(sheet, row.RowNum, cell.ColumnIndex).StringValue;
                    if (lookAtPart ? value.Contains(text) : value == text)
                    {
                        return new Cell(sheet, row.RowNum, cell.ColumnIndex);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A table of string columns; with exportColumnName the first row names the columns.
        /// Blank cells are DBNull.
        /// </summary>
        public DataTable ExportDataTableAsString(int firstRow, int firstColumn, int totalRows, int totalColumns, bool exportColumnName)
        {
            var table = new DataTable();
            for (var column = 0; column < totalColumns; column++)
            {
                var name = exportColumnName ? this[firstRow, firstColumn + column].StringValue : "";
                if (name.Length == 0 || table.Columns.Contains(name))
                {
                    name = "Column" + (column + 1);
                }
                table.Columns.Add(name, typeof(string));
            }
            for (var row = exportColumnName ? firstRow + 1 : firstRow; row < firstRow + totalRows; row++)
            {
                var dataRow = table.NewRow();
                for (var column = 0; column < totalColumns; column++)
                {
                    var cell = this[row, firstColumn + column];
                    dataRow[column] = cell.Value == null ? (object)DBNull.Value : cell.StringValue;
                }
                table.Rows.Add(dataRow);
            }
            return table;
        }

        private IEnumerable<IRow> SheetRows()
        {
            var rows = sheet.GetRowEnumerator();
            while (rows.MoveNext())
            {
                yield return (IRow)rows.Current;
            }
        }
    }

    /// <summary>
    /// A row of a sheet; enumerating it gives its non-empty cells.
    /// </summary>
    public class Row : IEnumerable<Cell>
    {
        private readonly ISheet sheet;

        internal Row(ISheet sheet, int index)
        {
            this.sheet = sheet;
            Index = index;
        }

        public int Index { get; private set; }

        public Cell this[int column]
        {
            get { return new Cell(sheet, Index, column); }
        }

        public IEnumerator<Cell> GetEnumerator()
        {
            var row = sheet.GetRow(Index);
            var cells = row == null ? new List<ICell>() : row.Cells.ToList();
            return cells.Select(c => new Cell(sheet, Index, c.ColumnIndex)).Where(c => c.Value != null).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Cell
    {
        private readonly ISheet sheet;

        internal Cell(ISheet sheet, int row, int column)
        {
            this.sheet = sheet;
            Row = row;
            Column = column;
        }

        public int Row { get; private set; }

        public int Column { get; private set; }

        /// <summary>
        /// Null for blank, else a string, double, bool, a DateTime for date formats, or a formula's
        /// cached result. Setting null clears the cell; any other value is written as text.
        /// </summary>
        public object Value
        {
            get
            {
                var cell = sheet.GetRow(Row)?.GetCell(Column);
                if (cell == null)
                {
                    return null;
                }
                var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                switch (type)
                {
                    case CellType.String:
                        return cell.StringCellValue.Length == 0 ? null : cell.StringCellValue;
                    case CellType.Numeric:
                        return DateUtil.IsCellDateFormatted(cell) ? cell.DateCellValue : (object)cell.NumericCellValue;
                    case CellType.Boolean:
                        return cell.BooleanCellValue;
                    default:
                        return null;
                }
            }
            set
            {
                var row = sheet.GetRow(Row) ?? sheet.CreateRow(Row);
                if (value == null)
                {
                    var existing = row.GetCell(Column);
                    if (existing != null)
                    {
                        row.RemoveCell(existing);
                    }
                    return;
                }
                var cell = row.GetCell(Column) ?? row.CreateCell(Column);
                cell.SetCellValue(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The value as text; "" for blank.
        /// </summary>
        public string StringValue
        {
            get { return Convert.ToString(Value, CultureInfo.InvariantCulture) ?? ""; }
        }
    }

    public struct CellArea
    {
        public int StartRow;
        public int StartColumn;
        public int EndRow;
        public int EndColumn;
    }

    public static class CellsHelper
    {
        /// <summary>
        /// "A" is 0 and "AA" is 26.
        /// </summary>
        public static int ColumnNameToIndex(string columnName)
        {
            var index = 0;
            foreach (var letter in columnName.ToUpperInvariant())
            {
                index = index * 26 + (letter - 'A' + 1);
            }
            return index - 1;
        }
    }
}
