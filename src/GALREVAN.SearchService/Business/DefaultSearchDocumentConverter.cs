using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SearchService.Business
{
    /// <summary>
    /// Reloads the item through its getter (keeps the given item when none is found), lets the builder make the
    /// document, then completes it step by step; each step can be overridden.
    /// </summary>
    public class DefaultSearchDocumentConverter<T> : ISearchDocumentConverter<T>
    {
        private readonly ISearchDocumentBuilder<T> _searchDocumentBuilder;
        private readonly ISearchObjectGetterService<T> _searchObjectGetterService;

        public DefaultSearchDocumentConverter(ISearchDocumentBuilder<T> searchDocumentBuilder,
            ISearchObjectGetterService<T> searchObjectGetterService = null)
        {
            _searchDocumentBuilder = searchDocumentBuilder;
            _searchObjectGetterService = searchObjectGetterService;
        }

        public virtual async Task<SearchDocumentResponseModel> ConvertAsync(T item)
        {
            var document = _searchDocumentBuilder.Build(item);
            var found = await FindSearchObjectAsync(document.ApplicationId, document.Id);
            if (found != null)
            {
                item = found;
                document = _searchDocumentBuilder.Build(item);
            }

            await BuildOriginal(document, item);
            await AddDocumentInfo(document, item);
            document.SearchKeyword = await BuildSearchKeyword(document, item);
            await BuildAdditionProperties(document, item);
            await BuildMetadataContent(document, item);
            return document;
        }

        /// <summary>The item of this id through the getter; default when there is no getter or no such item.</summary>
        protected Task<T> FindSearchObjectAsync(string applicationId, string id) => _searchObjectGetterService == null
            ? Task.FromResult<T>(default)
            : _searchObjectGetterService.FindSearchObjectAsync(applicationId, id);

        protected virtual Task BuildOriginal(SearchDocumentResponseModel document, T item)
        {
            document.OriginalType = item.GetType().Name;
            return Task.CompletedTask;
        }

        /// <summary>ObjectType: the item's Type, else the name of its type.</summary>
        protected virtual Task AddDocumentInfo(SearchDocumentResponseModel document, T item)
        {
            var type = item.GetType().GetProperty("Type")?.GetValue(item) as string;
            document.ObjectType = string.IsNullOrWhiteSpace(type) ? item.GetType().Name : type;
            return Task.CompletedTask;
        }

        /// <summary>Title and code without Vietnamese signs.</summary>
        protected virtual Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, T item)
        {
            var words = new[] { document.Title, document.Code }.Where(x => !string.IsNullOrWhiteSpace(x));
            return Task.FromResult(string.Join(" ", words.Select(Utils.RemoveVietnameseSign)));
        }

        /// <summary>Every public scalar property of the item, enums by name.</summary>
        protected virtual Task BuildAdditionProperties(SearchDocumentResponseModel document, T item)
        {
            document.AdditionProperties ??= new Dictionary<string, object>();
            foreach (var property in item.GetType().GetProperties().Where(x => x.CanRead && x.GetIndexParameters().Length == 0))
            {
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid)
                    || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(decimal))
                {
                    var value = property.GetValue(item);
                    TryAddProps(document.AdditionProperties, property.Name, type.IsEnum ? value?.ToString() : value);
                }
            }

            return Task.CompletedTask;
        }

        protected virtual Task BuildMetadataContent(SearchDocumentResponseModel document, T item)
        {
            document.Metadata ??= new Dictionary<string, object>();
            return Task.CompletedTask;
        }

        /// <summary>Sets the key when the value is not null.</summary>
        protected void TryAddProps(IDictionary<string, object> props, string propName, object value)
        {
            if (value != null && !string.IsNullOrEmpty(propName))
            {
                props[propName] = value;
            }
        }
    }
}
