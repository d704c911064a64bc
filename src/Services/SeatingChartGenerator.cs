/*
 * Assigns the selected class's students to seats in a layout, keeping each student's allowed
 * zones, keeping unwanted pairs out of each other's range and seating wanted pairs within range.
 * Generate validates the chart, places manual assignments first, then runs a recursive
 * backtracking search, Solve, over the remaining students and free seats. The search reads shared
 * fields that Generate rebuilds on each call: seat and student lists, the proximity map, and the
 * pair and zone lookups. These must all be built before Solve runs. The result is written to the
 * chart's AssignedSeatLabels and returned as a map from layout seat index to student id.
 */
using eldaTor.Models;

namespace eldaTor.Services;

public class SeatingChartGenerator
{
    /// <summary>
    /// Grid coordinates become pixels through these two values: one cell is 572 / 11 = 52 px, so a
    /// normal seat is 52 px across and a Wide or Tall seat is 104 px along its long side.
    /// </summary>
    private const int GridSize = 11;
    private const int GridPixelSize = 572;

    /// <summary>
    /// Set at the start of Generate; every other member reads it afterwards.
    /// </summary>
    private CreatedSeatingChart _chart = null!;
    private List<Seat> _seats = new();
    /// <summary>
    /// Breaks ties between equally constrained students in Solve, so repeated runs on the same
    /// chart can produce different seatings.
    /// </summary>
    private readonly Random _random = new();
    private List<CreatedStudent> _students = new();
    /// <summary>
    /// Maps a seat index to the indexes of seats whose centres lie within range. The relation is
    /// symmetric, and a seat with no neighbours has no key. Its indexes refer to whatever list
    /// _seats held when it was built.
    /// </summary>
    private Dictionary<int, List<int>> _proximityMap = new();
    /// <summary>
    /// Symmetric: when a maps to b, b also maps to a, so IsValidPlacement only needs to look up the
    /// student being placed.
    /// </summary>
    private Dictionary<int, HashSet<int>> _unwantedPairs = new();
    private Dictionary<int, HashSet<int>> _wantedPairsMap = new();
    /// <summary>
    /// Students without a rule for this class have no entry and may sit in any zone.
    /// </summary>
    private Dictionary<int, HashSet<RelativePosition>> _allowedZonesByStudentId = new();
    /// <summary>
    /// Keyed by solver seat index. Holds the ids of manually placed students who sit near that seat
    /// in the full layout, because those students are not in the solver's own seat list.
    /// </summary>
    private Dictionary<int, List<int>> _manualNeighbourIds = new();
    /// <summary>
    /// Solver seat indexes that IsValidPlacement rejects. Generate holds at most one at a time, to
    /// keep a chosen seat empty.
    /// </summary>
    private HashSet<int> _temporarilyBlockedSeatIndexes = new();
    
