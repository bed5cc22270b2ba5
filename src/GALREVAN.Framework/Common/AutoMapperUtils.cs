/*
 * Copies property values by reflection into a new object, matching properties by name.
 */
namespace GALREVAN.Framework.Common
{
    public static class AutoMapperUtils
    {
        /// <summary>
        /// A new <typeparamref name="TDestination"/> with the values of the same-named properties of the source.
        /// </summary>
        public static TDestination AutoMap<TSource, TDestination>(TSource source) where TDestination : new()
        {
            var destination = new TDestination();
            if (source == null)
            {
                return destination;
            }

            // The runtime type of the source is read, so properties of a derived source type are
            // copied as well.
            foreach (var sourceProperty in source.GetType().GetProperties().Where(x => x.CanRead))
            {
                var destinationProperty = typeof(TDestination).GetProperty(sourceProperty.Name);
                // A property is skipped when the destination lacks it, cannot write it, or cannot
                // take its type; an int source is not copied into a long destination.
                if (destinationProperty != null && destinationProperty.CanWrite
                    && destinationProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                {
                    // The copy is shallow: a list or object property ends up shared by source and
                    // destination.
                    destinationProperty.SetValue(destination, sourceProperty.GetValue(source));
                }
            }

            return destination;
        }
    }
}
