/*
 * Holds relative API routes for the attachment and image storage services.
 */
namespace Galsanex.Data
{
    public static class Endpoints
    {
        public static string AttachmentStorage => "api/AttachmentStorage";

        public static string ImageStorage => "api/ImageStorage";
    }
}
