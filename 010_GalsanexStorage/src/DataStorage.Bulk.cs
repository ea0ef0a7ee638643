using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace Galsanex.Storage;

public partial class DataStorage
{
}
