/*
 * Immutable record naming a template and the file path where it is stored.
 */
using DorneBex.Core.IO;

namespace Galsanex.Services;

public record TemplateDescriptor(string Name, FilePath Path);
