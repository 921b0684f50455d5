// Stand-in for Aspose.Cells (a paid library): the members src/ calls, over NPOI.
using System.IO;
using NPOI.SS.UserModel;

namespace Aspose.Cells
{
    /// <summary>
    /// A workbook opened from an .xlsx or .xls file; the format is told from the content.
    /// </summary>
    public class Workbook
    {
        private readonly IWorkbook workbook;

        public Workbook(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                workbook = WorkbookFactory.Create(stream);
            }
            Worksheets = new WorksheetCollection(workbook);
        }

        public WorksheetCollection Worksheets { get; private set; }

        /// <summary>
        /// Writes the workbook in the format it was read in.
        /// </summary>
        public void Save(string path)
        {
            using (var stream = File.Create(path))
            {
                workbook.Write(stream, true);
            }
        }
    }

    public class WorksheetCollection
    {
        private readonly IWorkbook workbook;

        internal WorksheetCollection(IWorkbook workbook)
        {
            this.workbook = workbook;
        }

        /// <summary>
        /// Null when the workbook has no sheet of that name.
        /// </summary>
        public Worksheet this[string name]
        {
            get
            {
                var sheet = workbook.GetSheet(name);
                return sheet == null ? null : new Worksheet(sheet);
            }
        }

        public Worksheet this[int index]
        {
            get { return new Worksheet(workbook.GetSheetAt(index)); }
        }
    }

    public class Worksheet
    {
        internal Worksheet(ISheet sheet)
        {
            Cells = new Cells(sheet);
        }

        public Cells Cells { get; private set; }
    }
}
