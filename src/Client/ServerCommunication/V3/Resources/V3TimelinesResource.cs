/*
 * JSON shape that GetTimelinesAsync deserializes: a list of timelines, each with its key, schema
 * name and last change id.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3TimelinesResource
    {
        public V3TimelineResource[] Timelines { get; set; }
    }

    public class V3TimelineResource
    {
        public string TimelineKey { get; set; }
        public V3SchemaResource Schema { get; set; }
        public string LastChangeId { get; set; }
    }

    public class V3SchemaResource
    {
        public string Name { get; set; }
    }
}
