using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;

using eldaTor.Models;

using System;
using System.Collections.Generic;
using System.Linq;



namespace eldaTor
{
    public partial class RoutinesView : UserControl
    {
        private void PopulateClassSelector()
        {
            // Safety check: Ensure UI control is initialized
            if (_classSelector == null) return;

            // Retrieve currently selected routine context
            var routine = NavigationManager.SelectedRoutine;
            int? savedId = routine?.ChangeClassToId;

            // Missing collections count as empty so that the lookups below never throw; with both
            // empty, the picker holds only "Off".
            var cloudClasses = ClassesManager.ClassesList ?? new List<CreatedClasses>();
            var localClasses = UserLocalData.CreatedClasses ?? new List<CreatedClassesData>();

            var options = new List<string> { "Off" };

            // Populate the list (cloud classes first)
            if (cloudClasses.Count > 0)
            {
                options.AddRange(cloudClasses.Select(c => c.ClassName));
            }
            else
            {
                options.AddRange(localClasses.Select(c => c.ClassName));
            }

            // Resolve the saved class name
            string? selectedName = null;
            // A null ChangeClassTo id means the routine does not switch classes, so nothing is
            // resolved and "Off" is selected.
            if (savedId.HasValue)
            {
                // Try the cloud classes
                selectedName = cloudClasses.FirstOrDefault(c => c.Id == savedId.Value)?.ClassName;

                // Then the local ones
                if (selectedName == null)
                {
                    selectedName = localClasses.FirstOrDefault(c => c.Id == savedId.Value)?.ClassName;
                }
            }

            // Bind the picker
            _classSelector.ItemsSource = null;
            // The source is set to null first so that the picker rebuilds even when the same list
            // is assigned again.
            _classSelector.ItemsSource = options;

            // If the saved class is not in the list (for example it was found only locally while
            // the picker shows cloud classes), the picker falls back to "Off" rather than
            // selecting a name it cannot show.
            _classSelector.SelectedItem = (selectedName != null && options.Contains(selectedName))
                ? selectedName
                : "Off";

            // Heal the model
            // If Model.ChangeClassTo is null (legacy data), but we found the ID in our data:
            // Update the Model so the routine is saved with the correct object.
            if (routine != null && routine.ChangeClassTo == null && savedId.HasValue && cloudClasses.Count > 0)
            {
                // Try to find the object that matches the ID
                var matchingClass = cloudClasses.FirstOrDefault(c => c.Id == savedId.Value);

                // If found, attach it to the model
                if (matchingClass != null)
                {
                    // Only cloud classes are attached, because ChangeClassTo holds a cloud class
                    // object and a local record has a different type.
                    routine.ChangeClassTo = matchingClass;
                }
            }
        }
    }
}
