using System.Threading.Tasks;
using eldaTor.Models;

namespace eldaTor;

/// <summary>
/// Roster saves from the student rows. The classes are kept in the cloud as one document that
/// ClassesManager writes (and pushes when the user syncs), so these hand on to it.
/// </summary>
public static class CloudSyncService
{
    public static Task FullSaveAsync()
    {
        ClassesManager.SaveClasses(pushToCloud: true);
        return Task.CompletedTask;
    }

    /// <summary>Stamps the student's class as changed and saves it, pushing it to the cloud.</summary>
    public static Task SaveStudentAsync(CreatedStudent student)
    {
        if (student.ParentClass == null) return FullSaveAsync();
        student.ParentClass.MarkModified(pushToCloud: true);
        return Task.CompletedTask;
    }
}
