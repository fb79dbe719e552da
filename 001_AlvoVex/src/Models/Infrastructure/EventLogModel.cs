/*
 * Pairs an event name with an Href string.
 */
namespace AlvoVex.Models.Infrastructure
{
    public class EventLogModel
    {
        public string Event { get; set; }
        public string Href { get; set; }
    }
}
