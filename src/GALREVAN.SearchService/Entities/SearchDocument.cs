using GALREVAN.Framework.Entities;

namespace GALREVAN.SearchService.Entities
{
    /// <summary>
    /// What the search engine stores of an object of any type.
    /// </summary>
    public class SearchDocument
    {
        public string Id { get; set; }

        public string ApplicationId { get; set; }

        /// <summary>The name of the indexed entity type (NodeEntity, FileEntity, ...).</summary>
        public string OriginalType { get; set; }

        public string ObjectType { get; set; }

        public string OwnerId { get; set; }

        public string Title { get; set; }

        public string Code { get; set; }

        public string Description { get; set; }

        public string Content { get; set; }

        public string ImageUrl { get; set; }

        /// <summary>Title and code without Vietnamese signs, plus what the converter adds.</summary>
        public string SearchKeyword { get; set; }

        public List<string> ParentIds { get; set; }

        public Dictionary<string, object> AdditionProperties { get; set; }

        public Dictionary<string, object> Metadata { get; set; }

        public List<LabelObject> LabelsObjs { get; set; }

        public ACLObject ACLObject { get; set; }
    }
}
