/*
 * CanCreateThumbnail checks a file extension, and CreateThumbnail writes a width-by-height image
 * into the given output stream.
 */
using System.IO;
using System.Threading.Tasks;

namespace Galsanex.Services;

public interface IThumbnailService
{
    bool CanCreateThumbnail(string extension);
    Task CreateThumbnail(string inputFilePath, Stream outputStream, int width, int height);
}
