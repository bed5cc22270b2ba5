/*
 * Builds downloadable Excel and Word lists of file search results from templates in the ExportFile
 * folder under the application base directory. Each export method runs the search for the first
 * page of up to 999 results, copies the template to a uniquely named working file, and fills it
 * through a file handler. A mapping or building method then writes one row per result. The filled
 * document comes back as a MemoryStream, and the working file is deleted in a finally block
 * whether or not filling succeeded. Columns B and C are written blank, and column E always holds
 * "-".
 */
using GALREVAN.FileManagementService.Business.SearchServices;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.BackgroundProcesses.ImportExport;
using GALREVAN.Framework.Business;
using Syncfusion.XlsIO;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.FileManagementService.Business
{
    public class FileManagementExportService : IFileManagementExportService
    {
        private readonly IFileSearchService _searchService;

        public FileManagementExportService(IFileSearchService fileSearchService)
        {
            _searchService = fileSearchService;
        }
        /// <summary>
        /// Produces the Excel export by filling a copy of TemplateFileSearch.xlsx through
        /// MapDataToSheetExcelDocumentFile.
        /// </summary>
        public virtual async Task<MemoryStream> GetFileExcelDocumentFile(Guid applicationId, FileSearchQueryModel queryModel, RequestUser actor)
        {
            string templateFile = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportFile"), "TemplateFileSearch.xlsx");
            // A new GUID in the working file name keeps concurrent exports from copying over or
            // deleting each other's file.
            string virtualFile = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportFile"), $"virtual_{Guid.NewGuid()}_TemplateFileSearch.xlsx");

            // These assignments change the caller's query model, so after the call it reads page 1
            // with size 999 and the export holds at most 999 results.
            queryModel.CurrentPage = 1;
            queryModel.PageSize = 999;

            var nodes = await _searchService.FilterAsync(queryModel, actor);

            ExcelFileHandler handler = null;
            try
            {
                // Tạo file quá trình 
                File.Copy(templateFile, virtualFile, true);

                handler = new ExcelFileHandler(virtualFile, FileMode.Open);
                handler.DefaultConfigureExcel();
                handler.GetWorksheet(0);

                MapDataToSheetExcelDocumentFile(handler, nodes.Content.ToList());
                    
                // The stream is produced before the finally block runs, so deleting the working
                // file does not affect the returned data.
                return await Task.FromResult(handler.SaveMemoryStream());
            }
            catch (Exception ex)
            {
                // Any failure, including a missing template or a mapping error, reaches the caller
                // as an ArgumentException that carries the original message and keeps the original
                // exception as its inner exception.
                throw new ArgumentException(ex.Message, ex);
            }
            finally
            {
                // The handler is disposed before the working file is deleted. File.Delete does not
                // throw when the copy never happened and the file does not exist.
                handler?.Dispose();
                File.Delete(virtualFile);
            }
        }

        /// <summary>
        /// Writes each node into columns A to E of the first worksheet, one row per node, with the
        /// date right-aligned and the text left-aligned.
        /// </summary>
        public virtual void MapDataToSheetExcelDocumentFile(ExcelFileHandler handler, List<SearchDocumentResponseModel> nodes)
        {
            // lấy sheet export
            IWorksheet workSheet = handler.GetWorksheet(0);
            // khởi tạo kiểu hiển thị
            // Cell căn giữa
            handler.CreateStyleTableRowCenter();
            // Cell căn trái
            IStyle lCellTableRowLeft = handler.CreateStyleTableRowLeft();
            // Cell căn phải
            IStyle lCellTableRowRight = handler.CreateStyleTableRowRight();

            // Data starts at row 3, so rows 1 and 2 keep whatever the template holds there. The
            // third node lands in row 5.
            var i = 3;
            foreach (var item in nodes)
            {
                // A null entry in the list still gets its own row, with empty text.
                workSheet.Range[$"A{i}"].Text = item?.Title ?? string.Empty;
                workSheet.Range[$"A{i}"].CellStyle = lCellTableRowLeft;

                workSheet.Range[$"B{i}"].Text = "";
                workSheet.Range[$"B{i}"].CellStyle = lCellTableRowLeft;

                workSheet.Range[$"C{i}"].Text = "";
                workSheet.Range[$"C{i}"].CellStyle = lCellTableRowLeft;

                // CreatedOnDate is read from the node's extra properties and parsed with the
                // current culture, then written day first, then month, then a four-digit year. A
                // missing or unparsable value leaves the cell empty.
                workSheet.Range[$"D{i}"].Text = DateTime.TryParse(item != null ? ExcelHepler.TryGetValue(item.AdditionProperties, "CreatedOnDate") : null, out var createdOnDate)
                    ? createdOnDate.ToString("dd/MM/yyyy")
                    : string.Empty;
                workSheet.Range[$"D{i}"].CellStyle = lCellTableRowRight;

                workSheet.Range[$"E{i}"].Text = "-";
                workSheet.Range[$"E{i}"].CellStyle = lCellTableRowRight;
                i++;
            }
        }

        /// <summary>
        /// Produces the Word export by building a table in a copy of TemplateFileSearch.docx
        /// through BuildWorkSheetWordDocumentFile.
        /// </summary>
        public virtual async Task<MemoryStream> GetFileWordDocumentFile(Guid applicationId, FileSearchQueryModel queryModel, RequestUser actor)
        {
            string templateFile = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportFile"), $"TemplateFileSearch.docx");
            string virtualFile = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportFile"), $"virtual_{Guid.NewGuid()}_TemplateFileSearch.docx");
            queryModel.CurrentPage = 1;
            queryModel.PageSize = 999;
            var nodes = await _searchService.FilterAsync(queryModel, actor);

            // When the search returns no content list, the untouched Word template is returned and
            // no working file is created.
            if(nodes.Content == null)
            {
                return await ExcelHepler.GetFileTemplate(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportFile"), $"TemplateFileSearch.docx");
            }

            WordFileHandler handler = null;
            try
            {
                // Tạo file quá trình 
                File.Copy(templateFile, virtualFile, true);

                handler = new WordFileHandler(virtualFile, FileMode.Open);
                await BuildWorkSheetWordDocumentFile(handler, nodes.Content.ToList());
                return await Task.FromResult(handler.SaveMemoryStream());
            }
            catch (Exception ex)
            {
                throw new ArgumentException(ex.Message, ex);
            }
            finally
            {
                if (handler != null)
                {
                    handler.Dispose();
                }
                File.Delete(virtualFile);
            }
        }

        /// <summary>
        /// Replaces the template's first section with a new section that holds a single table: a
        /// merged title row, a header row, and one row per node.
        /// </summary>
        public virtual async Task BuildWorkSheetWordDocumentFile(WordFileHandler handler, List<SearchDocumentResponseModel> nodes)
        {
            handler.DefaultConfigureWord();
            var word = handler.GetDocument();
            // Removing the first section discards whatever body the template had there. The table
            // goes into the section added next.
            word.Sections.RemoveAt(0);

            var wSection = word.AddSection() as Syncfusion.DocIO.DLS.WSection;
            var paragraphStyle = word.AddParagraphStyle("Default") as Syncfusion.DocIO.DLS.WParagraphStyle;


            paragraphStyle.CharacterFormat.FontName = "Times New Roman";
            paragraphStyle.CharacterFormat.FontSize = 14;
            paragraphStyle.ParagraphFormat.BeforeSpacing = 0;
            paragraphStyle.ParagraphFormat.AfterSpacing = 8;
            paragraphStyle.ParagraphFormat.LineSpacing = 13.8F;
            var lTable = wSection.AddTable();
            // The table has two rows more than there are nodes, to hold the title and the headers.
            // For example, 3 nodes give 5 rows of 5 columns, and an empty list gives only the
            // title and header rows.
            lTable.ResetCells(nodes.Count + 2, 5);
            // Merges the title row's cells 0 through 4 into one, so the title spans the full table
            // width.
            lTable.ApplyHorizontalMerge(0, 0, 4);

            lTable[0, 0].AddParagraph().AppendText("Danh sách tìm kiếm").CharacterFormat.FontSize = 14;
            lTable[0, 0].CellFormat.VerticalAlignment = Syncfusion.DocIO.DLS.VerticalAlignment.Middle;
            lTable[0, 0].Paragraphs[0].ParagraphFormat.HorizontalAlignment = Syncfusion.DocIO.DLS.HorizontalAlignment.Center;

            lTable[1, 0].AddParagraph().AppendText("Tên").CharacterFormat.FontSize = 14;
            lTable[1, 1].AddParagraph().AppendText("Nhãn").CharacterFormat.FontSize = 14;
            lTable[1, 2].AddParagraph().AppendText("Chủ sở hữu").CharacterFormat.FontSize = 14;
            lTable[1, 3].AddParagraph().AppendText("Ngày tạo").CharacterFormat.FontSize = 14;
            lTable[1, 4].AddParagraph().AppendText("Kích cỡ Tệp").CharacterFormat.FontSize = 14;
            lTable.Rows[1].Height = 20;
            // Gives every header cell a dark blue background and centres its text both ways.
            for (int i = 0; i < 5; i++)
            {
                lTable[1, i].CellFormat.BackColor = Syncfusion.Drawing.Color.DarkBlue;
                lTable[1, i].CellFormat.VerticalAlignment = Syncfusion.DocIO.DLS.VerticalAlignment.Middle;
                lTable[1, i].Paragraphs[0].ParagraphFormat.HorizontalAlignment = Syncfusion.DocIO.DLS.HorizontalAlignment.Center;
            }
            var row = 2;
            foreach (var item in nodes)
            {
                // Row values follow the Excel export: the title, two blank cells, the
                // CreatedOnDate written day first, and "-".
                lTable[row, 0].AddParagraph().AppendText(item?.Title ?? string.Empty);
                lTable[row, 1].AddParagraph().AppendText("");
                lTable[row, 2].AddParagraph().AppendText("");
                lTable[row, 3].AddParagraph().AppendText(DateTime.TryParse(item != null ? ExcelHepler.TryGetValue(item.AdditionProperties, "CreatedOnDate") : null, out var createdOnDate)
                    ? createdOnDate.ToString("dd/MM/yyyy")
                    : string.Empty);
                lTable[row, 4].AddParagraph().AppendText("-");
                row++;
            }
        }

    }
}
