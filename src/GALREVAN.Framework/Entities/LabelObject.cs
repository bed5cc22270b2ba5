/*
 * A label's code and name; NodeBase stores lists of these as JSON.
 */
namespace GALREVAN.Framework.Entities
{
    public class LabelObject
    {
        public string ObjectCode { get; set; }

        public string ObjectName { get; set; }
    }
}
