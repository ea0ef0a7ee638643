namespace Galsanex.Services
{
    /// <summary>
    /// Relative project-service paths, joined to the backend URL without a leading slash.
    /// </summary>
    // No server code exists in this repository; these paths are inferred from the client calls.
    public static class ProjectAPIEndpoints
    {
        public const string Projects = "api/projects";

        public const string ProjectFolders = "api/projects/folders";

        public static string Project(string projectId) => Projects + "/" + projectId;

        public static string ProjectSubscription(string projectId) => Project(projectId) + "/subscription";

        public static string ProjectUsers(string projectId) => Project(projectId) + "/users";

        public static string ProjectUser(string projectId, string userId) => ProjectUsers(projectId) + "/" + userId;

        public static string AttachmentMigration(string projectId) => Project(projectId) + "/attachment-migration";

        public static string TemplateItemDeletePreview(string projectId) => Project(projectId) + "/template-items/delete-preview";

        public static string TemplateItemCascadeDelete(string projectId) => Project(projectId) + "/template-items/delete";

        public static string UserExists(string email) => "api/users/exists?email=" + System.Uri.EscapeDataString(email);
    }
}