    public GenerationResult Generate(CreatedSeatingChart chart, CancellationToken token)
    {
        _chart = chart;
        if (_chart.Layout?.Seats == null || !_chart.Layout.Seats.Any() || _chart.SelectedClass?.Students == null || !_chart.SelectedClass.Students.Any())
        {
            return GenerationResult.Failed("Layout or Class not selected.");
        }
        // Checks the whole class against the whole layout before any manual placement is counted.
        if (_chart.SelectedClass.Students.Count > _chart.Layout.Seats.Count)
        {
            return GenerationResult.Failed("There are more students than available seats.");
        }

        List<Seat> allSeats = _chart.Layout.Seats;
        List<CreatedStudent> students = new List<CreatedStudent>(_chart.SelectedClass.Students);
        int selectedClassId = _chart.SelectedClass.Id;
        // Only the first rule in each student's group supplies the allowed zones. Any later rules
        // for the same student in this class are ignored here.
        _allowedZonesByStudentId = _chart.StudentRules
            .Where(r => r.ClassId == selectedClassId)
            .GroupBy(r => r.Student.Id)
            .ToDictionary(g => g.Key, g => new HashSet<RelativePosition>(g.First().AllowedZones));
        foreach (CreatedStudent student in students)
        {
            if (!_allowedZonesByStudentId.TryGetValue(student.Id, out HashSet<RelativePosition>? allowedZones))
            {
                continue;
            }

            // Checks the whole layout and ignores how many other students compete for those zones.
            // A pass here does not guarantee a solution.
            bool hasMatchingSeat = allSeats.Any(seat => allowedZones.Contains(seat.RelativePosition));
            if (!hasMatchingSeat)
            {
                return GenerationResult.Failed($"No seats are available for {student.Name}(front, middle, back)");
            }
        }

        // These are students whose only allowed zone is Back.
        List<CreatedStudent> backOnlyStudents = students
            .Where(s => _allowedZonesByStudentId.TryGetValue(s.Id, out var dy) && dy.Count == 1 && dy.Contains(RelativePosition.Back))
            .ToList();
        if (backOnlyStudents.Any())
        {
            int nonBackCount = allSeats.Count(s => s.RelativePosition != RelativePosition.Back);
            // Fails when every student could fit outside the back zone. Example: with 10 Front or
            // Middle seats, 8 students and one back-only student, 8 <= 10 and the chart is
            // rejected.
            if (students.Count <= nonBackCount)
            {
                return GenerationResult.Failed("A student is set to 'middle/back' only but there aren't enough students to fill desks to the middle/back.");
            }
        }

        // Handle manual assignments from chart changes - remove students and place them in their previous manual seat
        CreatedStudent[] finalAssignment = new CreatedStudent[allSeats.Count];
        // Collected so that manually placed students can be removed from the solver's pool.
        HashSet<int> manuallyAssignedStudentIds = new();

        // Each key is a layout seat index and each value is a student id. Entries are skipped when
        // the index is out of range or the id is not in the class.
        foreach (var kvp in _chart.ManualAssignments)
        {
            int seatIndex = kvp.Key;
            int studentId = kvp.Value;

            CreatedStudent? manualStudent = students.FirstOrDefault(s => s.Id == studentId);
            
            if (manualStudent != null && seatIndex >= 0 && seatIndex < allSeats.Count)
            {
                finalAssignment[seatIndex] = manualStudent;
                manuallyAssignedStudentIds.Add(studentId);
            }
        }

        // Remove manual students from the remaining pool
        List<CreatedStudent> remainingStudents = students.Where(s => !manuallyAssignedStudentIds.Contains(s.Id)).ToList();

        
        // When every student has a manual seat there is nothing to solve. Labels and the result
        // map are built directly, and unfilled seats get an empty label.
        if (!remainingStudents.Any())
        {
            _chart.AssignedSeatLabels = finalAssignment.Select(s => s?.Name ?? string.Empty).ToList();
            Dictionary<int, int> successMap = new();
            for (int i = 0; i < finalAssignment.Length; i++)
            {
                if (finalAssignment[i] != null)
                {
                    successMap[i] = finalAssignment[i].Id;
                }
            }
            return GenerationResult.Succeeded(successMap);
        }

        // The solver works on a compact list of the free seats. The dictionary maps each Seat back
        // to its layout index, for translating the solver's result.
        List<Seat> seatsForSolver = new();
        Dictionary<Seat, int> remainingSeatToOriginalIndex = new();
        
        for (int i = 0; i < allSeats.Count; i++)
        {
            if (finalAssignment[i] == null)
            {
                seatsForSolver.Add(allSeats[i]);
                remainingSeatToOriginalIndex[allSeats[i]] = i;
            }
        }

        if (remainingStudents.Count > seatsForSolver.Count)
        {
            return GenerationResult.Failed("There are not enough available seats for the remaining students.");
        }

        // Assign and fill the remaining seats as normal
        _seats = allSeats;
        // First build: runs over all seats, so its indexes are layout indexes. It is used only to
        // find which manual students sit near each free seat.
        BuildProximityMap();
        Dictionary<int, List<int>> fullProximityMap = _proximityMap;
        _manualNeighbourIds = new Dictionary<int, List<int>>();
        for (int i = 0; i < seatsForSolver.Count; i++)
        {
            int originalIndex = remainingSeatToOriginalIndex[seatsForSolver[i]];
            if (!fullProximityMap.TryGetValue(originalIndex, out List<int>? fullNearby)) continue;
            // Without this list, unwanted pairs between a solver student and a manual student
            // would never be checked, because manual seats are absent from the solver's map.
            _manualNeighbourIds[i] = fullNearby.Where(n => finalAssignment[n] != null).Select(n => finalAssignment[n].Id).ToList();
        }
        // From here on, every seat index used by Solve and its helpers refers to seatsForSolver.
        // The map is rebuilt over that list so the indexes line up.
        _seats = seatsForSolver;
        _students = remainingStudents;
        BuildProximityMap();
        BuildUnwantedPairsLookup();
        BuildWantedPairsLookup();

        CreatedStudent[] solverAssignment = new CreatedStudent[_seats.Count];
        // Parallel to _students: entry i is true while _students[i] is seated.
        bool[] used = new bool[_students.Count];

        var emptySeatCount = _seats.Count - _students.Count;
        SolveStatus status;
        // When there are spare seats, the first attempt keeps one back-right seat empty. If that
        // attempt finds no solution, a second attempt runs with no seat blocked. A cancellation in
        // the first attempt fails at once, without retrying.
        if ((emptySeatCount) > 0)
        {
            int blockedSeatIndex = FindBackRightPreferredEmptySeat();

            if (blockedSeatIndex >= 0)
            {
                _temporarilyBlockedSeatIndexes.Clear();
                _temporarilyBlockedSeatIndexes.Add(blockedSeatIndex);
                status = Solve(solverAssignment, used, token);

                if (status == SolveStatus.Cancelled)
                {
                    return GenerationResult.Failed("A valid seat combination could not be found for the given rules. Remove some rules.");
                }

                if (status == SolveStatus.NoSolution)
                {
                    _temporarilyBlockedSeatIndexes.Clear();
                    // Both arrays are reset so the second search starts from an empty assignment.
                    Array.Clear(solverAssignment, 0, solverAssignment.Length);
                    Array.Clear(used, 0, used.Length);
                    status = Solve(solverAssignment, used, token);
                }
            }
            else
            {
                _temporarilyBlockedSeatIndexes.Clear();
                status = Solve(solverAssignment, used, token);
            }
        }
        else
        {
            _temporarilyBlockedSeatIndexes.Clear();
            status = Solve(solverAssignment, used, token);
        }

        // NoSolution falls through to the failure return after the switch.
        switch (status)
        {
            case SolveStatus.Cancelled:
                return GenerationResult.Failed("A valid seat combination could not be found for the given rules. Remove some rules.");
            case SolveStatus.SolutionFound:
                // Copies solver placements into the layout array, using the Seat-to-index map.
                // Manual placements already in finalAssignment stay as they are.
                for (int i = 0; i < solverAssignment.Length; i++)
                {
                    if (solverAssignment[i] != null)
                    {
                        int originalIndex = remainingSeatToOriginalIndex[_seats[i]];
                        finalAssignment[originalIndex] = solverAssignment[i];
                    }
                }

                _chart.AssignedSeatLabels = finalAssignment.Select(s => s?.Name ?? string.Empty).ToList();
                Dictionary<int, int> successMap = new();
                for (int i = 0; i < finalAssignment.Length; i++)
                {
                    if (finalAssignment[i] != null)
                    {
                        successMap[i] = finalAssignment[i].Id;
                    }
                }
                return GenerationResult.Succeeded(successMap);
        }

        return GenerationResult.Failed("A valid seat combination could not be found for the given rules. Remove some rules.");
    }

