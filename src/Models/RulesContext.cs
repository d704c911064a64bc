namespace eldaTor.Models
{
    /// <summary>
    /// This holds the chart and pair group that are currently being edited by the rules screens.
    /// </summary>
    public static class RulesContext
    {
        public static CreatedSeatingChart? CurrentChart { get; set; }
        public static UnwantedPair? CurrentGroup { get; set; }
        // The class whose rules are edited: the class of the chart being edited.
        public static CreatedClasses? CurrentClass => CurrentChart?.SelectedClass;
        public static int CurrentClassId => CurrentClass?.Id ?? 0;
    }
}
