/*
 * Holds a generation outcome: Failed sets a reason, and Succeeded sets a seat map, replacing a
 * null map with an empty one.
 */
using eldaTor.Models;
using System.Collections.Generic;

namespace eldaTor.Services
{
    public class GenerationResult
    {
        public bool Success { get; private set; }
        /// <summary>
        /// Starts empty, so a failed result exposes an empty map rather than null.
        /// </summary>
        public Dictionary<int, int> SeatAssignments { get; set; } = new();
        public string? FailureReason { get; private set; }

        public static GenerationResult Failed(string reason) => new()
        {
            Success = false,
            FailureReason = reason
        };

        public static GenerationResult Succeeded(Dictionary<int, int> seatAssignments) => new()
        {
            Success = true,
            SeatAssignments = seatAssignments ?? new Dictionary<int, int>()
        };
    }
}