    /// <summary>
    /// Depth-first search. Each level picks the unseated student with the fewest valid free seats,
    /// tries those seats in order and recurses, undoing a placement whose subtree fails. Unwanted
    /// pairs and zones are checked as students are placed; wanted pairs are checked only once
    /// everyone is seated. Returns Cancelled as soon as the token is set, at any depth.
    /// </summary>
    private SolveStatus Solve(CreatedStudent[] assignment, bool[] usedStudents, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return SolveStatus.Cancelled;
        }

        bool allStudentsSeated = true;
        for (int i = 0; i < usedStudents.Length; i++)
        {
            if (!usedStudents[i]) { allStudentsSeated = false; break; }
        }
        if (allStudentsSeated)
        {
            // Because wanted pairs are checked only here, a wanted pair that cannot be met is
            // found only after a full seating, which then backtracks.
            if (!AreAllWantedPairsSatisfied(assignment)) return SolveStatus.NoSolution;
            return SolveStatus.SolutionFound;
        }

        int bestStudentIndex = -1;
        List<int>? bestCandidateSeats = null;
        int maxCandidates = int.MaxValue;

        // MRV (Minimum Remaining Values) Heuristic: Find the most constrained student
        for (int s = 0; s < _students.Count; s++)
        {
            if (usedStudents[s]) continue;
            if (token.IsCancellationRequested)
            {
                return SolveStatus.Cancelled;
            }

            CreatedStudent student = _students[s];
            List<int> currentCandidateSeats = new List<int>();

            for (int seatIndex = 0; seatIndex < _seats.Count; seatIndex++)
            {
                if (assignment[seatIndex] == null && IsValidPlacement(student, _seats[seatIndex], seatIndex, assignment))
                {
                    currentCandidateSeats.Add(seatIndex);
                }
            }

            // Any unseated student with no valid seat makes this branch a dead end, so the search
            // prunes it at once.
            if (currentCandidateSeats.Count == 0)
            {
                return SolveStatus.NoSolution;
            }

            // Seats are tried Front first, then Middle, then Back, then unknown zones, each group
            // ordered by Y and then X.
            var orderedCandidateSeats = currentCandidateSeats
                .OrderBy(seatIndex => GetZonePriority(_seats[seatIndex].RelativePosition))
                .ThenBy(seatIndex => _seats[seatIndex].Y)
                .ThenBy(seatIndex => _seats[seatIndex].X)
                .ToList();

            currentCandidateSeats = orderedCandidateSeats;

            // Fewer candidates win outright. On a tie, the later student replaces the current
            // choice with probability 1/2. With three tied students, this gives the first 1/4, the
            // second 1/4 and the third 1/2.
            if (currentCandidateSeats.Count < maxCandidates)
            {
                bestStudentIndex = s;
                bestCandidateSeats = currentCandidateSeats;
                maxCandidates = currentCandidateSeats.Count;
            }
            else if (currentCandidateSeats.Count == maxCandidates && _random.Next(2) == 0)
            {
                bestStudentIndex = s;
                bestCandidateSeats = currentCandidateSeats; // Shuffle tie-breaker
            }
        }

