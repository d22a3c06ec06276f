namespace ZalteRio
{
    /// <summary>One goal of a review, ticked once met.</summary>
    public class ReviewGoal
    {
        public string Text = "";
        public bool Done;
    }
}
