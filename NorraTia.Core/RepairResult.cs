namespace NorraTia
{
    public class RepairResult
    {
        private bool success;
        private bool skipped;
        private string message;

        public bool Success
        {
            get => this.success;
            set => this.success = value;
        }

        public bool Skipped
        {
            get => this.skipped;
            set => this.skipped = value;
        }

        public string Message
        {
            get => this.message;
            set => this.message = value;
        }
    }
}
