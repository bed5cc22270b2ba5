namespace GALREVAN.Framework.Common
{
    public class PaginationRequest
    {
        public const int DefaultPageSize = 20;

        /// <summary>1-based; null is the first page.</summary>
        public int? CurrentPage { get; set; }

        /// <summary>Null is <see cref="DefaultPageSize"/>.</summary>
        public int? PageSize { get; set; }

        /// <summary>Comma separated property names, a leading minus sorts descending: "Name,-CreatedOnDate".</summary>
        public string Sort { get; set; }
    }
}
