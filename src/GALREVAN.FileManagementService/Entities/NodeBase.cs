/*
 * Holds the fields shared by nodes, files and work contents. Structured values live in string
 * columns as JSON. Each typed view parses its column on every get and writes the whole column on
 * every set, both through FromJson and ToJson with the same serializer options.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Encodings.Web;
using System.Text.Json;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.FileManagementService.Entities
{
    /// <summary>
    /// What nodes, files and work contents share. Object-valued properties are stored as JSON text
    /// (LabelsJson, ACLJson, ...); the *Obj/*Objs/*Objects properties are their typed views.
    /// </summary>
    public class NodeBase : BaseIdEntity
    {
        /// <summary>
        /// Relaxed escaping writes non-ASCII letters and characters such as &lt; and &amp;
        /// unescaped in the stored JSON; reading and writing share these options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public string Name { get; set; }

        public string Code { get; set; }

        public string Description { get; set; }

        public string Content { get; set; }

        public string Keywords { get; set; }

        public string ImageUrl { get; set; }

        public string Type { get; set; }

        public string NodeType { get; set; }

        [NotMapped]
        public NodeTypeEnum NodeTypeObj
        {
            // Parsing is case-sensitive, so "File" gives File, while "file", null or unknown text
            // give Folder.
            get => Enum.TryParse<NodeTypeEnum>(NodeType, out var nodeType) ? nodeType : NodeTypeEnum.Folder;
            // The enum name is stored, for example "File", so the text round-trips through the
            // getter.
            set => NodeType = value.ToString();
        }

        public Guid? ObjectId { get; set; }

        public string ObjectType { get; set; }

        public Guid? OwnerId { get; set; }

        public Guid? ParentId { get; set; }

        public bool IsPublish { get; set; }

        public bool IsSearchable { get; set; }

        public bool IsDeleted { get; set; }

        public DateTime? PublishStartDate { get; set; }

        public DateTime? PublishEndDate { get; set; }

        public DateTime CreatedOnDate { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public DateTime? LastModifiedOnDate { get; set; }

        public Guid? LastModifiedByUserId { get; set; }

        public string LabelsJson { get; set; }

        [NotMapped]
        public List<LabelObject> LabelsObjs
        {
            // Each get returns a freshly parsed list, so adding a label to it leaves LabelsJson
            // unchanged until the list is assigned back.
            get => FromJson<List<LabelObject>>(LabelsJson);
            set => LabelsJson = ToJson(value);
        }

        public string MetadataContentJson { get; set; }

        [NotMapped]
        public List<MetaField> MetadataContentObj
        {
            get => FromJson<List<MetaField>>(MetadataContentJson);
            set => MetadataContentJson = ToJson(value);
        }

        /// <summary>
        /// Despite its name, this column holds a JSON array of role codes, read and written through
        /// RelatedRoleCodeObjects.
        /// </summary>
        public string RelatedRoleCode { get; set; }

        [NotMapped]
        public List<string> RelatedRoleCodeObjects
        {
            get => FromJson<List<string>>(RelatedRoleCode);
            set => RelatedRoleCode = ToJson(value);
        }

        public string ACLJson { get; set; }

        [NotMapped]
        public ACLObject ACLObject
        {
            get => FromJson<ACLObject>(ACLJson);
            set => ACLJson = ToJson(value);
        }

        protected static T FromJson<T>(string json)
        {
            // Null or "" gives default, which is null for these reference types; malformed JSON
            // makes JsonSerializer throw a JsonException.
            return string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, JsonOptions);
        }

        protected static string ToJson<T>(T value)
        {
            // A null value stores a null column rather than the text "null", so the getter returns
            // null for it again.
            return value == null ? null : JsonSerializer.Serialize(value, JsonOptions);
        }
    }
}
