// TEMPORARY declarations so the compiler reaches method bodies; the ListView helper replaces them with the real classes.
namespace eldaTor
{
    public class GoogleClassroomCourseItem { public string Id { get; set; } public string Name { get; set; } public string Section { get; set; } }
    public class GoogleClassroomStudentItem { public string FullName { get; set; } }
    public class GoogleClassroomImportService { }
}
