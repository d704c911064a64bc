namespace eldaTor.Models
{
    /// <summary>
    /// This holds the chart and pair group that are currently being edited by the rules screens.
    /// </summary>
    public static class RulesContext
    {
        public static CreatedSeatingChart? CurrentChart { get; set; }
        public static UnwantedPair? CurrentGroup { get; set; }
    }
}
