namespace NorraTia.Services
{
    public sealed class ScheduledTaskRow
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public string NextRun { get; set; }
        public string Author { get; set; }
    }
}
