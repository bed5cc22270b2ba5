/*
 * One page of results with the counts needed to page through the rest.
 */
namespace GALREVAN.Framework.Common
{
    public class Pagination<T>
    {
        public Pagination(IEnumerable<T> content, int totalRecords, int currentPage, int pageSize)
        {
            Content = content;
            TotalRecords = totalRecords;
            CurrentPage = currentPage;
            PageSize = pageSize;
            // 45 records at 20 per page gives 3 pages; a page size of 0 or less gives 0 pages.
            TotalPages = pageSize > 0 ? (int)Math.Ceiling(totalRecords / (double)pageSize) : 0;
        }

        public IEnumerable<T> Content { get; set; }

        public int TotalRecords { get; set; }

        public int CurrentPage { get; set; }

        public int PageSize { get; set; }

        public int TotalPages { get; set; }
    }
}
