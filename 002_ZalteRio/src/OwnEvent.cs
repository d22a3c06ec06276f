namespace ZalteRio.Hr.Ports
{
    /// <summary>Something that happened in HR that the host may act on (leave decided, a
    /// payroll run paid, a document about to expire...).</summary>
    public class OwnEvent
    {
        public string Kind = "";
        public string Staff = "";
        public string Ref = "";
        public string Text = "";
        public string At = "";
    }
}
