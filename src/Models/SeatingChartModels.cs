using System;
using System.Collections.Generic;
using System.Linq;
using eldaTor.Services;

namespace eldaTor.Models
{
    public class StudentSeatingRule
    {
        public int ClassId { get; set; }
        public CreatedStudent Student { get; set; } = null!;
        /// <summary>
        /// By default every zone is allowed.
        /// </summary>
        public List<RelativePosition> AllowedZones { get; set; } = new List<RelativePosition>
                { RelativePosition.Front, RelativePosition.Middle, RelativePosition.Back };
        public List<CreatedStudent> WantedPairs { get; set; } = new List<CreatedStudent>();
        public List<CreatedStudent> UnwantedPairs { get; set; } = new List<CreatedStudent>();
        public int StudentId => Student.Id;
    }

    public class CreatedSeatingChart
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; } = null!;
        public Dictionary<int, int> GeneratedAssignments { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> ManualAssignments { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, List<UnwantedPair>> UnwantedPairsByClass { get; set; } = new Dictionary<int, List<UnwantedPair>>();
        public Dictionary<int, List<UnwantedPair>> WantedPairsByClass { get; set; } = new Dictionary<int, List<UnwantedPair>>();
        public CreatedLayout Layout { get; set; } = null!;
        /// <summary>
        /// Half the neighbour distance in the generator's 572-px grid (52 px a cell): 40 makes the
        /// eight seats around a seat its neighbours.
        /// </summary>
        public int Radius { get; set; } = 40;
        public List<string?> AssignedSeatLabels { get; set; } = new List<string?>();
        public List<StudentSeatingRule> StudentRules { get; set; } = new List<StudentSeatingRule>();
        public CreatedClasses SelectedClass { get; set; } = null!;
        public bool IsLocal { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime LastModified { get; set; }

        /// <summary>
        /// The zone rules of StudentRules, by class. The lists are built on each read, while the
        /// rules in them are the chart's own, so zone edits are kept.
        /// </summary>
        public Dictionary<int, List<StudentSeatingRule>> LocationRulesByClass =>
            StudentRules.GroupBy(r => r.ClassId).ToDictionary(g => g.Key, g => g.ToList());

        /// <summary>
        /// Each student's own wanted partners (StudentRules) as two-student pairs, by class.
        /// </summary>
        public Dictionary<int, List<UnwantedPair>> MutualPairsByClass =>
            StudentRules.GroupBy(r => r.ClassId).ToDictionary(g => g.Key, g => g.SelectMany(r => r.WantedPairs
                .Select(w => new UnwantedPair("Mutual Pair") { Students = { r.Student, w } })).ToList());

        /// <summary>
        /// The unwanted groups of a class, started empty on first use.
        /// </summary>
        public List<UnwantedPair> EnsureClassEntry(int classId) =>
            UnwantedPairsByClass.TryGetValue(classId, out var groups) ? groups : UnwantedPairsByClass[classId] = new List<UnwantedPair>();

        /// <summary>
        /// Id has only a getter, so it can be assigned only in a constructor.
        /// </summary>
        public CreatedSeatingChart(Guid id)
        {
            this.Id = id;
            this.IsLocal = !SeatingChartManager.ShouldSyncWithCloud;
            LastModified = DateTime.UtcNow;
        }

        public CreatedSeatingChart()
        {
            this.IsLocal = !SeatingChartManager.ShouldSyncWithCloud;
            LastModified = DateTime.UtcNow;
        }



        public CreatedSeatingChart(string name, CreatedLayout layout, CreatedClasses selectedClass) : this()
        {
            Name = name;
            Layout = layout;
            SelectedClass = selectedClass;
            // Starts with one empty label per seat, so the list lines up with layout.Seats by
            // index.
            AssignedSeatLabels = Enumerable.Repeat<string?>(string.Empty, layout.Seats.Count).ToList();
            // Starts with one default rule per student in the class.
            StudentRules = selectedClass.Students.Select(s => new StudentSeatingRule { ClassId = selectedClass.Id, Student = s }).ToList();
        }

        /// <summary>
        /// Updates the timestamp used to resolve merges, then saves all charts.
        /// </summary>
        public void MarkModified()
        {
            LastModified = DateTime.UtcNow;
            SeatingChartManager.SaveCharts();
        }
    }
}
