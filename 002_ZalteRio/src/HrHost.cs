namespace ZalteRio.Hr.Ports
{
    /// <summary>What the product hosting the HR module gives it: one port of each kind, and the
    /// product's name ("pos").</summary>
    public class HrHost
    {
        public IHrPeople People;
        public IHrBranches Branches;
        public IHrSales Sales;
        public IHrMoney Money;
        public IHrNotify Notify;
        public IHrFiles Files;
        public string Product = "";
    }
}
