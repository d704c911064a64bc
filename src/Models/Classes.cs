using System;
using System.Collections.Generic;
using System.Linq;

namespace eldaTor.Models
{
    /// <summary>
    /// Represents a class list with students.
    /// </summary>
    public class CreatedClasses
    {
        public string ClassName { get; set; }
        public int Id { get; set; } // Unique ID for each class
        public bool IsCurrentlySelectedClass { get; set; }
        public bool IsLocal { get; set; } // Tracks local-only classes
        public bool IsDeleted { get; set; }
        public DateTime LastModified { get; set; }
        public List<CreatedStudent> Students { get; set; } = new List<CreatedStudent>();
        public List<UnwantedPair> UnwantedPairs { get; set; } = new List<UnwantedPair>();
        public ClassBehaviorStateData BehaviorState { get; set; } = new ClassBehaviorStateData();
        public List<DailyBehaviorRecordData> BehaviorHistory { get; set; } = new List<DailyBehaviorRecordData>();
        public List<HallPassHistoryRecordData> HallPassHistory { get; set; } = new List<HallPassHistoryRecordData>();

        /// <summary>
        /// Constructor to initialize the class with a name and an ID.
        /// </summary>
        /// <param name="className">The name of the class.</param>
        /// <param name="id">The unique ID of the class.</param>
        public CreatedClasses(string className, int id)
        {
            ClassName = className;
            Id = id;
            IsCurrentlySelectedClass = false; // Default to false
            // A class created while cloud syncing is off stays local, and its students then never
            // schedule text syncs.
            IsLocal = !ClassesManager.ShouldSyncWithCloud; // Automatically set based on cloud flag
            LastModified = DateTime.UtcNow;
            BehaviorState = new ClassBehaviorStateData
            {
                IsInitialized = true,
                GoodTallies = 0,
                BadTallies = 0,
                CurrentHearts = (int)eldaTor.Models.Tool_Settings.HeartsSettings.Amount + 1,
                TimeLostSeconds = 0,
                NoiseMarks = 0
            };
        }

        /// <summary>
        /// Every change stamps the time and saves the whole class list; pass false to save locally
        /// without pushing to the cloud.
        /// </summary>
        public void MarkModified(bool pushToCloud = true)
        {
            LastModified = DateTime.UtcNow;
            ClassesManager.SaveClasses(pushToCloud);
        }

        /// <summary>
        /// Adds a student to the class list.
        /// </summary>
        /// <param name="studentName">The name of the student to add.</param>
        /// <param name="pronunciation">How the student's name is pronounced.</param>
        public void AddStudent(string studentName, string pronunciation)
        {
            int newStudentId;
            do
            {
                // Takes the first four bytes of a fresh GUID and masks off the sign bit, so the ID
                // is never negative; zero and IDs already in this class are rejected and redrawn.
                newStudentId = BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0) & int.MaxValue;
            }
            while (newStudentId == 0 || Students.Any(s => s.Id == newStudentId));
            Students.Add(new CreatedStudent(studentName, pronunciation, newStudentId, this));
            // A student added with both name and pronunciation blank is saved locally only; the
            // cloud push waits until real text arrives through the property setters.
            bool pushToCloud = !(string.IsNullOrWhiteSpace(studentName) && string.IsNullOrWhiteSpace(pronunciation));
            MarkModified(pushToCloud);
        }

        /// <summary>
        /// Gets the index of a student by ID.
        /// </summary>
        /// <param name="studentId">The ID of the student.</param>
        /// <returns>The index of the student in the Students list or -1 if not found.</returns>
        public int GetStudentIndexById(int studentId)
        {
            // Returns -1 when no student has this ID.
            return Students.FindIndex(student => student.Id == studentId);
        }

        /// <summary>
        /// Adds an unwanted pair of students to the class.
        /// </summary>
        /// <param name="pair">The unwanted pair to add.</param>
        public void AddUnwantedPair(UnwantedPair pair)
        {
            UnwantedPairs.Add(pair);
            MarkModified();
        }
    }

    /// <summary>
    /// Represents a pair of students that should not be placed in the same group.
    /// </summary>
    public class UnwantedPair
    {
        public string GroupName { get; set; }
        public List<CreatedStudent> Students { get; set; }

        /// <summary>
        /// Constructor to initialize the unwanted pair with a group name.
        /// </summary>
        /// <param name="groupName">The name of the unwanted pair group.</param>
        public UnwantedPair(string groupName)
        {
            GroupName = groupName;
            Students = new List<CreatedStudent>();
        }

        /// <summary>
        /// Adds a student to the unwanted pair group.
        /// </summary>
        /// <param name="student">The student to add.</param>
        public void AddStudent(CreatedStudent student)
        {
            Students.Add(student);
            // Saves with the default push setting, but leaves the parent class's LastModified
            // unchanged.
            ClassesManager.SaveClasses();
        }
    }
    /// <summary>
    /// A student whose name and pronunciation are never null; setting either to null stores an
    /// empty string.
    /// </summary>
    public class CreatedStudent
    {
        private string _name = "";
        private string _pronunciation = "";

        public string Name
        {
            get => _name;
            set
            {
                var normalized = value ?? "";
                // Assigning the same text, or null when the text is already empty, returns early
                // so no sync is scheduled for a change that did not happen.
                if (_name == normalized)
                {
                    return;
                }

                _name = normalized;

                // Only classes that sync with the cloud schedule a text sync; a student with no
                // parent class or in a local class changes in memory only and schedules nothing.
                if (ParentClass != null && !ParentClass.IsLocal)
                {
                    ClassesManager.ScheduleStudentTextCloudSync();
                }
            }
        }
        public string Pronunciation
        {
            get => _pronunciation;
            set
            {
                var normalized = value ?? "";
                if (_pronunciation == normalized)
                {
                    return;
                }

                _pronunciation = normalized;

                if (ParentClass != null && !ParentClass.IsLocal)
                {
                    ClassesManager.ScheduleStudentTextCloudSync();
                }
            }
        }
        public int Id { get; set; }
        public CreatedClasses ParentClass { get; set; }
        public bool IsLocal { get; internal set; }

        public CreatedStudent(string name, string pronunciation, int id, CreatedClasses parentClass)
        {
            // Fields are set directly rather than through the properties, so building a student
            // never schedules a cloud sync.
            _name = name ?? "";
            _pronunciation = pronunciation ?? "";
            Id = id;
            ParentClass = parentClass;
        }
    }
}
