using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using eldaTor.Models;
using eldaTor.Services;

namespace eldaTor;

public class GoogleClassroomCourseItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Section { get; set; } = "";
}

public class GoogleClassroomStudentItem
{
    public string FullName { get; set; } = "";
}

/// <summary>
/// Google sign-in. There is no browser sign-in here: the access token is taken from the
/// environment variable ELDATOR_GOOGLE_TOKEN (none when it is not set), and the Classroom session
/// made with it is kept for the rest of the run.
/// </summary>
public class GoogleSignIn
{
    private static GoogleClassroomImportService? _session;

    public Task<GoogleClassroomImportService> SignInAndCreateImportServiceAsync()
    {
        _session ??= new GoogleClassroomImportService(Environment.GetEnvironmentVariable("ELDATOR_GOOGLE_TOKEN"));
        return Task.FromResult(_session);
    }
}

/// <summary>
/// Client of the Google Classroom API: lists the teacher's courses and a course's students. The
/// address is Google's, or the cloud stand-in's with ELDATOR_CLOUD_URL.
/// </summary>
public class GoogleClassroomImportService
{
    private readonly HttpClient _http;

    public GoogleClassroomImportService(string? accessToken)
    {
        var baseUrl = FirebaseAuthService.CloudUrl("https://classroom.googleapis.com");
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
        if (!string.IsNullOrWhiteSpace(accessToken))
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>GET v1/courses?teacherId=me, every page.</summary>
    public async Task<List<GoogleClassroomCourseItem>> GetCoursesAsync()
    {
        var courses = new List<GoogleClassroomCourseItem>();
        await GetPagesAsync("v1/courses?teacherId=me&courseStates=ACTIVE", "courses", course => courses.Add(new GoogleClassroomCourseItem
        {
            Id = Text(course, "id"),
            Name = Text(course, "name"),
            Section = Text(course, "section")
        }));
        return courses;
    }

    /// <summary>GET v1/courses/{id}/students, every page; each student's profile.name.fullName.</summary>
    public async Task<List<GoogleClassroomStudentItem>> GetStudentsForCourseAsync(string courseId)
    {
        var students = new List<GoogleClassroomStudentItem>();
        await GetPagesAsync($"v1/courses/{Uri.EscapeDataString(courseId)}/students", "students", student =>
        {
            var fullName = student.TryGetProperty("profile", out var profile) && profile.TryGetProperty("name", out var name)
                ? Text(name, "fullName") : "";
            students.Add(new GoogleClassroomStudentItem { FullName = fullName });
        });
        return students;
    }

    private async Task GetPagesAsync(string path, string listName, Action<JsonElement> onItem)
    {
        string? pageToken = null;
        do
        {
            var url = pageToken == null ? path : path + (path.Contains('?') ? "&" : "?") + "pageToken=" + Uri.EscapeDataString(pageToken);
            using var response = await _http.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Google Classroom answered {(int)response.StatusCode}: {body}");

            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty(listName, out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var item in items.EnumerateArray())
                    onItem(item);
            pageToken = Text(doc.RootElement, "nextPageToken");
            if (pageToken == "") pageToken = null;
        } while (pageToken != null);
    }

    private static string Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// "Import From Google Classroom" on the class list: signs in and opens the course picker
    /// (room GoogleClassroomImportClasses). The classes are made there, by its Import button, so
    /// this call itself imports nothing and answers false; sign-in or network failures are told
    /// through onMessage.
    /// </summary>
    public static async Task<bool> ImportFromGoogleAsync(Action<string> onMessage)
    {
        try
        {
            var service = await new GoogleSignIn().SignInAndCreateImportServiceAsync();
            await ListView.CompleteGoogleClassroomImportSignInAsync(service);
        }
        catch (Exception ex)
        {
            onMessage("Google Classroom sign-in failed: " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// The picker's Import button: each ticked course becomes a class with its students, then the
    /// class list is shown again.
    /// </summary>
    public static async Task ImportSelectedCoursesAsync(
        List<GoogleClassroomCourseItem> courses,
        List<(CheckBox CheckBox, GoogleClassroomCourseItem Course)> selections,
        Action<string> onMessage)
    {
        var selectedCourses = selections
            .Where(x => x.CheckBox.IsChecked == true && courses.Contains(x.Course))
            .Select(x => x.Course)
            .ToList();
        if (selectedCourses.Count == 0)
        {
            onMessage("Select the classes you want to import.");
            return;
        }

        try
        {
            var service = await new GoogleSignIn().SignInAndCreateImportServiceAsync();
            int imported = 0;
            foreach (var course in selectedCourses)
            {
                var students = await service.GetStudentsForCourseAsync(course.Id);
                var className = string.IsNullOrWhiteSpace(course.Section) ? course.Name : course.Name + " - " + course.Section;
                var countBefore = ClassesManager.ClassesList.Count;
                SubscriptionManager.RequestClassCreation(() => ClassesManager.AddClass(className));
                // Refused at the class limit: the user has been sent to sign-in or payment.
                if (ClassesManager.ClassesList.Count <= countBefore) return;

                var createdClass = ClassesManager.ClassesList[^1];
                foreach (var studentName in ListView.BuildImportedStudentNames(students))
                    createdClass.AddStudent(studentName, "");
                imported++;
            }
            ClassesManager.SaveClasses(true);
            onMessage(imported == 1 ? "Imported 1 class from Google Classroom." : $"Imported {imported} classes from Google Classroom.");
        }
        catch (Exception ex)
        {
            onMessage("Google Classroom import failed: " + ex.Message);
        }
        NavigationManager.NavigateViews(new ListView(), NavigationManager.CurrentRoomBank.Classes, false, false);
    }
}