        if (bestStudentIndex < 0 || bestCandidateSeats == null || bestCandidateSeats.Count == 0) return SolveStatus.NoSolution;

        CreatedStudent chosenStudent = _students[bestStudentIndex];

        foreach (int seatIndex in bestCandidateSeats)
        {
            if (token.IsCancellationRequested)
            {
                return SolveStatus.Cancelled;
            }

            // Marking the student as used makes the recursive call treat them as seated. The seat
            // is taken because assignment[seatIndex] is no longer null.
            assignment[seatIndex] = chosenStudent;
            usedStudents[bestStudentIndex] = true;

            SolveStatus result = Solve(assignment, usedStudents, token);
            if (result == SolveStatus.SolutionFound)
            {
                return result;
            }

            if (result == SolveStatus.Cancelled)
            {
                return result;
            }

            // Undoing the placement returns both arrays to their state before this attempt, so the
            // caller sees no change when NoSolution comes back.
            usedStudents[bestStudentIndex] = false;
            assignment[seatIndex] = null!;
        }

        return SolveStatus.NoSolution;
    }

    /// <summary>
    /// Picks the seat to keep empty. It is the Back-zone seat with the largest Y and then the
    /// largest X, or, when there are no Back seats, the seat with the largest Y and X overall. It
    /// returns a solver seat index, and -1 only when there are no seats.
    /// </summary>
    private int FindBackRightPreferredEmptySeat()
    {
        if (_seats == null || _seats.Count == 0)
        {
            return -1;
        }

        // Prefer empty seat in back zone, then back row, then right column.
        var backZoneSeat = _seats
            .Select((seat, index) => new { Seat = seat, Index = index })
            .Where(x => x.Seat.RelativePosition == RelativePosition.Back)
            .OrderByDescending(x => x.Seat.Y)
            .ThenByDescending(x => x.Seat.X)
            .FirstOrDefault();

        if (backZoneSeat != null)
        {
            return backZoneSeat.Index;
        }

        var fallbackSeat = _seats
            .Select((seat, index) => new { Seat = seat, Index = index })
            .OrderByDescending(x => x.Seat.Y)
            .ThenByDescending(x => x.Seat.X)
            .FirstOrDefault();

        return fallbackSeat?.Index ?? -1;
    }

    /// <summary>
    /// Lower values sort first in Solve's candidate order, and any zone not listed sorts last.
    /// </summary>
    private int GetZonePriority(RelativePosition position)
    {
        return position switch
        {
            RelativePosition.Front => 0,
            RelativePosition.Middle => 1,
            RelativePosition.Back => 2,
            _ => 3
        };
    }

    /// <summary>
    /// Rejects a seat that is blocked, lies outside the student's allowed zones, or is within range
    /// of an unwanted partner, whether that partner was placed by the solver or manually. The
    /// caller has already checked that the seat is free. Wanted pairs are not checked here.
    /// </summary>
    private bool IsValidPlacement(CreatedStudent student, Seat seat, int seatIndex, CreatedStudent[] assignment)
    {
        if (_temporarilyBlockedSeatIndexes.Contains(seatIndex))
        {
            return false;
        }

        if (_allowedZonesByStudentId.TryGetValue(student.Id, out HashSet<RelativePosition>? allowedZones))
        {
            if (!allowedZones.Contains(seat.RelativePosition))
            {
                return false;
            }
        }

        if (_proximityMap.TryGetValue(seatIndex, out List<int>? nearbyIndexes))
        {
            foreach (int neighborIndex in nearbyIndexes)
            {
                CreatedStudent? adjacentStudent = assignment[neighborIndex];
                // Neighbours that are still empty are skipped. Checking only the placed student's
                // set is enough because _unwantedPairs is symmetric.
                if (adjacentStudent != null && _unwantedPairs.TryGetValue(student.Id, out var badBuddies) && badBuddies.Contains(adjacentStudent.Id))
                {
                    return false;
                }
            }
        }
        if (_manualNeighbourIds.TryGetValue(seatIndex, out List<int>? manualIds) && _unwantedPairs.TryGetValue(student.Id, out var unwantedIds) && manualIds.Any(unwantedIds.Contains))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// A wanted pair counts as met only when both students are seated within each other's
    /// proximity. A partner who has a manual seat counts when that seat is near the student.
    /// </summary>
    private bool AreAllWantedPairsSatisfied(CreatedStudent[] finalAssignment)
    {
        // Builds a map from student id to solver seat index. Manual students are absent because
        // the solver never places them.
        Dictionary<int, int> studentIdToSeatIndex = new Dictionary<int, int>();
        for (int i = 0; i < finalAssignment.Length; i++)
        {
            CreatedStudent assignedStudent = finalAssignment[i];
            if (assignedStudent != null) studentIdToSeatIndex[assignedStudent.Id] = i;
        }

        foreach (int studentId in _wantedPairsMap.Keys)
        {
            if (studentIdToSeatIndex.TryGetValue(studentId, out int studentSeatIndex))
            {
                foreach (int friendId in _wantedPairsMap[studentId])
                {
                    // A partner missing from the solver's assignment is accepted only if they are
                    // listed among the manual students near this student's seat.
                    if (!studentIdToSeatIndex.TryGetValue(friendId, out int friendSeatIndex))
                    {
                        if (_manualNeighbourIds.TryGetValue(studentSeatIndex, out List<int>? manualIds) && manualIds.Contains(friendId))
                        {
                            continue;
                        }
                        return false;
                    }
                    // One direction is enough because the proximity map is symmetric. A seat with
                    // no key has no neighbours, so the pair fails.
                    if (!_proximityMap.TryGetValue(studentSeatIndex, out List<int>? nearbyIndexes) || !nearbyIndexes.Contains(friendSeatIndex))
                    {
                        return false; 
                    }
                }
            }
        }
        return true; 
    }

    /// <summary>
    /// Rebuilds the symmetric wanted-pair map from per-student rules and class-level groups. In a
    /// group, every two members become a pair: a group of 3 gives 3 pairs.
    /// </summary>
    private void BuildWantedPairsLookup()
    {
        _wantedPairsMap = new Dictionary<int, HashSet<int>>();
        int classId = _chart.SelectedClass.Id;

        void AddPair(int a, int b) {
            if (!_wantedPairsMap.ContainsKey(a)) _wantedPairsMap[a] = new HashSet<int>();
            if (!_wantedPairsMap.ContainsKey(b)) _wantedPairsMap[b] = new HashSet<int>();
            _wantedPairsMap[a].Add(b);
            _wantedPairsMap[b].Add(a);
        }

        foreach (var rule in _chart.StudentRules.Where(r => r.ClassId == classId))
        {
            foreach (var wanted in rule.WantedPairs)
            {
                AddPair(rule.Student.Id, wanted.Id);
            }
        }

        // Class-level groups are looked up by class id, and a class with no entry adds nothing.
        if (_chart.WantedPairsByClass.TryGetValue(classId, out var pairs))
        {
            foreach (var pair in pairs)
            {
                for (int i = 0; i < pair.Students.Count; i++)
                    for (int j = i + 1; j < pair.Students.Count; j++) AddPair(pair.Students[i].Id, pair.Students[j].Id);
            }
        }
    }

    /// <summary>
    /// Links every two seats whose centres are closer than twice the chart radius. The comparison
    /// uses squared distances and is strict. Each pair of seats is visited once and added in both
    /// directions.
    /// </summary>
    private void BuildProximityMap()
    {
        _proximityMap = new Dictionary<int, List<int>>();
        // Example: a radius of 30 gives a limit of 60 px. Two side-by-side normal seats have
        // centres 52 px apart and are neighbours. Diagonal seats are about 73.5 px apart and are
        // not.
        double radiusSquared = Math.Pow(_chart.Radius * 2.0, 2);

        for (int i = 0; i < _seats.Count; i++)
        {
            for (int j = i + 1; j < _seats.Count; j++)
            {
                Seat seatA = _seats[i];
                Seat seatB = _seats[j];
                
                // Because 572 is 11 × 52, each cell edge lands on a whole pixel. X = 3 gives a
                // left edge of 156 px.
                double A_X1 = (seatA.X * GridPixelSize) / GridSize;
                double A_Y1 = (seatA.Y * GridPixelSize) / GridSize;
                double A_Width = (seatA.Type == SeatType.Wide ? 2 : 1) * GridPixelSize / GridSize;
                double A_Height = (seatA.Type == SeatType.Tall ? 2 : 1) * GridPixelSize / GridSize;

                double B_X1 = (seatB.X * GridPixelSize) / GridSize;
                double B_Y1 = (seatB.Y * GridPixelSize) / GridSize;
                double B_Width = (seatB.Type == SeatType.Wide ? 2 : 1) * GridPixelSize / GridSize;
                double B_Height = (seatB.Type == SeatType.Tall ? 2 : 1) * GridPixelSize / GridSize;

                // Centres are compared. A Wide seat at X = 3 has its centre at 156 + 104 / 2 = 208
                // px.
                double deltaX = (A_X1 + A_Width / 2) - (B_X1 + B_Width / 2);
                double deltaY = (A_Y1 + A_Height / 2) - (B_Y1 + B_Height / 2);
                
                if ((deltaX * deltaX) + (deltaY * deltaY) < radiusSquared)
                {
                    if (!_proximityMap.ContainsKey(i)) _proximityMap[i] = new List<int>();
                    if (!_proximityMap.ContainsKey(j)) _proximityMap[j] = new List<int>();
                    _proximityMap[i].Add(j);
                    _proximityMap[j].Add(i);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the symmetric unwanted-pair map. Per-student rules are added in both directions,
    /// and class-level groups link each member to every other member, never to themselves.
    /// </summary>
    private void BuildUnwantedPairsLookup()
    {
        _unwantedPairs = new Dictionary<int, HashSet<int>>();
        int classId = _chart.SelectedClass.Id;

        void AddPair(int a, int b) {
            if (!_unwantedPairs.ContainsKey(a)) _unwantedPairs[a] = new HashSet<int>();
            _unwantedPairs[a].Add(b);
        }

        foreach (var rule in _chart.StudentRules.Where(r => r.ClassId == classId))
        {
            foreach (var bad in rule.UnwantedPairs)
            {
                AddPair(rule.Student.Id, bad.Id);
                AddPair(bad.Id, rule.Student.Id);
            }
        }

        if (_chart.UnwantedPairsByClass.TryGetValue(classId, out var pairs))
        {
            foreach (var pair in pairs)
            {
                foreach (var student1 in pair.Students)
                    foreach (var student2 in pair.Students)
                        if (student1.Id != student2.Id) AddPair(student1.Id, student2.Id);
            }
        }
    }

    /// <summary>
    /// Outcome of a Solve call. Generate uses it to choose between success, a retry and failure.
    /// </summary>
    private enum SolveStatus
    {
        SolutionFound,
        NoSolution,
        Cancelled
    }
}
